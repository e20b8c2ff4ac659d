/*
 * Declares the VISA base message session as an empty COM interface deriving from IVisaSession.
 */
namespace Ivi.Visa.Interop
{
    using System.Runtime.InteropServices;

    [ComImport()]
    [Guid("DB8CBF04-D6D3-11D4-AA51-00A024EE30BD")]
    [TypeIdentifier()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseMessage : Ivi.Visa.Interop.IVisaSession
    {
    }

}
