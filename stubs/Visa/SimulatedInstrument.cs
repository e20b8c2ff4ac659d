// Stand-in for the signal generators on the VISA bus: each is a plain simulated SCPI signal generator,
// listed in SimulatedInstruments.txt beside the assembly.
namespace Ivi.Visa.Interop
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Stand-in for a signal generator: it keeps what commands set and answers each query from that state
    /// </summary>
    public class SimulatedInstrument
    {
        #region Member variables
        // SCPI mnemonics; the capitals are the short form
        private static readonly string[] sm_Mnemonics = { "ABORt", "ATTenuation", "AUTO", "CONDition", "CONTinuous", "CPOint", "DISPlay",
            "ERRor", "FREQuency", "IMMediate", "INITiate", "LIST", "MODE", "MODulation", "NTRansition", "OPERation", "OUTPut", "POINts",
            "POLarity", "POWer", "PRESet", "PTRansition", "REMote", "RETRace", "SLOPe", "SOURce", "SPACing", "STARt", "STATus", "STEP",
            "STOP", "SUPPress", "SWEep", "SYSTem", "TRIGger", "TSWeep", "TYPE" };
        // settings kept within the frequency limits, then those kept within the power limits
        private static readonly string[][] sm_LimitedSettings = { new[] { "FREQ", "FREQ:STAR", "FREQ:STOP", "LIST:FREQ" },
            new[] { "POW", "POW:STAR", "POW:STOP", "LIST:POW" } };
        private static SimulatedInstrument[] sm_Instruments;

        private readonly string m_Idn;
        private readonly string m_Options;
        private readonly double[] m_Limits;     // lowest Hz, highest Hz, lowest dBm, highest dBm
        private Dictionary<string, string> m_Settings;
        private readonly Dictionary<string, Dictionary<string, string>> m_SavedSettings = new Dictionary<string, Dictionary<string, string>>();
        private readonly Queue<string> m_Errors = new Queue<string>();
        private string m_Reply = null;
        private int m_EventStatus = 0;
        private int m_OperationEvent = 0;
        private int m_Point = 0;
        #endregion // Member variables

        #region Constructors
        private SimulatedInstrument(string[] fields)
        {
            Address = fields[0].Trim();
            m_Idn = fields[1].Trim();
            m_Options = fields[2].Trim();
            m_Limits = fields.Skip(3).Select(field => double.Parse(field, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            m_Settings = PresetSettings();
        }
        #endregion // Constructors

        #region Public members
        /// <summary>
        /// The instruments on the simulated bus
        /// </summary>
        public static SimulatedInstrument[] Instruments
        {
            get
            {
                if (sm_Instruments == null)
                {
                    string file = Path.Combine(Path.GetDirectoryName(typeof(SimulatedInstrument).Assembly.Location), "SimulatedInstruments.txt");
                    sm_Instruments = File.ReadAllLines(file).Select(line => line.Split('#')[0].Trim()).Where(line => line.Length > 0)
                        .Select(line => new SimulatedInstrument(line.Split('|'))).ToArray();
                }
                return sm_Instruments;
            }
        }

        /// <summary>
        /// The instrument at an address, or null
        /// </summary>
        public static SimulatedInstrument Find(string address)
        {
            return Instruments.FirstOrDefault(instrument => string.Equals(instrument.Address, address.Trim(), System.StringComparison.OrdinalIgnoreCase));
        }

        public string Address { get; private set; }

        /// <summary>
        /// True from the first message on, until the bus sends it back to local
        /// </summary>
        public bool Remote { get; set; }

        public int OpenSessions { get; set; }

        /// <summary>
        /// Carries out one command or query
        /// </summary>
        public void Write(string command)
        {
            Remote = true;
            m_Reply = null;
            string[] parts = command.Trim().Split(new[] { ' ', '\t' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : string.Empty;
            bool query = parts[0].EndsWith("?");
            string header = Canonical(parts[0].TrimEnd('?').ToUpperInvariant());

            switch (header + (query ? "?" : string.Empty))
            {
                case "*IDN?": m_Reply = m_Idn; break;
                case "*OPT?": m_Reply = m_Options; break;
                // *OPC? answers 1 at once and *OPC sets the operation-complete bit at once,
                // whereas a real instrument does so only once its pending operations finish.
                case "*OPC?": m_Reply = "1"; break;
                case "*OPC": m_EventStatus |= 0x01; break;
                case "*ESR?": m_Reply = m_EventStatus.ToString(); m_EventStatus = 0; break;
                case "*CLS": m_Errors.Clear(); m_EventStatus = 0; m_OperationEvent = 0; break;
                case "*RST": m_Settings = PresetSettings(); m_Point = 0; break;
                case "*SAV": m_SavedSettings[argument] = new Dictionary<string, string>(m_Settings); break;
                case "*RCL":
                    if (m_SavedSettings.ContainsKey(argument))
                    {
                        m_Settings = new Dictionary<string, string>(m_SavedSettings[argument]);
                    }
                    break;
                case "*TRG":
                case "INIT:IMM": Step(); break;
                case "TSW":
                case "ABOR": m_Point = 0; break;
                case "SYST:ERR?": m_Reply = m_Errors.Count > 0 ? m_Errors.Dequeue() : "0,\"No error\""; break;
                case "STAT:OPER?": m_Reply = m_OperationEvent.ToString(); m_OperationEvent = 0; break;
                case "STAT:OPER:COND?": m_Reply = Sweeping ? "32" : "0"; break;
                case "LIST:CPO?": m_Reply = m_Point.ToString(); break;
                case "LIST:TYPE:LIST:INIT:PRES": m_Settings["LIST:FREQ"] = m_Settings["FREQ"]; m_Settings["LIST:POW"] = m_Settings["POW"]; break;
                default:
                    if (header == null || !m_Settings.ContainsKey(header))
                    {
                        QueueError(-113, "Undefined header", 0x20);
                    }
                    else if (query)
                    {
                        m_Reply = Query(header, argument);
                    }
                    else
                    {
                        Set(header, argument);
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads the reply to the last query
        /// </summary>
        public string Read()
        {
            string reply = m_Reply;
            m_Reply = null;
            if (reply == null)
            {
                // This throws VI_ERROR_TMO as soon as no reply is waiting, whereas a real VISA
                // read first waits out the session timeout.
                throw new COMException("Timeout expired before the instrument replied", visa32.VI_ERROR_TMO);
            }
            return reply;
        }
        #endregion // Public members

        #region Private members
        /// <summary>
        /// The header with each node in short form, without a leading ':' or SOURce node; null if a node is unknown
        /// </summary>
        private static string Canonical(string header)
        {
            if (header.StartsWith("*"))
            {
                return header;
            }

            List<string> nodes = new List<string>();
            foreach (string node in header.TrimStart(':').Split(':'))
            {
                string name = node.TrimEnd("0123456789".ToCharArray());
                string mnemonic = sm_Mnemonics.FirstOrDefault(candidate => name == candidate.ToUpperInvariant() || name == ShortForm(candidate));
                if (mnemonic == null)
                {
                    return null;
                }
                nodes.Add(ShortForm(mnemonic) + node.Substring(name.Length));
            }
            if (nodes.Count > 1 && nodes[0] == "SOUR")
            {
                nodes.RemoveAt(0);
            }
            return string.Join(":", nodes);
        }

        private static string ShortForm(string mnemonic)
        {
            return new string(mnemonic.Where(char.IsUpper).ToArray());
        }

        private static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private Dictionary<string, string> PresetSettings()
        {
            string frequency = Format(m_Limits[1]);
            string power = Format(m_Limits[2]);
            return new Dictionary<string, string>
            {
                { "FREQ", frequency }, { "FREQ:MODE", "CW" }, { "FREQ:STAR", Format(m_Limits[0]) }, { "FREQ:STOP", frequency },
                { "POW", power }, { "POW:MODE", "FIX" }, { "POW:STAR", power }, { "POW:STOP", power }, { "POW:ATT:AUTO", "1" },
                { "OUTP", "0" }, { "OUTP:MOD", "1" }, { "DISP:REM", "0" }, { "INIT:CONT", "0" },
                { "LIST:TYPE", "STEP" }, { "LIST:RETR", "1" }, { "LIST:FREQ", frequency }, { "LIST:POW", power },
                { "LIST:TRIG:SOUR", "IMM" }, { "LIST:TRIG:SLOP", "POS" }, { "SWE:POIN", "2" }, { "SWE:SPAC", "LIN" },
                { "SWE:MODE", "AUTO" }, { "SWE:FREQ:STEP", "1000000" }, { "TRIG:SWE:SOUR", "AUTO" }, { "TRIG:SLOP", "POS" },
                { "TRIG:OUTP:POL", "POS" }, { "TRIG:OUTP2:POL", "POS" },
                { "STAT:OPER:SUPP", "0" }, { "STAT:OPER:PTR", "32767" }, { "STAT:OPER:NTR", "0" },
            };
        }

        /// <summary>
        /// Index in m_Limits of the lowest value a setting may take, or -1
        /// </summary>
        private static int LimitIndex(string header)
        {
            return sm_LimitedSettings[0].Contains(header) ? 0 : sm_LimitedSettings[1].Contains(header) ? 2 : -1;
        }

        private string Query(string header, string argument)
        {
            int limit = LimitIndex(header);
            if (limit >= 0 && (argument == "MIN" || argument == "MAX"))
            {
                return Format(m_Limits[argument == "MIN" ? limit : limit + 1]);
            }
            return m_Settings[header];
        }

        private void Set(string header, string argument)
        {
            int limit = LimitIndex(header);
            string[] values = argument.Split(',').Select(value => value.Trim()).ToArray();
            if (values.Length > 1 && !header.StartsWith("LIST:"))
            {
                QueueError(-108, "Parameter not allowed", 0x20);
                return;
            }
            for (int i = 0; i < values.Length; i++)
            {
                double number;
                bool isNumber = double.TryParse(values[i], NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                if (limit >= 0 && !isNumber)
                {
                    QueueError(-104, "Data type error", 0x20);
                    return;
                }
                if (limit >= 0 && (number < m_Limits[limit] || number > m_Limits[limit + 1]))
                {
                    QueueError(-222, "Data out of range", 0x10);
                    return;
                }
                // Settings outside the frequency and power lists are kept as sent, with only ON
                // and OFF turned into 1 and 0 and no check of type or allowed values, whereas a
                // real SCPI instrument rejects a parameter it does not accept.
                values[i] = isNumber ? Format(number) : values[i] == "ON" ? "1" : values[i] == "OFF" ? "0" : values[i];
            }
            m_Settings[header] = string.Join(",", values);
        }

        private void QueueError(int code, string message, int eventStatusBit)
        {
            m_Errors.Enqueue(code + ",\"" + message + "\"");
            m_EventStatus |= eventStatusBit;
        }

        /// <summary>
        /// True in a list or step sweep, which waits for a trigger
        /// </summary>
        private bool Sweeping
        {
            get { return m_Settings["FREQ:MODE"] == "LIST" || m_Settings["FREQ:MODE"].StartsWith("SWE") || m_Settings["POW:MODE"] == "LIST"; }
        }

        /// <summary>
        /// Steps a sweep to its next point, back to the first after the last when retrace is on
        /// </summary>
        private void Step()
        {
            if (Sweeping)
            {
                int points = m_Settings["LIST:TYPE"] == "LIST" ? m_Settings["LIST:FREQ"].Split(',').Length : (int)double.Parse(m_Settings["SWE:POIN"], CultureInfo.InvariantCulture);
                m_Point = m_Point < points - 1 ? m_Point + 1 : m_Settings["LIST:RETR"] == "1" ? 0 : m_Point;
                m_OperationEvent |= 0x20;
            }
        }
        #endregion // Private members
    }
}
