/*
 * Loads the approved-source catalogue from ApprovedSources.xml the first time SourceInfoUtility is
 * touched, and turns it into two CompatibleSource arrays: one without hidden entries and one with
 * all of them. Instruments are found through VISA. CheckCompatibleSource probes a single address,
 * while the scan methods list resources by pattern through FindSources. Every opened session is
 * sent *idn? and *opt?, and ApprovedSource matches the reply against the full array. Matches are
 * kept in the static Hashtable m_sourcesHt, keyed by address, which CheckCompatibleSource reuses
 * and every scan replaces. GetSourceCapability maps a CompatibleSource back to its catalogue
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using Agilent.Physics;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Agilent.SAPhysics.ExternalSourceDriver
{
    /// <summary>
    /// Values count up from Model = 0, so SupportsNoPreset is 10, and inserting a name shifts every
    /// later value.
    /// </summary>
    public enum SourceInfoParameterIndex { Model = 0, SetupRetraceOff, RetraceAbort, RetraceTSW, RetraceTSWError, UseStatusReg, EXTSettleTimePerPointSecs, SWSettleTimePerPointSecs, MechAttenHoldThreshold, SupportsSuppressStatus, SupportsNoPreset };
    /// <summary>
    /// XmlInclude lets a SourceInfo[] hold HiddenSourceInfo elements, which are written with an
    /// xsi:type attribute. That element type is how the XML marks an entry as hidden.
    /// </summary>
    [XmlInclude(typeof(HiddenSourceInfo))]
    [Serializable]
    public class SourceInfo
    {
        /// <summary>
        /// XmlSerializer maps only these public fields. m_Hidden is protected and Hidden has no
        /// setter, so neither is written to or read from XML.
        /// </summary>
        public string Manufacturer;
        public string SourceType;
        public string Model;
        /// <summary>
        /// Each string must be a VisaInterfaceType name. GetCompatibleSources parses them with
        /// Enum.Parse, which throws on an unknown name, and a missing array also throws there, both
        /// inside the static constructor.
        /// </summary>
        public string[] VisaInterfaceTypes;
        public double FreqMin;
        public double FreqMax;
        public double FreqRes;
        public double AmplMin;
        public double AmplMax;
        public double AmplRes;
        public bool StepSweep;
        public int StepSweepPointsMax;
        public bool StepSweepLog;
        public bool SweepReverse;
        public bool ListSweep;
        public int ListSweepPointsMax;
        public bool BusTrigger;
        public bool ExtTrigger;
        protected bool m_Hidden;      

        public SourceInfo()
        {
            m_Hidden = false;
        }

        public SourceInfo(string ManufacturerIn, string ModelIn, string SourceTypeIn, string[] VisaInterfaceTypesIn, double FreqMinIn, double FreqMaxIn,
                    double FreqResIn, double AmplMinIn, double AmplMaxIn, double AmplResIn, bool StepSweepIn, int StepSweepPointsMaxIn, bool StepSweepLogIn, bool SweepReverseIn, bool ListSweepIn, int ListSweepPointsMaxIn, bool BusTriggerIn, bool ExtTriggerIn)           
        {
            Manufacturer = ManufacturerIn;
            SourceType = SourceTypeIn;
            Model = ModelIn;
            VisaInterfaceTypes = VisaInterfaceTypesIn;
            FreqMin = FreqMinIn;
            FreqMax = FreqMaxIn;
            FreqRes = FreqResIn;
            AmplMin = AmplMinIn;
            AmplMax = AmplMaxIn;
            AmplRes = AmplResIn;
            StepSweep = StepSweepIn;
            StepSweepPointsMax = StepSweepPointsMaxIn;
            StepSweepLog = StepSweepLogIn;
            SweepReverse = SweepReverseIn;
            ListSweep = ListSweepIn;
            ListSweepPointsMax = ListSweepPointsMaxIn;
            BusTrigger = BusTriggerIn;
            ExtTrigger = ExtTriggerIn;
            m_Hidden = false;
        }

        /// <summary>
        /// Only HiddenSourceInfo sets this flag to true, and both SourceInfo constructors clear it.
        /// </summary>
        public bool Hidden { get { return m_Hidden; } }
    }

    public class SourceInfoUtility
    {
        /// <summary>
        /// Read from the registry once. When it is true, every CompatibleSource built from the
        /// catalogue receives the fixed address and serial strings seen in GetCompatibleSources.
        /// </summary>
        static bool m_simulatedHardware;

        static SourceInfo[] m_sourcesInfo;
        static CompatibleSource[] m_CompatibleSources;
        static CompatibleSource[] m_AllCompatibleSources;
        /// <summary>
        /// Cache of approved sources keyed by VISA address string. CheckCompatibleSource creates it
        /// lazily and each scan method replaces it, so a scan discards entries found by earlier
        /// probes.
        /// </summary>
        static Hashtable m_sourcesHt;

        /// <summary>
        /// Any exception here, such as a missing XML file or an unknown interface name, surfaces as
        /// TypeInitializationException and leaves the whole class unusable for the rest of the
        /// process.
        /// </summary>
        static SourceInfoUtility()
        {
            // read XML file into m_sourcesInfo
            StreamReader approvedSourcesFile = new StreamReader(PhysicsPath.Instance.Path + "ApprovedSources.xml");

            m_sourcesInfo = (SourceInfo[])XmlSerializerCache.Current.GetSerializer(typeof(SourceInfo[])).Deserialize(approvedSourcesFile);
            m_simulatedHardware = RegistryAccess.Instance.GetBoolSAPhysicsRegistryValue("SimulatedHardware");
                        
            // Order matters. Both calls read m_sourcesInfo and m_simulatedHardware, and
            // ApprovedSource later searches m_AllCompatibleSources, so these arrays must be built
            // after the file and registry reads.
            m_CompatibleSources = GetCompatibleSources(false);
            m_AllCompatibleSources = GetCompatibleSources(true);
        }

        public static SourceInfo[] SourcesInfo { get { return m_sourcesInfo; } }

        public static CompatibleSource[] CompatibleSources { get { return m_CompatibleSources; } }
        public static CompatibleSource[] AllCompatibleSources { get { return m_AllCompatibleSources; } }

        /// <summary>
        /// Every read runs a full scan over three bus patterns, opens a session per resource found
        /// and replaces the cache, so keep the result rather than reading the property repeatedly.
        /// </summary>
        public static CompatibleSource[] ScanSources { get { return GetScannedSources(); } }

        /// <summary>
        /// Returns the cached entry for an address, or else probes it. The result is null when the
        /// address has no GPIB, ASRL, TCPIP or USB prefix, when any VISA step throws, or when the
        /// reply matches no catalogue model. Only matches are cached, so a failed address is probed
        /// again on the next call.
        /// </summary>
        public static CompatibleSource CheckCompatibleSource(string visaAddress)
        {
            CompatibleSource approved = null;
            if (m_sourcesHt == null)
                m_sourcesHt = new Hashtable();
            if (m_sourcesHt.ContainsKey(visaAddress))
                approved = m_sourcesHt[visaAddress] as CompatibleSource;
            else
            {
                // The pattern is anchored and case-insensitive: "tcpip0::host::INSTR" passes,
                // while an address starting with anything else returns null without opening a
                // session.
                Regex instrAddress = new Regex("^(GPIB|ASRL|TCPIP|USB)", RegexOptions.IgnoreCase);
                if (instrAddress.Match(visaAddress).Success)
                {
                    Ivi.Visa.Interop.IVisaSession autoVisaSession = null;

                    Ivi.Visa.Interop.ResourceManager rm = new Ivi.Visa.Interop.ResourceManager();
                    Ivi.Visa.Interop.FormattedIO488 myFormattedIO488 = new Ivi.Visa.Interop.FormattedIO488();

                    try
                    {
                        // NO_LOCK leaves the instrument open to other sessions, and 3000 is passed
                        // as the open timeout.
                        autoVisaSession = rm.Open(visaAddress, Ivi.Visa.Interop.AccessMode.NO_LOCK, 3000, "");

                        // Set the IO interface of the FormattedIO488 utility used for communications
                        myFormattedIO488.IO = (Ivi.Visa.Interop.IMessage)autoVisaSession;

                        // Make sure message-based communications will work with the instrument
                        //
                        // Send the *idn? query to find what type of instrument we're talking to
                        myFormattedIO488.WriteString("*idn?", true);

                        // Read the response
                        string idn = myFormattedIO488.ReadString();

                        // Send the *opt? query to find what options are installed on this source, options might be needed
                        // to tell if a source meets the hardware-related requirements of a test 
                        myFormattedIO488.WriteString("*opt?", true);
                        string options = myFormattedIO488.ReadString();

                        // Both replies and the session's interface type decide the match and the
                        // returned interface.
                        approved = ApprovedSource(idn, visaAddress, autoVisaSession.HardwareInterfaceType, options);
                        if (approved != null)
                            m_sourcesHt.Add(visaAddress, approved);
                    }
                    catch
                    {

                    }
                    finally
                    {
                        if (autoVisaSession != null)
                            autoVisaSession.Close();
                    }
                }
            }
            return approved;
        }

        /// <summary>
        /// Linear search for the first catalogue entry whose Manufacturer and Model equal the
        /// source's exactly, case included, with hidden entries counted. Sources built by
        /// ApprovedSource carry the catalogue spelling, so they find their entry. Returns null when
        /// nothing matches, and SourceOptions is left null.
        /// </summary>
        public static SourceCapability GetSourceCapability(CompatibleSource source)
        {
            for (int i = 0; i<m_sourcesInfo.Length; ++i)
                if (m_sourcesInfo[i].Manufacturer == source.Manufacturer && m_sourcesInfo[i].Model == source.Model)
                    return new SourceCapability()
                    { CompatibleSource = source,
                        FrequencyMinimum = m_sourcesInfo[i].FreqMin,
                        FrequencyMaximum = m_sourcesInfo[i].FreqMax,
                        FrequencyResolution = m_sourcesInfo[i].FreqRes,
                        AmplitudeMinimum = m_sourcesInfo[i].AmplMin,
                        AmplitudeMaximum = m_sourcesInfo[i].AmplMax,
                        AmplitudeResolution = m_sourcesInfo[i].AmplRes,
                        StepSweepCapable = m_sourcesInfo[i].StepSweep,
                        StepSweepPointsMaximum = m_sourcesInfo[i].StepSweepPointsMax,
                        SweepReverseCapable = m_sourcesInfo[i].SweepReverse,
                        StepSweepLogCapable = m_sourcesInfo[i].StepSweepLog,
                        ListSweepCapable = m_sourcesInfo[i].ListSweep,
                        ListSweepPointsMaximum = m_sourcesInfo[i].ListSweepPointsMax,
                        BusTriggerCapable = m_sourcesInfo[i].BusTrigger,
                        ExtTriggerCapable = m_sourcesInfo[i].ExtTrigger
                    };

            return null;
        }

        /// <summary>
        /// Builds one CompatibleSource per catalogue entry in file order, skipping Hidden entries
        /// unless showHidden is true. Each entry's interface names are parsed into
        /// VisaInterfaceType values first.
        /// </summary>
        static CompatibleSource[] GetCompatibleSources(bool showHidden)
        {
            ArrayList sourceList = new ArrayList();
            for (int i = 0; i < m_sourcesInfo.Length; ++i)
            {
                if (showHidden || !m_sourcesInfo[i].Hidden)
                {
                    VisaInterfaceType[] visaInterfaces = new VisaInterfaceType[m_sourcesInfo[i].VisaInterfaceTypes.Length];
                    for (int v = 0; v < m_sourcesInfo[i].VisaInterfaceTypes.Length; ++v)
                        visaInterfaces[v] = (VisaInterfaceType)Enum.Parse(typeof(VisaInterfaceType), m_sourcesInfo[i].VisaInterfaceTypes[v]);

                    CompatibleSource source = null;
                    if (!m_simulatedHardware)
                        source = new CompatibleSource(m_sourcesInfo[i].Manufacturer, m_sourcesInfo[i].Model, m_sourcesInfo[i].SourceType, visaInterfaces);
                    else
                        source = new CompatibleSource(m_sourcesInfo[i].Manufacturer, m_sourcesInfo[i].Model, m_sourcesInfo[i].SourceType, visaInterfaces, @"TCPIP0::999.999.999.999::INSTR", @"XX00000000");
                    sourceList.Add(source);
                }
            }
            // An empty catalogue gives an empty array here, not null.
            return (CompatibleSource[])sourceList.ToArray(typeof(CompatibleSource));
        }

        /// <summary>
        /// Each single-bus scan starts a fresh cache, so sources found on other buses are dropped
        /// from m_sourcesHt.
        /// </summary>
        public static CompatibleSource[] ScanUSBSources()
        {
            m_sourcesHt = new Hashtable();
            // In a VISA resource pattern, "?*" matches any run of characters, so this finds
            // board-0 USB instruments. In the GPIB pattern, the single "?" matches any
            // one-character board number.
            FindSources("USB0::?*INSTR", m_sourcesHt);
            return ConvertListToArray(m_sourcesHt);
        }

        public static CompatibleSource[] ScanGpibSources()
        {
            m_sourcesHt = new Hashtable();
            FindSources("GPIB?::?*INSTR", m_sourcesHt);
            return ConvertListToArray(m_sourcesHt);
        }

        public static CompatibleSource[] ScanLanSources()
        {
            m_sourcesHt = new Hashtable();
            FindSources("TCPIP0::?*INSTR", m_sourcesHt);
            return ConvertListToArray(m_sourcesHt);
        }

        /// <summary>
        /// Scans TCPIP, then USB, then GPIB into one table. Because FindSources skips addresses
        /// already present, each address is probed at most once per scan.
        /// </summary>
        static CompatibleSource[] GetScannedSources()
        {
            m_sourcesHt = new Hashtable();
            FindSources("TCPIP0::?*INSTR", m_sourcesHt);
            FindSources("USB0::?*INSTR", m_sourcesHt);
            FindSources("GPIB?::?*INSTR", m_sourcesHt);
            return ConvertListToArray(m_sourcesHt);
        }

        /// <summary>
        /// Returns null rather than an empty array when the table is null or empty, so callers of
        /// the scan methods must test for null. Hashtable order is not defined, so the array order
        /// need not follow scan order.
        /// </summary>
        static CompatibleSource[] ConvertListToArray(Hashtable sources)
        {
            if (sources != null)
            {
                CompatibleSource[] csArray = new CompatibleSource[sources.Count];
                sources.Values.CopyTo(csArray, 0);
                if ((csArray == null) || (csArray.Length == 0))
                    return null;
                else
                    return csArray;
            }
            else
                return null;
        }

        /// <summary>
        /// Lists the resources matching the pattern and adds an approved CompatibleSource to
        /// foundSourcesHt for each address not already in it. Any exception from FindRsrc leaves
        /// numInstr at 0, so nothing is probed.
        /// </summary>
        static void FindSources(string type, Hashtable foundSourcesHt)
        {
            Ivi.Visa.Interop.ResourceManager rm;
            Ivi.Visa.Interop.FormattedIO488 myFormattedIO488;
            string[] resourceNames = { "" };
            int numInstr = 0;

            rm = new Ivi.Visa.Interop.ResourceManager();
            myFormattedIO488 = new Ivi.Visa.Interop.FormattedIO488();

            try
            {
                resourceNames = rm.FindRsrc(type);
                numInstr = resourceNames.Length;
            }
            catch
            {
                numInstr = 0;
            }
            for (int i = 0; i < numInstr; ++i)
            {
                if (!foundSourcesHt.ContainsKey(resourceNames[i]))
                {
                    Ivi.Visa.Interop.IVisaSession autoVisaSession = null;
                    // An exception from one resource (an open failure, a timeout, or the cast to
                    // IMessage) is swallowed so the loop continues with the next name, and the
                    // finally block closes any session that was opened.
                    try
                    {
                        // Names containing "localhost" in any case are skipped without opening a
                        // session.
                        if (!resourceNames[i].ToLower().Contains("localhost"))
                        {
                                autoVisaSession = rm.Open(resourceNames[i], Ivi.Visa.Interop.AccessMode.NO_LOCK, 3000, "");
                                myFormattedIO488.IO = (Ivi.Visa.Interop.IMessage)autoVisaSession;

                                // Each read of myFormattedIO488 returns only the next line of a source's response to *idn?.
                                myFormattedIO488.WriteString("*idn?", true);
                                string idn = myFormattedIO488.ReadString();

                                // Send the *opt? query to find what options are installed on this source, options might be needed
                                // to tell if a source meets the hardware-related requirements of a test 
                                myFormattedIO488.WriteString("*opt?", true);
                                string options = myFormattedIO488.ReadString();
                                CompatibleSource source = ApprovedSource(idn, resourceNames[i], autoVisaSession.HardwareInterfaceType, options);
                                if (source != null)
                                    foundSourcesHt.Add(resourceNames[i], source);
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (autoVisaSession != null)
                            autoVisaSession.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Matches an *idn? reply against m_AllCompatibleSources, hidden ones included. The reply
        /// is split at commas, and the first catalogue entry whose manufacturer appears within
        /// field 0 and whose model appears within field 1, ignoring case, wins. For example, "Maker
        /// Inc,MX200,SN42,1.0" matches an entry with Manufacturer "MAKER" and Model "mx200", but
        /// also one with Model "MX2", so catalogue order decides between such entries.
        /// </summary>
        static CompatibleSource ApprovedSource(string idn, string visaAddress, short hardwareInterfaceType, string options)
        {
            string[] tokens = idn.Split(',');
            if (tokens.Length != 0)
            {
                for (int i = 0; i < m_AllCompatibleSources.Length; ++i)
                {
                    // Make sure that the manufacturer is the same by finding the manufacturer name in the string returned by
                    // idn?, and ensure that the model numbers are the same.
                    if (tokens[0].ToUpper().IndexOf(m_AllCompatibleSources[i].Manufacturer.ToUpper()) > -1
                        && (tokens[1].ToUpper().IndexOf(m_AllCompatibleSources[i].Model.ToUpper ()) > -1))
                    {
                        // Field 2, trimmed, is the serial number. A reply with fewer than three
                        // fields throws IndexOutOfRangeException (already at tokens[1] when there
                        // is only one field), and both callers catch it, so that address yields no
                        // source.
                        string serialNumber = idn.Split(',')[2].Trim();

                        VisaInterfaceType visaInterface = VisaInterfaceType.NI_GPIB;
                        // Only INTF_GPIB maps to NI_GPIB. INTF_TCPIP and every other type, USB
                        // included, map to NI_TCPIP, so the initial value is always overwritten.
                        switch (hardwareInterfaceType)
                        {
                            case (short)Ivi.Visa.Interop.HardwareInterfaceType.INTF_GPIB:
                                visaInterface = VisaInterfaceType.NI_GPIB;
                                break;
                            case (short)Ivi.Visa.Interop.HardwareInterfaceType.INTF_TCPIP:
                                visaInterface = VisaInterfaceType.NI_TCPIP;
                                break;
                            default:
                                visaInterface = VisaInterfaceType.NI_TCPIP;
                                break;
                        }

                        VisaInterfaceType[] interfaces = {visaInterface};
                        // The returned source carries the catalogue's manufacturer, model and type
                        // rather than the reply's own spelling, plus this address, serial and
                        // *opt? reply.
                        return new CompatibleSource(m_AllCompatibleSources[i].Manufacturer, m_AllCompatibleSources[i].Model, m_AllCompatibleSources[i].SourceType,interfaces, visaAddress, serialNumber, options);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Creating the StreamWriter creates or overwrites the file, and any exception it raises
        /// propagates. Serialization errors are swallowed, which can leave the file empty or partly
        /// written, and the writer is closed in every case.
        /// </summary>
        public static void WriteXmlFile(SourceInfo[] sources, string filename)
        {
            TextWriter writer = new StreamWriter(filename);
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(SourceInfo[]));
                xmlSerializer.Serialize(writer, sources);
            }
            catch
            {
            }
            finally
            {
                writer.Close();
            }
        }

        /// <summary>
        /// Opens only an existing file, since FileMode.Open throws if it is absent. Deserialization
        /// errors propagate after the stream is closed, and a new XmlSerializer is built on each
        /// call.
        /// </summary>
        public static SourceInfo[] ReadXmlFile(string filename)
        {

            SourceInfo[] sources = null;

            FileStream myFileStream = new FileStream(filename, FileMode.Open);
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(SourceInfo[]));

                sources = (SourceInfo[])xmlSerializer.Deserialize(myFileStream);
            }
            finally
            {
                myFileStream.Close();
            }

            return sources;
        }
    }
}
