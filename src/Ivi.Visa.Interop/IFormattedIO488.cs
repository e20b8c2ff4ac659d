/*
 * COM declaration of the formatted I/O helper. Callers assign IO an open session cast to IMessage,
 * then pair each WriteString query with a ReadString. TypeIdentifier with the GUID lets the
 * runtime treat this embedded definition as the same type as the interop assembly's, and the
 * InternalCall members dispatch to the COM object.
 */
namespace Ivi.Visa.Interop
{
    using System.Runtime.InteropServices;

    [ComImport()]
    [Guid("DB8CBF1A-D6D3-11D4-AA51-00A024EE30BD")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFormattedIO488
    {
        [DispId(1610678272)]
        IMessage IO { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.Interface)] get; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)] [param: In, MarshalAs(UnmanagedType.Interface)] set; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void WriteString([In, MarshalAs(UnmanagedType.BStr)] string data, [In] bool flushAndEND = true);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string ReadString();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ReadNumber([In] IEEEASCIIType type = IEEEASCIIType.ASCIIType_Any, [In] bool flushToEND = true);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object ReadList([In] IEEEASCIIType type = IEEEASCIIType.ASCIIType_Any, [In, MarshalAs(UnmanagedType.BStr)] string listSeperator = ",;");
    }

}
