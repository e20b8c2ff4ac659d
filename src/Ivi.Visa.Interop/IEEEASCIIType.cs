/*
 * Type codes that tell ReadNumber and ReadList how to convert an ASCII reply, with ASCIIType_Any
 * as their default. SourceInfoUtility reads replies only through ReadString.
 */
namespace Ivi.Visa.Interop
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("db8cbf00-d6d3-11d4-aa51-00a024ee30bd", "Ivi.Visa.Interop.IEEEASCIIType")]
    public enum IEEEASCIIType
    {
        ASCIIType_I2 = 2,
        ASCIIType_I4 = 3,
        ASCIIType_R4 = 4,
        ASCIIType_R8 = 5,
        ASCIIType_BSTR = 8,
        ASCIIType_Any = 12,
        ASCIIType_UI1 = 17,
    }

}
