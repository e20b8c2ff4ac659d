/*
 * COM resource manager interface. FindRsrc returns every resource name matching a VISA pattern
 * such as "USB0::?*INSTR", and Open returns a session. Open's defaults (NO_LOCK, 2000, empty
 * options) are applied at the call site, and SourceInfoUtility passes 3000 explicitly.
 */
namespace Ivi.Visa.Interop
{
    using System.Runtime.InteropServices;

    [ComImport()]
    [Guid("DB8CBF20-D6D3-11D4-AA51-00A024EE30BD")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IResourceManager3 : Ivi.Visa.Interop.IResourceManager
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        string[] FindRsrc([In, MarshalAs(UnmanagedType.BStr)] string expr);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        Ivi.Visa.Interop.IVisaSession Open([In, MarshalAs(UnmanagedType.BStr)] string ResourceName, [In] Ivi.Visa.Interop.AccessMode mode = AccessMode.NO_LOCK, [In] int openTimeout = 2000, [In, MarshalAs(UnmanagedType.BStr)] string OptionString = "");
    }

}
