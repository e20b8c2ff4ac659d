// Stand-in for a VISA message-based session (IMessage of the IVI VISA COM library) on a simulated instrument.
namespace Ivi.Visa.Interop
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Stand-in for an open VISA session on a simulated instrument; using it after Close throws
    /// </summary>
    public class VisaSession : IMessage
    {
        #region Member variables
        private readonly SimulatedInstrument m_Instrument;
        private bool m_Closed = false;
        #endregion // Member variables

        #region Constructors
        internal VisaSession(SimulatedInstrument instrument)
        {
            m_Instrument = instrument;
            m_Instrument.OpenSessions++;
            Timeout = 2000;
        }
        #endregion // Constructors

        #region Public members
        public string ResourceName
        {
            get { return Instrument.Address; }
        }

        public int Timeout { get; set; }

        /// <summary>
        /// The interface of the address: GPIB, ASRL, TCPIP or USB
        /// </summary>
        public short HardwareInterfaceType
        {
            get
            {
                string interfaceName = new string(Instrument.Address.ToUpperInvariant().TakeWhile(char.IsLetter).ToArray());
                return (short)(Ivi.Visa.Interop.HardwareInterfaceType)Enum.Parse(typeof(Ivi.Visa.Interop.HardwareInterfaceType), "INTF_" + interfaceName);
            }
        }

        public void Close()
        {
            Instrument.OpenSessions--;
            m_Closed = true;
        }

        /// <summary>
        /// The instrument of the session, while it is open
        /// </summary>
        internal SimulatedInstrument Instrument
        {
            get
            {
                if (m_Closed)
                {
                    throw new COMException("Invalid session: it has been closed", visa32.VI_ERROR_INV_OBJECT);
                }
                return m_Instrument;
            }
        }
        #endregion // Public members
    }
}
