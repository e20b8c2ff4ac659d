namespace Agilent.SAPhysics.ExternalSourceDriver
{
    using System.Collections.Generic;
    using Agilent.SAPhysics.SourceControl;
    using Ivi.Visa.Interop;
    using Agilent.Physics;

    /// <summary>
    /// Dummy driver for calibration
    /// </summary>
    public class CalSourceDriver : BaseSourceDriver
    {
        #region Constructors and destructor
        /// <summary>
        /// Calibration source driver
        /// </summary>
        public CalSourceDriver()
		{
		}

        /// <summary>
        /// Calibration source driver
        /// </summary>
        /// <param name="sourceInfo">source information</param>
        public CalSourceDriver(CompatibleSource sourceInfo) : base()
		{
			m_SourceCapability = SourceInfoUtility.GetSourceCapability(sourceInfo);
			m_SourceInfo = sourceInfo;

			GetSourceInfoFromTable();
		}
        #endregion // Constructors and destructor

        #region Public methods
        /// <summary>
        /// preset the source
        /// </summary>
        public override void Preset()
        {
        }

        /// <summary>
        /// Go to local source mode
        /// </summary>
        /// <param name="address">source address</param>
        public override void GoToLocal(string address)
        {
        }

        /// <summary>
        /// Setup CW
        /// </summary>
        /// <param name="setupCwData">setup CW data</param>
        /// <param name="forceSetup">force setup</param>
        /// <param name="checkSetup">check setup</param>
        /// <returns>copy of the stored CW setup</returns>
        public override SetupCwData SetupCw(SetupCwData setupCwData, bool forceSetup, bool checkSetup)
        {
            m_SetupCwData = setupCwData;
            return m_SetupCwData.Clone() as SetupCwData;
        }

        /// <summary>
        /// Setup Step Sweep
        /// </summary>
        /// <param name="setupStepSweepData">setup step sweep data</param>
        /// <param name="forceSetup">force setup</param>
        /// <param name="checkSetup">check setup</param>
        /// <returns>copy of the stored step sweep setup</returns>
        public override SetupStepSweepData SetupStepSweep(SetupStepSweepData setupStepSweepData, bool forceSetup, bool checkSetup)
        {
            m_SetupStepSweepData = setupStepSweepData;
            return m_SetupStepSweepData.Clone() as SetupStepSweepData;
        }

        /// <summary>
        /// Setup List Sweep
        /// </summary>
        /// <param name="setupListSweepData">setup list sweep data</param>
        /// <param name="forceSetup">force setup</param>
        /// <param name="checkSetup">check setup</param>
        /// <returns>copy of the stored list sweep setup</returns>
        public override SetupListSweepData SetupListSweep(SetupListSweepData setupListSweepData, bool forceSetup, bool checkSetup)
        {
            m_SetupListSweepData = setupListSweepData;
            return m_SetupListSweepData.Clone() as SetupListSweepData;
        }

        /// <summary>
        /// Gets the current point
        /// </summary>
        public override int CurrentPoint
        {
            get { return -1; }
        }
        
        /// <summary>
        /// Setup triggering
        /// </summary>
        /// <param name="source">trigger source</param>
        /// <param name="slope">trigger slope</param>
        /// <param name="polarity">trigger polarity</param>
        public override void SetupTriggering(SourceTriggerSource source, TriggerSlope slope, TriggerOutPolarity polarity)
        {
        }

        /// <summary>
        /// Perform a point trigger event
        /// </summary>
        public override void PointTriggerSource()
        {
        }

        /// <summary>
        /// Retrace
        /// </summary>
        public override void Retrace()
        {
        }
        #endregion // Public methods

        #region Protected methods
        /// <summary>
        /// checks the source for any error
        /// </summary>
        /// <param name="triedModulationOff">used to permit command setup when modulation has been disabled</param>
        /// <returns>errors string</returns>
        protected override string CheckSourceErrors(bool triedModulationOff)
        {
            // dummy implementation as there is no source to talk to
            return string.Empty;
        }
        #endregion // Protected methods
    }
}
