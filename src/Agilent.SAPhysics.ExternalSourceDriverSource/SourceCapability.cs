/*
 * Carries one approved source's frequency, amplitude, sweep and trigger limits, together with the
 * CompatibleSource they describe, as read/write properties over protected fields.
 * SourceInfoUtility.GetSourceCapability fills it through an object initializer, so the
 * parameterless constructor must stay. For binary serialization the class implements
 * ISerializable: the formatter calls GetObjectData to write and the special constructor to read.
 * Both sides use the same key strings, so a field added to one side must be added to the other
 * with the identical key.
 */
using System;
using System.Runtime.Serialization;

namespace Agilent.SAPhysics.ExternalSourceDriver
{
    /// <summary>
    /// Because ISerializable is implemented, the formatter does not copy fields itself and relies
    /// entirely on GetObjectData and the (SerializationInfo, StreamingContext) constructor below.
    /// </summary>
    [Serializable()] 
    [KnownType(typeof(CompatibleSource))]
    public class SourceCapability : ISerializable 
    {
        /// <summary>
        /// The source these limits apply to. GetSourceCapability stores the object passed to it, so
        /// this is the caller's instance, not a new one.
        /// </summary>
        protected CompatibleSource m_compatibleSource;
        /// <summary>
        /// The minimum, maximum and resolution values for frequency and amplitude are copied as
        /// they are from the matching SourceInfo entry, and nothing here checks that the minimum
        /// lies below the maximum.
        /// </summary>
        protected double m_FrequencyMinimum;
        protected double m_FrequencyMaximum;
        protected double m_FrequencyResolution;
        protected double m_AmplitudeMinimum;
        protected double m_AmplitudeMaximum;
        protected double m_AmplitudeResolution;
        protected bool m_StepSweepCapable;
        /// <summary>
        /// Point limits are plain ints taken from the catalogue, and they are 0 when an XML entry
        /// omits the element.
        /// </summary>
        protected int m_StepSweepPointsMaximum;
        protected bool m_SweepReverseCapable;
        protected bool m_StepSweepLogCapable;
        protected bool m_ListSweepCapable;
        protected int m_ListSweepPointsMaximum;
        protected bool m_BusTriggerCapable;
        protected bool m_ExtTriggerCapable;
        /// <summary>
        /// GetSourceCapability never assigns this field, so it stays null unless a caller sets it
        /// after creation.
        /// </summary>
        protected string m_SourceOptions;

        /// <summary>
        /// Leaves every field at its default (null, 0 or false), and callers then populate it
        /// through the properties.
        /// </summary>
        public SourceCapability()
        { }

        public CompatibleSource CompatibleSource
        {
            get { return this.m_compatibleSource;}
            set { this.m_compatibleSource = value; }
        }
 
        public double FrequencyMinimum
        {
            get { return this.m_FrequencyMinimum; }
            set { this.m_FrequencyMinimum = value; }
        }

        public double FrequencyMaximum
        {
            get { return this.m_FrequencyMaximum; }
            set { this.m_FrequencyMaximum = value; }
        }

        public double FrequencyResolution
        {
            get { return this.m_FrequencyResolution; }
            set { this.m_FrequencyResolution = value; }
        }

        public double AmplitudeMinimum
        {
            get { return this.m_AmplitudeMinimum; }
            set { this.m_AmplitudeMinimum = value; }
        }

        public double AmplitudeMaximum
        {
            get { return this.m_AmplitudeMaximum; }
            set { this.m_AmplitudeMaximum = value; }
        }

        public double AmplitudeResolution
        {
            get { return this.m_AmplitudeResolution; }
            set { this.m_AmplitudeResolution = value; }
        }

        public bool StepSweepCapable
        {
            get { return this.m_StepSweepCapable; }
            set { this.m_StepSweepCapable = value; }
        }

        public int StepSweepPointsMaximum
        {
            get { return this.m_StepSweepPointsMaximum; }
            set { this.m_StepSweepPointsMaximum = value; }
        }

        public bool SweepReverseCapable
        {
            get { return this.m_SweepReverseCapable; }
            set { this.m_SweepReverseCapable = value; }
        }

        public bool StepSweepLogCapable
        {
            get { return this.m_StepSweepLogCapable; }
            set { this.m_StepSweepLogCapable = value; }
        }

        public bool ListSweepCapable
        {
            get { return this.m_ListSweepCapable; }
            set { this.m_ListSweepCapable = value; }
        }

        public int ListSweepPointsMaximum
        {
            get { return this.m_ListSweepPointsMaximum; }
            set { this.m_ListSweepPointsMaximum = value; }
        }

        public bool BusTriggerCapable
        {
            get { return this.m_BusTriggerCapable; }
            set { this.m_BusTriggerCapable = value; }
        }

        public bool ExtTriggerCapable
        {
            get { return this.m_ExtTriggerCapable; }
            set { this.m_ExtTriggerCapable = value; }
        }

        public string SourceOptions
        {
            get { return this.m_SourceOptions; }
            set { this.m_SourceOptions = value; }
        }

        // The constructor is called on deserialization.
        public SourceCapability(SerializationInfo info, StreamingContext context) 
        {
            //Get from serialization
            m_compatibleSource = (CompatibleSource)info.GetValue("SourceCapability+m_compatibleSource", typeof(CompatibleSource));
            // Each getter looks up its key by name and throws SerializationException when the key
            // is absent, so a stream lacking any of these keys cannot be read. The stored type
            // must also fit the getter used (double, bool, Int32, string).
            m_FrequencyMinimum = info.GetDouble("SourceCapability+m_FrequencyMinimum");
            m_FrequencyMaximum = info.GetDouble("SourceCapability+m_FrequencyMaximum");
            m_FrequencyResolution = info.GetDouble("SourceCapability+m_FrequencyResolution");
            m_AmplitudeMinimum = info.GetDouble("SourceCapability+m_AmplitudeMinimum");
            m_AmplitudeMaximum = info.GetDouble("SourceCapability+m_AmplitudeMaximum");
            m_AmplitudeResolution = info.GetDouble("SourceCapability+m_AmplitudeResolution");
            m_StepSweepCapable = info.GetBoolean("SourceCapability+m_StepSweepCapable");
            m_StepSweepPointsMaximum = info.GetInt32("SourceCapability+m_StepSweepPointsMaximum");
            m_SweepReverseCapable = info.GetBoolean("SourceCapability+m_SweepReverseCapable");
            m_StepSweepLogCapable = info.GetBoolean("SourceCapability+m_StepSweepLogCapable");
            m_ListSweepCapable = info.GetBoolean("SourceCapability+m_ListSweepCapable");
            m_ListSweepPointsMaximum = info.GetInt32("SourceCapability+m_ListSweepPointsMaximum");
            m_BusTriggerCapable = info.GetBoolean("SourceCapability+m_BusTriggerCapable");
            m_ExtTriggerCapable = info.GetBoolean("SourceCapability+m_ExtTriggerCapable");
            // A null SourceOptions written by GetObjectData comes back as null.
            m_SourceOptions = info.GetString("SourceCapability+m_SourceOptions");
        }

        // The method is called on serialization.
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Keys must stay exactly equal to those read in the serialization constructor. Lookup
            // is by name, so the order of these calls does not matter.
            info.AddValue("SourceCapability+m_compatibleSource", this.m_compatibleSource);
            info.AddValue("SourceCapability+m_FrequencyMinimum", this.m_FrequencyMinimum);
            info.AddValue("SourceCapability+m_FrequencyMaximum", this.m_FrequencyMaximum);
            info.AddValue("SourceCapability+m_FrequencyResolution", this.m_FrequencyResolution);
            info.AddValue("SourceCapability+m_AmplitudeMinimum", this.m_AmplitudeMinimum);
            info.AddValue("SourceCapability+m_AmplitudeMaximum", this.m_AmplitudeMaximum);
            info.AddValue("SourceCapability+m_AmplitudeResolution", this.m_AmplitudeResolution);
            info.AddValue("SourceCapability+m_StepSweepCapable", this.m_StepSweepCapable);
            info.AddValue("SourceCapability+m_StepSweepPointsMaximum", this.m_StepSweepPointsMaximum);
            info.AddValue("SourceCapability+m_SweepReverseCapable", this.m_SweepReverseCapable);
            info.AddValue("SourceCapability+m_StepSweepLogCapable", this.m_StepSweepLogCapable);
            info.AddValue("SourceCapability+m_ListSweepCapable", this.m_ListSweepCapable);
            info.AddValue("SourceCapability+m_ListSweepPointsMaximum", this.m_ListSweepPointsMaximum);
            info.AddValue("SourceCapability+m_BusTriggerCapable", this.m_BusTriggerCapable);
            info.AddValue("SourceCapability+m_ExtTriggerCapable", this.m_ExtTriggerCapable);
            info.AddValue("SourceCapability+m_SourceOptions", this.m_SourceOptions);
        }        
    }
}
