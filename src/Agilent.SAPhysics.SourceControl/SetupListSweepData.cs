/*
 * Holds a list-sweep setup, with parallel arrays of frequency and power plus preset, trigger and
 * output settings, and gives it value semantics. Clone copies the arrays as well, so editing one
 * copy's points leaves the other alone. Equals compares the arrays element by element through
 * ListEquals, and the == and != operators route through Equals.
 */
using System;
using System.Linq;

namespace Agilent.SAPhysics.SourceControl
{
    /// <summary>
    /// Setup of a list sweep: a frequency and a power for each point
    /// </summary>
    public class SetupListSweepData : ICloneable
    {
        #region Public properties
        public double[] Frequency { get; set; }
        public double[] Amplitude { get; set; }
        public bool Preset { get; set; }
        public SourceTriggerSource TriggerSource { get; set; }
        public TriggerSlope TriggerSlope { get; set; }
        public TriggerOutPolarity TriggerOutPolarity { get; set; }
        public bool RfOutputOn { get; set; }
        #endregion // Public properties

        #region Public methods
        /// <summary>
        /// Copies the setup, lists too
        /// </summary>
        /// <returns>an independent copy</returns>
        public object Clone()
        {
            // MemberwiseClone alone would leave both objects sharing the same arrays; the next two
            // lines swap in copies and keep null as null.
            SetupListSweepData copy = (SetupListSweepData)MemberwiseClone();
            copy.Frequency = Frequency == null ? null : (double[])Frequency.Clone();
            copy.Amplitude = Amplitude == null ? null : (double[])Amplitude.Clone();
            return copy;
        }

        public override bool Equals(object obj)
        {
            SetupListSweepData other = obj as SetupListSweepData;
            // Arrays are compared by content, so {1e9, 2e9} held in two different arrays counts as
            // equal, while a different order or length does not.
            return other != null && ListEquals(Frequency, other.Frequency) && ListEquals(Amplitude, other.Amplitude)
                && Preset == other.Preset && TriggerSource == other.TriggerSource && TriggerSlope == other.TriggerSlope
                && TriggerOutPolarity == other.TriggerOutPolarity && RfOutputOn == other.RfOutputOn;
        }

        public override int GetHashCode()
        {
            // Only the array lengths go into the hash, so setups with equal elements hash alike;
            // TriggerSlope and TriggerOutPolarity are checked by Equals but left out of the hash,
            // which unequal objects sharing a hash allows.
            return HashCode.Combine(Frequency == null ? 0 : Frequency.Length, Amplitude == null ? 0 : Amplitude.Length, Preset, TriggerSource, RfOutputOn);
        }

        public static bool operator ==(SetupListSweepData left, SetupListSweepData right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(SetupListSweepData left, SetupListSweepData right)
        {
            return !Equals(left, right);
        }
        #endregion // Public methods

        #region Private methods
        private static bool ListEquals(double[] left, double[] right)
        {
            // Reference equality covers both null and the same array; null against any array, even
            // an empty one, is unequal.
            return left == right || (left != null && right != null && left.SequenceEqual(right));
        }
        #endregion // Private methods
    }
}
