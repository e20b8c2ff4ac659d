// Stand-in for visa32, the VISA C library (IVI VISA on Windows), over the simulated instruments of SimulatedInstrument.
namespace Ivi.Visa.Interop
{
    using System.Collections.Generic;

    /// <summary>
    /// Stand-in for the VISA C functions the drivers call; each returns a VISA status code, 0 on success
    /// </summary>
    public static class visa32
    {
        #region Constants
        public const short VI_GPIB_REN_ADDRESS_GTL = 6;
        public const int VI_SUCCESS = 0;
        public const int VI_ERROR_INV_OBJECT = unchecked((int)0xBFFF000E);
        public const int VI_ERROR_RSRC_NFOUND = unchecked((int)0xBFFF0011);
        public const int VI_ERROR_TMO = unchecked((int)0xBFFF0015);
        #endregion // Constants

        #region Member variables
        // open sessions by handle; the default resource manager has none
        private static readonly Dictionary<int, VisaSession> sm_Sessions = new Dictionary<int, VisaSession>();
        private static int sm_LastHandle = 0;
        #endregion // Member variables

        #region Public methods
        public static int viOpenDefaultRM(out int sesn)
        {
            sesn = ++sm_LastHandle;
            sm_Sessions.Add(sesn, null);
            return VI_SUCCESS;
        }

        public static int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi)
        {
            vi = 0;
            SimulatedInstrument instrument = SimulatedInstrument.Find(viDesc);
            if (!sm_Sessions.ContainsKey(sesn))
            {
                return VI_ERROR_INV_OBJECT;
            }
            if (instrument == null)
            {
                return VI_ERROR_RSRC_NFOUND;
            }
            vi = ++sm_LastHandle;
            sm_Sessions.Add(vi, new VisaSession(instrument));
            return VI_SUCCESS;
        }

        /// <summary>
        /// Controls the remote enable line; with VI_GPIB_REN_ADDRESS_GTL the instrument goes back to local
        /// </summary>
        public static int viGpibControlREN(int vi, short mode)
        {
            VisaSession session;
            if (!sm_Sessions.TryGetValue(vi, out session) || session == null)
            {
                return VI_ERROR_INV_OBJECT;
            }
            if (mode == VI_GPIB_REN_ADDRESS_GTL)
            {
                session.Instrument.Remote = false;
            }
            return VI_SUCCESS;
        }

        public static int viClose(int vi)
        {
            VisaSession session;
            if (!sm_Sessions.TryGetValue(vi, out session))
            {
                return VI_ERROR_INV_OBJECT;
            }
            sm_Sessions.Remove(vi);
            if (session != null)
            {
                session.Close();
            }
            return VI_SUCCESS;
        }
        #endregion // Public methods
    }
}
