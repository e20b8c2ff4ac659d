/*
 * Holds the four values of a CW setup and gives it value semantics: Clone copies it, and Equals,
 * GetHashCode and the == and != operators all work on the same four properties, so two separately
 * built setups with equal values compare equal.
 */
using System;

namespace Agilent.SAPhysics.SourceControl
{
    /// <summary>
    /// Setup of a CW signal
    /// </summary>
    public class SetupCwData : ICloneable
    {
        #region Public properties
        public double Frequency { get; set; }
        public double Amplitude { get; set; }
        public bool Preset { get; set; }
        public bool RfOutputOn { get; set; }
        #endregion // Public properties

        #region Public methods
        /// <summary>
        /// Copies the setup
        /// </summary>
        /// <returns>an independent copy</returns>
        public object Clone()
        {
            // A shallow copy is enough because every property is a double or bool, so the copy
            // shares nothing with the original.
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            SetupCwData other = obj as SetupCwData;
            // Doubles compare exactly, so a setup whose Frequency is NaN is not equal even to
            // itself.
            return other != null && Frequency == other.Frequency && Amplitude == other.Amplitude
                && Preset == other.Preset && RfOutputOn == other.RfOutputOn;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Frequency, Amplitude, Preset, RfOutputOn);
        }

        public static bool operator ==(SetupCwData left, SetupCwData right)
        {
            // The static object.Equals handles nulls first: two nulls are equal, one null is not,
            // otherwise it calls the override.
            return Equals(left, right);
        }

        public static bool operator !=(SetupCwData left, SetupCwData right)
        {
            return !Equals(left, right);
        }
        #endregion // Public methods
    }
}
