/*
 * Holds a step-sweep setup, given as start and stop frequency and power, a point count, a sweep
 * type and trigger and output settings, and gives it value semantics. Clone is a shallow
 * MemberwiseClone, and Equals and the == and != operators compare all ten properties.
 */
using System;

namespace Agilent.SAPhysics.SourceControl
{
    /// <summary>
    /// Setup of a step sweep
    /// </summary>
    public class SetupStepSweepData : ICloneable
    {
        #region Public properties
        public double FrequencyStart { get; set; }
        public double FrequencyStop { get; set; }
        public double AmplitudeStart { get; set; }
        public double AmplitudeStop { get; set; }
        public int NumberPoints { get; set; }
        public SourceFrequencySweepType FrequencySweepType { get; set; }
        public SourceTriggerSource TriggerSource { get; set; }
        public TriggerSlope TriggerSlope { get; set; }
        public TriggerOutPolarity TriggerOutPolarity { get; set; }
        public bool RfOutputOn { get; set; }
        #endregion // Public properties

        #region Public methods
        /// <summary>
        /// Copies the setup
        /// </summary>
        /// <returns>an independent copy</returns>
        public object Clone()
        {
            // There are no arrays here to copy separately, unlike SetupListSweepData.Clone.
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            SetupStepSweepData other = obj as SetupStepSweepData;
            // All ten properties must match, and doubles compare exactly, so a FrequencyStop of
            // 2e9 and one of 1.9999999999e9 differ.
            return other != null && FrequencyStart == other.FrequencyStart && FrequencyStop == other.FrequencyStop
                && AmplitudeStart == other.AmplitudeStart && AmplitudeStop == other.AmplitudeStop
                && NumberPoints == other.NumberPoints && FrequencySweepType == other.FrequencySweepType
                && TriggerSource == other.TriggerSource && TriggerSlope == other.TriggerSlope
                && TriggerOutPolarity == other.TriggerOutPolarity && RfOutputOn == other.RfOutputOn;
        }

        public override int GetHashCode()
        {
            // The hash uses seven of the ten properties and leaves out FrequencySweepType,
            // TriggerSlope and TriggerOutPolarity; equal setups still hash alike because every
            // hashed property is also compared in Equals.
            return HashCode.Combine(FrequencyStart, FrequencyStop, AmplitudeStart, AmplitudeStop, NumberPoints, TriggerSource, RfOutputOn);
        }

        public static bool operator ==(SetupStepSweepData left, SetupStepSweepData right)
        {
            // object.Equals returns true for two nulls and false when only one side is null,
            // before it reaches the override.
            return Equals(left, right);
        }

        public static bool operator !=(SetupStepSweepData left, SetupStepSweepData right)
        {
            return !Equals(left, right);
        }
        #endregion // Public methods
    }
}
