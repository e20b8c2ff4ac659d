/*
 * COM interface for message-based sessions, reached by casting an IVisaSession. That cast performs
 * a QueryInterface and throws InvalidCastException if the session lacks the interface. Besides
 * Close, it exposes the resource name and a settable Timeout. SourceInfoUtility uses it only to
 * set FormattedIO488.IO.
 */
namespace Ivi.Visa.Interop
{
    using System.Runtime.InteropServices;

    [ComImport()]
    [Guid("DB8CBF05-D6D3-11D4-AA51-00A024EE30BD")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMessage : Ivi.Visa.Interop.IBaseMessage
    {
        [DispId(1610678280)]
        string ResourceName { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        
        [DispId(1610678284)]
        int Timeout { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] [param: In] set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Close();
    }

}
