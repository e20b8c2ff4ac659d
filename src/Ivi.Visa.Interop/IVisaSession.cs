/*
 * Minimal COM session interface. ApprovedSource compares HardwareInterfaceType against the
 * HardwareInterfaceType enum codes, and callers Close the session in finally blocks after each
 * probe.
 */
namespace Ivi.Visa.Interop
{
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    [ComImport]
    [Guid("DB8CBF03-D6D3-11D4-AA51-00A024EE30BD")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IVisaSession
    {
        [DispId(1610678276)]
        short HardwareInterfaceType { [MethodImpl(MethodImplOptions.InternalCall)] get; }
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Close();
    }
}
