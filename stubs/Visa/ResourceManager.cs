// Stand-in for the IVI VISA COM ResourceManager: it finds and opens the simulated instruments of SimulatedInstrument.
namespace Ivi.Visa.Interop
{
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Stand-in for the VISA resource manager of the simulated bus
    /// </summary>
    public class ResourceManager : IResourceManager3
    {
        #region Public methods
        /// <summary>
        /// Finds the instruments whose address matches a VISA resource expression:
        /// '?' is any one character, '*' repeats the one before it
        /// </summary>
        /// <param name="expr">resource expression, such as GPIB?::?*INSTR</param>
        /// <returns>the addresses found</returns>
        public string[] FindRsrc(string expr)
        {
            Regex pattern = new Regex("^" + string.Concat(expr.Select(c => c == '?' ? "." : c == '*' ? "*" : Regex.Escape(c.ToString()))) + "$",
                RegexOptions.IgnoreCase);
            return SimulatedInstrument.Instruments.Select(instrument => instrument.Address).Where(address => pattern.IsMatch(address)).ToArray();
        }

        /// <summary>
        /// Opens a session on the instrument at an address
        /// </summary>
        /// <returns>the session; throws where there is no instrument</returns>
        public IVisaSession Open(string ResourceName, AccessMode mode = AccessMode.NO_LOCK, int openTimeout = 2000, string OptionString = "")
        {
            SimulatedInstrument instrument = SimulatedInstrument.Find(ResourceName);
            if (instrument == null)
            {
                throw new COMException("Resource not found: " + ResourceName, visa32.VI_ERROR_RSRC_NFOUND);
            }
            return new VisaSession(instrument);
        }
        #endregion // Public methods
    }
}
