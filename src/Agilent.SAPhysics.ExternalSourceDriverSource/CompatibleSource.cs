/*
 * Holds one approved signal source: its maker, model, source type and the VISA interfaces it may
 * be reached on, plus, once it has been found on the bus, its VISA address, serial number and
 * option text. The three constructors chain, so each longer one sets only the fields it adds, and
 * any field a shorter constructor leaves out stays null. The fields are protected and have getters
 * only, so only a derived class can change them after construction.
 */
using System;

namespace Agilent.SAPhysics.ExternalSourceDriver
{
    /// <summary>
    /// VISA interfaces a source can be reached on
    /// </summary>
    public enum VisaInterfaceType { NI_GPIB, NI_ASRL, NI_TCPIP }

    /// <summary>
    /// An approved source: its identity and, once found, where it is and what options it has
    /// </summary>
    [Serializable]
    public class CompatibleSource
    {
        #region Member variables
        protected string m_Manufacturer;
        protected string m_Model;
        protected string m_SourceType;
        protected VisaInterfaceType[] m_VisaInterfaceTypes;
        protected string m_VisaAddress;
        protected string m_SerialNumber;
        protected string m_Options;
        #endregion // Member variables

        #region Constructors
        /// <summary>
        /// Identity only, as in a catalogue entry: VisaAddress, SerialNumber and Options stay null.
        /// </summary>
        public CompatibleSource(string manufacturer, string model, string sourceType, VisaInterfaceType[] visaInterfaceTypes)
        {
            m_Manufacturer = manufacturer;
            m_Model = model;
            m_SourceType = sourceType;
            m_VisaInterfaceTypes = visaInterfaceTypes;
        }

        /// <summary>
        /// For a source found at an address; Options stays null.
        /// </summary>
        public CompatibleSource(string manufacturer, string model, string sourceType, VisaInterfaceType[] visaInterfaceTypes, string visaAddress, string serialNumber)
            : this(manufacturer, model, sourceType, visaInterfaceTypes)
        {
            m_VisaAddress = visaAddress;
            m_SerialNumber = serialNumber;
        }

        /// <summary>
        /// The full form, with the option text as well.
        /// </summary>
        public CompatibleSource(string manufacturer, string model, string sourceType, VisaInterfaceType[] visaInterfaceTypes, string visaAddress, string serialNumber, string options)
            : this(manufacturer, model, sourceType, visaInterfaceTypes, visaAddress, serialNumber)
        {
            m_Options = options;
        }
        #endregion // Constructors

        #region Public properties
        public string Manufacturer
        {
            get { return m_Manufacturer; }
        }

        public string Model
        {
            get { return m_Model; }
        }

        public string SourceType
        {
            get { return m_SourceType; }
        }

        /// <summary>
        /// Returns the array held, not a copy, so writes to its elements are seen by every holder
        /// of this source.
        /// </summary>
        public VisaInterfaceType[] VisaInterfaceTypes
        {
            get { return m_VisaInterfaceTypes; }
        }

        public string VisaAddress
        {
            get { return m_VisaAddress; }
        }

        public string SerialNumber
        {
            get { return m_SerialNumber; }
        }

        public string Options
        {
            get { return m_Options; }
        }
        #endregion // Public properties
    }
}
