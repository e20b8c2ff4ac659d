// Stand-in for the IVI VISA COM FormattedIO488: formatted messages to and from a simulated instrument.
namespace Ivi.Visa.Interop
{
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// Stand-in for FormattedIO488: writes commands to the instrument of IO and reads its replies
    /// </summary>
    public class FormattedIO488 : IFormattedIO488
    {
        #region Public members
        public IMessage IO { get; set; }

        /// <summary>
        /// Sends one command
        /// </summary>
        public void WriteString(string data, bool flushAndEND = true)
        {
            // flushAndEND is ignored here; the real FormattedIO488 flushes and sends END when it
            // is true.
            Instrument.Write(data);
        }

        /// <summary>
        /// Reads the next reply
        /// </summary>
        public string ReadString()
        {
            return Instrument.Read();
        }

        /// <summary>
        /// Reads the next reply as a boxed Int32 for ASCIIType_I4, else as a boxed double
        /// </summary>
        public object ReadNumber(IEEEASCIIType type = IEEEASCIIType.ASCIIType_Any, bool flushToEND = true)
        {
            double number = double.Parse(ReadString(), NumberStyles.Float, CultureInfo.InvariantCulture);
            return type == IEEEASCIIType.ASCIIType_I4 ? (object)(int)number : number;
        }

        /// <summary>
        /// Reads the next reply as a double[], split at any of the separator characters
        /// </summary>
        public object ReadList(IEEEASCIIType type = IEEEASCIIType.ASCIIType_Any, string listSeperator = ",;")
        {
            return ReadString().Split(listSeperator.ToCharArray()).Select(value => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        }
        #endregion // Public members

        #region Private members
        private SimulatedInstrument Instrument
        {
            get { return ((VisaSession)IO).Instrument; }
        }
        #endregion // Private members
    }
}
