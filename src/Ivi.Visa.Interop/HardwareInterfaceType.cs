/*
 * Declares four VISA hardware interface kinds with their COM values, embedded for type
 * equivalence.
 */
namespace Ivi.Visa.Interop
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("db8cbf00-d6d3-11d4-aa51-00a024ee30bd", "Ivi.Visa.Interop.HardwareInterfaceType")]
    public enum HardwareInterfaceType
    {
        INTF_GPIB = 1,
        INTF_ASRL = 4,
        INTF_TCPIP = 6,
        INTF_USB = 7,
    }

}
