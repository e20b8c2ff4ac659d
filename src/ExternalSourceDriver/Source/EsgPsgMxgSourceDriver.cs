using Agilent.SAPhysics;
using Agilent.SAPhysics.SourceControl;
using Ivi.Visa.Interop;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Agilent.Physics;
using Agilent.Physics.Timing;

namespace Agilent.SAPhysics.ExternalSourceDriver
{
    /// <summary>
    /// Implementation of IExternSource for Agilent E4438C. The methods do not implement events.
    /// </summary>
    public class EsgPsgMxgSourceDriver : BaseSourceDriver
    {
        /// <summary>
        /// Register polls give up after this many seconds, while m_defaultSWWaitTime below is in
        /// milliseconds because it goes straight to Thread.Sleep (40 ms).
        /// </summary>
        private double m_defaultRegisterWaitTime = 0.6;
        private int m_defaultSWWaitTime = 40;

        #region Constructors
        public EsgPsgMxgSourceDriver()
        {
        }
        public EsgPsgMxgSourceDriver(CompatibleSource sourceInfo)
            : base(sourceInfo)
        {
        }
        #endregion
        #region Interface Methods
        /// <summary>
        /// Gets the capability of the source. Source costruction has happened by the time this method is called.
        /// </summary>
        /// <returns>CompatibleSource instance with source capability field filled</returns>
        public override SourceCapability GetSourceCapability()
        {
            // Starts from the base capability and overwrites only the frequency and amplitude
            // limits and the option string.
            m_SourceCapability = base.GetSourceCapability();
            try
            {
                // Each query is read back before the next is written, so replies arrive in order;
                // errors are checked once after each group.
                m_SourceDIO.WriteString("freq? min");
                m_SourceCapability.FrequencyMinimum = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                m_SourceDIO.WriteString("freq? max");
                m_SourceCapability.FrequencyMaximum = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                CheckSourceErrorsThrowException("SourceCapability reading source max frequency");

                m_SourceDIO.WriteString("pow? min");
                m_SourceCapability.AmplitudeMinimum = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                m_SourceDIO.WriteString("pow? max");
                m_SourceCapability.AmplitudeMaximum = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                m_SourceDIO.WriteString("*opt?");
                m_SourceCapability.SourceOptions = m_SourceDIO.ReadString();
                CheckSourceErrorsThrowException("SourceCapability reading source max amplitude");
            }
            catch (Exception exception)
            {
                // Any failing query ends up here, so if HandleSourceError returns,
                // m_SourceCapability holds only the values read before the failure.
                HandleSourceError(@"query source capablity failed - " + exception.Message);
            }
            return m_SourceCapability;
        }
        /// <summary>
        /// Presets the source.
        /// </summary>
        public override void Preset()
        {
            try
            {
                SourceInit(true, false);
            }
            catch (Exception exception)
            {
                HandleSourceError(@"Preset the source failed - " + exception.Message);
            }
        }
        /// <summary>
        /// Sets the setup to local
        /// </summary>
        /// <param name="address">The address of the source to be set
        /// </param>
        public override void GoToLocal(string address)
        {
            try
            {
                // Opens its own resource manager and session on the given address instead of using
                // m_SourceDIO; both are closed in the finally even if the GTL call fails.
                int defaultResourceManager = 0; int session = 0;
                visa32.viOpenDefaultRM(out defaultResourceManager);
                visa32.viOpen(defaultResourceManager, address, 0, 0, out session);
                try
                {
                    // Sends Go To Local to the addressed device.
                    visa32.viGpibControlREN(session, visa32.VI_GPIB_REN_ADDRESS_GTL);
                }
                finally
                {
                    visa32.viClose(session);
                    visa32.viClose(defaultResourceManager);
                }
            }
            catch (System.Exception e)
            {
                HandleSourceError("Set the source to be local failed - " + e.Message);
            }
        }
        /// <summary>
        /// Setup a cw source
        /// </summary>
        /// <param name="setupCwData">Setup data for the CW source
        /// </param>
        /// <param name="forceSetup">true if we have to do the setup even if it matches the parameters of the preceding setup
        /// </param>
        /// <param name="checkSetup">true if we need to read back the source setup after we setup the signal source
        /// </param>
        /// <returns>the actual setup data of the source upon returning from setup. Null if there is problem
        /// returned setup data may not be exactly the same as the request setup data if the source can not support them
        /// exactly
        /// </returns>
        public override SetupCwData SetupCw(SetupCwData setupCwData, bool forceSetup, bool checkSetup)
        {
            // The shortcut is skipped whenever Preset is requested, so a preset always reaches the
            // instrument.
            if ((m_SourceSetupType == SourceSetupType.Cw) && (!forceSetup) &&
                (m_SetupCwData == setupCwData) && (!setupCwData.Preset))
            {
                return (SetupCwData)m_SetupCwData.Clone();
            }
            // Recorded before SourceInit, whose non-preset branch chooses its commands from
            // m_SourceSetupType.
            m_SourceSetupType = SourceSetupType.Cw;
            m_SetupCwData = (SetupCwData)setupCwData.Clone();

            try
            {
                SourceInit(m_SetupCwData.Preset, m_SetupCwData.RfOutputOn);

                // InvariantCulture keeps '.' as the decimal separator whatever the machine's
                // locale, so 1.5 is sent as 1.5, never 1,5.
                m_SourceDIO.WriteString(@"FREQ  " + m_SetupCwData.Frequency.ToString(CultureInfo.InvariantCulture));
                CheckSourceErrorsThrowException("CW Setup setting frequency");

                m_SourceDIO.WriteString(@"POW  " + m_SetupCwData.Amplitude.ToString(CultureInfo.InvariantCulture));
                CheckSourceErrorsThrowException("CW Setup setting amplitude");

                RFOutputOn(m_SetupCwData.RfOutputOn);

                WaitForSettled(true);

                // Actual data starts as a clone of the request, so fields not read back keep the
                // requested values.
                m_ActualCwData = (SetupCwData)m_SetupCwData.Clone();

                if (checkSetup)
                {
                    m_SourceDIO.WriteString("FREQ?");
                    m_ActualCwData.Frequency = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                    m_SourceDIO.WriteString("POW?");
                    m_ActualCwData.Amplitude = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                }
            }
            catch (Exception exception)
            {
                HandleSourceError(@"CW Setup failed - " + exception.Message);
            }
            return (SetupCwData)m_ActualCwData.Clone();
        }
        /// <summary>
        /// Setup a step sweep.
        /// </summary>
        /// <param name="setupStepSweepData">The step sweep setup data
        /// </param>
        /// <param name="forceSetup">true if we have to do the setup even if it matches the parameters of the preceding setup
        /// </param>
        /// <param name="checkSetup">true if we need to read back the source setup after we setup the signal source
        /// </param>
        /// <returns>the actual setup data of the source upon returning from setup. Null if there is problem
        /// returned setup data may not be exactly the same as the request setup data if the source can not support them
        /// exactly
        /// </returns>
        public override SetupStepSweepData SetupStepSweep(SetupStepSweepData setupStepSweepData, bool forceSetup, bool checkSetup)
        {
            try
            {
                // Unlike the CW and list setups, Preset is not tested here; a matching setup still
                // retraces so the sweep restarts from its start.
                if ((m_SourceSetupType == SourceSetupType.StepSweep) && (!forceSetup) &&
                    (m_SetupStepSweepData == setupStepSweepData))
                {
                        Retrace();
                        return (SetupStepSweepData)m_SetupStepSweepData.Clone();
                }
                // Must come before SourceInit, whose non-preset branch sends this new request's
                // start frequency and amplitude only when the type is already StepSweep.
                m_SourceSetupType = SourceSetupType.StepSweep;
                m_SetupStepSweepData = (SetupStepSweepData)setupStepSweepData.Clone();

                // Whether to preset is decided by m_SupportsNoPreset alone here.
                SourceInit(!m_SupportsNoPreset, m_SetupStepSweepData.RfOutputOn);

                // Set retrace state
                if (m_SetupRetraceOff)
                {
                    // Only turns retrace off; when m_SetupRetraceOff is false the instrument's
                    // retrace state is left as found.
                    m_SourceDIO.WriteString("LIST:RETR OFF");
                    CheckSourceErrorsThrowException("Step Sweep Setup turning sweep retrace off");

                }
                if (m_SupportsSuppressStatus)
                {
                    m_SourceDIO.WriteString("STAT:OPER:SUPP 0");
                    CheckSourceErrorsThrowException("Step Sweep Setup suppressing status reporting");

                }

                // Set list type
                m_SourceDIO.WriteString("LIST:TYPE STEP");
                CheckSourceErrorsThrowException("Step Sweep Setup setting list type step");



                // Set frequency for frequency sweep
                m_SourceDIO.WriteString("FREQ:MODE LIST");
                m_SourceDIO.WriteString("FREQ:START " + m_SetupStepSweepData.FrequencyStart.ToString(CultureInfo.InvariantCulture));
                m_SourceDIO.WriteString("FREQ:STOP " + m_SetupStepSweepData.FrequencyStop.ToString(CultureInfo.InvariantCulture));
                CheckSourceErrorsThrowException("Step Sweep Setup setting start and stop frequencies");

                // Set amplitude for amplitude sweeps
                m_SourceDIO.WriteString("POW:MODE LIST");
                m_SourceDIO.WriteString("POW:START " + m_SetupStepSweepData.AmplitudeStart.ToString(CultureInfo.InvariantCulture));
                m_SourceDIO.WriteString("POW:STOP " + m_SetupStepSweepData.AmplitudeStop.ToString(CultureInfo.InvariantCulture));
                CheckSourceErrorsThrowException("Step Sweep Setup setting start and stop amplitudes");

                // Set step points
                m_SourceDIO.WriteString("SWE:POIN " + m_SetupStepSweepData.NumberPoints);
                CheckSourceErrorsThrowException("Step Sweep Setup setting number of points");

                // Setup for mechanical att hold
                MechAttenSetup();

                // Setup lin and log mode for the source if it supports log
                if (SourceCapability.StepSweepLogCapable)
                {
                    if (m_SetupStepSweepData.FrequencySweepType == SourceFrequencySweepType.Linear)
                    {
                        m_SourceDIO.WriteString("SWE:SPAC LIN");
                    }
                    else if (m_SetupStepSweepData.FrequencySweepType == SourceFrequencySweepType.Logrithmic)
                    {
                        m_SourceDIO.WriteString("SWE:SPAC LOG");
                    }
                    CheckSourceErrorsThrowException("Step Sweep Setup setting lin/log mode");
                }

                // Setup trigger
                SetupTriggering(m_SetupStepSweepData.TriggerSource, m_SetupStepSweepData.TriggerSlope,
                    m_SetupStepSweepData.TriggerOutPolarity);

                RFOutputOn(m_SetupStepSweepData.RfOutputOn);
                CheckSourceErrorsThrowException("Step Sweep Setup initializing RF output state");

                // Single rather than continuous sweep; Retrace at the end of setup arms it.
                m_SourceDIO.WriteString("INIT:CONT OFF");
                CheckSourceErrorsThrowException("Step Sweep Setup initializing sweep and arming trigger");

                m_ActualStepSweepData = (SetupStepSweepData)m_SetupStepSweepData.Clone();

                if (checkSetup)
                {
                    // Setup frequency sweeps
                    if (m_SetupStepSweepData.FrequencyStart == m_SetupStepSweepData.FrequencyStop)
                    {
                        m_SourceDIO.WriteString("FREQ?");
                        m_ActualStepSweepData.FrequencyStart = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                        m_ActualStepSweepData.FrequencyStop = m_ActualStepSweepData.FrequencyStart;
                    }
                    else
                    {
                        m_SourceDIO.WriteString("FREQ:START?");
                        m_ActualStepSweepData.FrequencyStart = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                        m_SourceDIO.WriteString("FREQ:STOP?");
                        m_ActualStepSweepData.FrequencyStop = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                    }

                    // Setup amplitude sweeps
                    if (m_SetupStepSweepData.AmplitudeStart == m_SetupStepSweepData.AmplitudeStop)
                    {
                        m_SourceDIO.WriteString("POW?");
                        m_ActualStepSweepData.AmplitudeStart = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                        m_ActualStepSweepData.AmplitudeStop = m_ActualStepSweepData.AmplitudeStart;
                    }
                    else
                    {
                        m_SourceDIO.WriteString("POW:START?");
                        m_ActualStepSweepData.AmplitudeStart = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                        m_SourceDIO.WriteString("POW:STOP?");
                        m_ActualStepSweepData.AmplitudeStop = (double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                    }
                }
                //Make sure start conditions are set
                Retrace();
            }
            catch (Exception exception)
            {
                HandleSourceError(@"Step Sweep Step failed - " + exception.Message);
            }
            return (SetupStepSweepData)m_ActualStepSweepData.Clone();
        }
        /// <summary>
        /// Setup a list sweep
        /// </summary>
        /// <param name="setupListSweepData">The list sweep setup data
        /// </param>
        /// <param name="forceSetup">true if we have to do the setup even if it matches the parameters of the preceding setup
        /// </param>
        /// <param name="checkSetup">true if we need to read back the source setup after we setup the signal source
        /// </param>
        /// <returns>the actual setup data of the source upon returning from setup. Null if there is problem
        /// returned setup data may not be exactly the same as the request setup data if the source can not support them exactly
        /// </returns>
        public override SetupListSweepData SetupListSweep(SetupListSweepData setupListSweepData, bool forceSetup, bool checkSetup)
        {
            try
            {
                if ((m_SourceSetupType == SourceSetupType.ListSweep) && (!forceSetup) &&
                    (m_SetupListSweepData == setupListSweepData) && (!setupListSweepData.Preset))
                {
                    Retrace();
                    return (SetupListSweepData)m_SetupListSweepData.Clone();
                }
                m_SourceSetupType = SourceSetupType.ListSweep;
                m_SetupListSweepData = (SetupListSweepData)setupListSweepData.Clone();

                SourceInit(m_SetupListSweepData.Preset, m_SetupListSweepData.RfOutputOn);

                // Set retrace state
                if (m_SetupRetraceOff)
                {
                    // Both states are written, so a list sweep never inherits the retrace state of
                    // an earlier setup.
                    m_SourceDIO.WriteString("LIST:RETR OFF");
                }
                else
                {
                    m_SourceDIO.WriteString("LIST:RETR ON");
                }
                CheckSourceErrorsThrowException("List Sweep Setup weep retrace state");

                // Set list type
                m_SourceDIO.WriteString("LIST:TYPE:LIST:INIT:PRES");
                m_SourceDIO.WriteString("LIST:TYPE LIST");
                CheckSourceErrorsThrowException("List Sweep Setup setting list type list");

                // Setup frequency list
                m_SourceDIO.WriteString("FREQ:MODE LIST");
                string freqString = string.Empty;
                // Joins the values with commas, e.g. {1e9, 2.5e9} gives "1000000000,2500000000";
                // an empty array sends LIST:FREQ with no values.
                for (int i = 0; i < m_SetupListSweepData.Frequency.Length; i++)
                {
                    freqString += m_SetupListSweepData.Frequency[i].ToString(CultureInfo.InvariantCulture);
                    if (i < m_SetupListSweepData.Frequency.Length - 1)
                    {
                        freqString += @",";
                    }
                }
                m_SourceDIO.WriteString(@"LIST:FREQ " + freqString);
                CheckSourceErrorsThrowException("List Sweep Setup setting frequency list");

                // Setup amplitude list
                m_SourceDIO.WriteString("POW:MODE LIST");
                string powerString = string.Empty;
                for (int j = 0; j < m_SetupListSweepData.Amplitude.Length; j++)
                {
                    powerString += m_SetupListSweepData.Amplitude[j].ToString(CultureInfo.InvariantCulture);
                    if (j < m_SetupListSweepData.Amplitude.Length - 1)
                    {
                        powerString += @",";
                    }
                }
                m_SourceDIO.WriteString(@"LIST:POW " + powerString);
                CheckSourceErrorsThrowException("List Sweep Setup setting amplitude list");

                // set up for mechanical att hold
                MechAttenSetup();

                SetupTriggering(m_SetupListSweepData.TriggerSource, m_SetupListSweepData.TriggerSlope, m_SetupListSweepData.TriggerOutPolarity);

                RFOutputOn(m_SetupListSweepData.RfOutputOn);
                CheckSourceErrorsThrowException("List Sweep Setup initializing RF output state");

                m_SourceDIO.WriteString("INIT:CONT OFF");
                CheckSourceErrorsThrowException("List Sweep Setup initializing sweep and arming trigger");

                m_ActualListSweepData = (SetupListSweepData)m_SetupListSweepData.Clone();


                if (checkSetup)
                {
                    //Setup Frequency Lists
                    m_SourceDIO.WriteString("LIST:FREQ?");
                    // 'as' yields null rather than throwing if ReadList returns anything other
                    // than a double array.
                    m_ActualListSweepData.Frequency = m_SourceDIO.ReadList(IEEEASCIIType.ASCIIType_R8, ",") as double[];

                    //Setup Amplitude Lists
                    m_SourceDIO.WriteString("LIST:POW?");
                    m_ActualListSweepData.Amplitude = m_SourceDIO.ReadList(IEEEASCIIType.ASCIIType_R8, ",") as double[];
                }
                Retrace();
            }
            catch (Exception exception)
            {
                HandleSourceError(@"setup list sweep failed - " + exception.Message);
            }
            return (SetupListSweepData)m_ActualListSweepData.Clone();
        }
        /// <summary>
        /// Enables auto attenuation, then, when a hold applies, parks the source at the first
        /// frequency and the midpoint amplitude and turns auto off so the attenuator stays where it
        /// settled for that point. Example: a span of -30 to -10 parks at -20.
        /// </summary>
        public void MechAttenSetup()
        {
            m_SourceDIO.WriteString("POW:ATT:AUTO 1");

            // a list sweep holds for the range of its amplitudes at its first frequency
            bool listSweep = m_SourceSetupType == SourceSetupType.ListSweep;
            // Null step data gives 0 for both ends, hence a zero span and no hold; Min and Max
            // throw on an empty amplitude list.
            double ampStart = listSweep ? m_SetupListSweepData.Amplitude.Min() : m_SetupStepSweepData?.AmplitudeStart ?? 0;
            double ampStop = listSweep ? m_SetupListSweepData.Amplitude.Max() : m_SetupStepSweepData?.AmplitudeStop ?? 0;
            double ampDiff = ampStop - ampStart;
            double absAmpDiff = Math.Abs(ampDiff);

            // Holds only when a threshold is set, the span is non-zero and NeedMechAttenWarning
            // reports no warning for these amplitudes.
            if ((m_MechAttenHoldThreshold > 0)
                && (absAmpDiff != 0) && (!BaseSourceDriver.NeedMechAttenWarning(m_MechAttenHoldThreshold,
                    ampStart, ampStop)))
            {
                double amp = ampDiff / 2 + ampStart;

                m_SourceDIO.WriteString(@"FREQ " + (listSweep ? m_SetupListSweepData.Frequency[0] : m_SetupStepSweepData.FrequencyStart).ToString(CultureInfo.InvariantCulture));
                m_SourceDIO.WriteString(@"POW " + amp.ToString(CultureInfo.InvariantCulture));

                m_SourceDIO.WriteString("FREQ:MODE LIST");
                m_SourceDIO.WriteString("POW:MODE LIST");

                m_SourceDIO.WriteString("POW:ATT:AUTO 0");

                CheckSourceErrorsThrowException("Mech Atten Setup locking attenuation");
            }
        }
        /// <summary>
        /// gets the current sweep point 
        /// </summary>
        public override int CurrentPoint
        {
            get
            {
                // Only N518x and N517x models are queried, all other sources return invalid
                string model = m_SourceInfo.Model.Trim().Substring(0, 4).ToUpper();
                if ((string.Equals(model, @"N518")) || (string.Equals(model, @"N517")))
                {
                    m_SourceDIO.WriteString("LIST:CPOINT?");
                    return (int)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_I4);
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Setup trigger input. The trigger of the source can be via bus, internal, external, free run. Note this is the external trigger
        /// to the source.
        /// </summary>
        /// <param name="source">Trigger source
        /// </param>
        /// <param name="slope">Trigger slope
        /// </param>
        /// <param name="polarity">Trigger output polarity, this sets the trig output as specified by the .config parameter
        /// </param>
        public override void SetupTriggering(SourceTriggerSource source, TriggerSlope slope, TriggerOutPolarity polarity)
        {
            // Then setup the trigger mode
            if (source == SourceTriggerSource.Bus)
            {
                // SetupTriggering has no try/catch; a failed check propagates to the setup method
                // that called it.
                if (m_SupportsSuppressStatus)
                {
                    m_SourceDIO.WriteString("STAT:OPER:SUPP 0");
                }

                // Only a falling edge of bit 5 (value 32) of the operation condition register
                // latches into the event register, which PointTriggerSource then waits on.
                m_SourceDIO.WriteString("STAT:OPER:PTR 0");
                m_SourceDIO.WriteString("STAT:OPER:NTR 32");

                m_SourceDIO.WriteString("LIST:TRIG:SOUR BUS");
                CheckSourceErrorsThrowException("Trigger Setup bus trigger type");
            }
            else
            {
                // Every non-bus source, None and Single included, selects EXT here.
                m_SourceDIO.WriteString("LIST:TRIG:SOUR EXT");

                if (m_SupportsSuppressStatus)
                {
                    m_SourceDIO.WriteString("STAT:OPER:SUPP 1");
                    CheckSourceErrorsThrowException("Trigger Setup suppressing status reporting");
                }
                CheckSourceErrorsThrowException("Trigger Setup external trigger type");
            }

            // Then has to specify the slope of the trigger, need to check whether the trigger type is set to others first
            // because some sources have separate control of trigger out slope except PXA
            if (m_AltenateTriggerSetupRequired)
            {
                if (slope == TriggerSlope.Positive)
                {
                    m_SourceDIO.WriteString("LIST:TRIG:SLOP POS");
                }
                else
                {
                    m_SourceDIO.WriteString("LIST:TRIG:SLOP NEG");
                }

                if (polarity == TriggerOutPolarity.Positive)
                {
                    m_SourceDIO.WriteString("TRIG:OUTP2:POL POS");
                }
                else
                {
                    m_SourceDIO.WriteString("TRIG:OUTP2:POL NEG");
                }
            }
            else
            {
                if (slope == TriggerSlope.Positive)
                {
                    m_SourceDIO.WriteString("TRIG:SLOP POS");
                }
                else
                {
                    m_SourceDIO.WriteString("TRIG:SLOP NEG");
                }

                if (polarity == TriggerOutPolarity.Positive)
                {
                    m_SourceDIO.WriteString("TRIG:OUTP:POL POS");
                }
                else
                {
                    m_SourceDIO.WriteString("TRIG:OUTP:POL NEG");
                }
            }

            // One error check covers both the slope and the polarity command.
            CheckSourceErrorsThrowException("Trigger Setup slope and polarity");

        }
        /// <summary>
        /// Triggers the source to step a step sweep.
        /// </summary>
        public override void PointTriggerSource()
        {
            try
            {
                m_SourceDIO.WriteString("*TRG");

                // Per-point wait in milliseconds, rounded up: 0.0025 s sleeps 3 ms.
                // WaitForSettled(false) then skips the fixed 40 ms pause.
                Thread.Sleep((int)Math.Ceiling(m_SWSettleTimePerPointSecs * 1000));
                WaitForSettled(false);

                if (m_UseStatusReg)
                {
                    // Event first, then condition: the latched falling edge of bit 5 must have
                    // occurred and bit 5 must read 1 again.
                    if (!CheckStandOperEvent(32, 32, m_defaultRegisterWaitTime))
                    {
                        throw (new System.Exception(m_SourceError + @"Wait For Settled"));
                    }
                    if (!CheckStandOperReg(32, 32, m_defaultRegisterWaitTime))
                    {
                        throw (new System.Exception(m_SourceError + @"Wait For Settled"));
                    }
                }
            }
            catch (Exception exception)
            {
                HandleSourceError("Point Bus Trigger failed - " + exception.Message);
            }
        }
        /// <summary>
        /// Retrace the sweep if it is a stepped sweep. Note sweep has to use bus trigger if this is called
        /// </summary>
        public override void Retrace()
        {
            try
            {
                // Status reporting is unsuppressed for the retrace and suppressed again afterwards
                // only for non-bus triggers.
                if (m_SupportsSuppressStatus)
                {
                    m_SourceDIO.WriteString("STAT:OPER:SUPP 0");
                }

                if (m_RetraceAbort)
                {
                    m_SourceDIO.WriteString("ABOR");
                    m_SourceDIO.WriteString("INIT:IMM");
                }
                else if (m_RetraceTSW)
                {
                    m_SourceDIO.WriteString("TSW");
                }
                else
                {
                    // One of m_RetraceAbort or m_RetraceTSW must be set; otherwise this throws
                    // into the handler below without touching the sweep.
                    throw new System.Exception("Setup Error in Retrace");
                }
                CheckSourceErrorsThrowException("Errors after retrace");
                WaitForSettled(true);

                // Any type other than ListSweep reads the step sweep data here, so
                // m_SetupStepSweepData must be set.
                if ((m_SourceSetupType == SourceSetupType.ListSweep ? m_SetupListSweepData.TriggerSource : m_SetupStepSweepData.TriggerSource) != SourceTriggerSource.Bus)
                {
                    if (m_SupportsSuppressStatus)
                    {
                        m_SourceDIO.WriteString("STAT:OPER:SUPP 1");
                    }

                }
                else if (m_SupportsSuppressStatus)
                {
                    m_SourceDIO.WriteString("STAT:OPER:SUPP 0");
                }
                CheckSourceErrorsThrowException("Retrace suppressing status reporting");
            }
            catch (Exception exception)
            {
                HandleSourceError(@"Retrace the source failed - " + exception.Message);
            }
        }
        #endregion
        #region Private Helpers
        private void SourceInit(bool presetSource, bool turnRfOn)
        {
            // *CLS clears the status registers and error queue first, so later checks see only
            // errors raised by this init.
            m_SourceDIO.WriteString(@"*CLS");
            
            if (presetSource)
            {
                 ClearErrors();

                m_SourceDIO.WriteString(@"OUTP:MOD OFF");
                m_SourceDIO.WriteString(@"OUTP OFF");
                m_SourceDIO.WriteString(@"DISP:REM 0");
                m_SourceDIO.WriteString(@"FREQ:MODE CW");
                m_SourceDIO.WriteString(@"POW:MODE FIX");

                CheckSourceErrorsThrowException("Source Init", true);
            }
            else
            {
                // Relies on the caller having already set m_SourceSetupType and stored its setup
                // data.
                if (m_SourceSetupType == SourceSetupType.StepSweep)
                {
                    m_SourceDIO.WriteString(@"FREQ " + m_SetupStepSweepData.FrequencyStart.ToString(CultureInfo.InvariantCulture));
                    m_SourceDIO.WriteString(@"POW " + m_SetupStepSweepData.AmplitudeStart.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    m_SourceDIO.WriteString(@"FREQ:MODE CW");
                    m_SourceDIO.WriteString(@"POW:MODE FIX");
                }
                
                m_SourceDIO.WriteString(@"INIT:CONT OFF");

                m_SourceDIO.WriteString("*OPC");
                m_SourceDIO.WriteString("DISP:REM 0");
                CheckSourceErrorsThrowException("Source Init");
            }

            // Tests the stored step sweep data whatever the current type, so it also runs during
            // CW and list setups once a non-bus step sweep has been stored; null data skips it.
            if ((m_SetupStepSweepData != null && m_SetupStepSweepData.TriggerSource != SourceTriggerSource.Bus))
            {
                m_SourceDIO.WriteString("STAT:OPER:PTR 0");
                m_SourceDIO.WriteString("STAT:OPER:NTR 32");
                CheckSourceErrorsThrowException("Source Init setup for trigger transition bit");

            }
            RFOutputOn(turnRfOn);
            // *OPC? blocks until pending operations finish; the reply is read only to consume it.
            m_SourceDIO.WriteString("*OPC?");
            m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
            CheckSourceErrorsThrowException("Source Init exit");
        }


        /// <summary>
        /// Checks whether the source has errors in the source error queue
        /// </summary>
        /// <param name="triedModulationOff">true if the program has turned off modulation already
        /// </param>
        /// <returns>source error string
        /// </returns>
        protected override string CheckSourceErrors(bool triedModulationOff)
        {
            string error = string.Empty;
            m_SourceDIO.WriteString(@"*ESR?");
            // Bits 4 and 5 of the event status register (16 + 32 = 48) are the execution and
            // command error flags; e.g. 36 & 48 = 32, so the queue is read. uint.Parse throws on a
            // non-numeric reply.
            if ((uint.Parse(m_SourceDIO.ReadString()) & 48) != 0)
            {
                bool querryIsDone = false;

                while (!querryIsDone)
                {
                    m_SourceDIO.WriteString(@"SYST:ERR?");
                    string errMess = m_SourceDIO.ReadString();
                    string[] substrings = errMess.Split(',');
                    // When modulation-off was already tried, Undefined header entries are dropped
                    // and reading goes on; the loop ends only on a reply whose leading code is 0.
                    if (!(errMess.Contains("Undefined header") && triedModulationOff))
                    {
                        if (int.Parse(substrings[0]) != 0)
                        {
                            // Messages are appended with no separator between them.
                            error += errMess;
                        }
                        else
                        {
                            querryIsDone = true;
                        }
                    }
                }
            }
            return error;
        }

        private void WaitForSettled(bool useSWSettle)
        {
            if (useSWSettle)
            {
                Thread.Sleep(m_defaultSWWaitTime);
            }

            // Waits up to 0.6 s for bit 1 (value 2) of the operation condition register to read 0,
            // and only when m_UseStatusReg is set.
            if ((m_UseStatusReg) && (!CheckStandOperReg(2, 0, m_defaultRegisterWaitTime)))
            {
                throw (new System.Exception(m_SourceError + @"Wait For Settled"));
            }
        }

        /// <summary>
        /// Private method to check whether the standard operation register has the specified bits set otherwise
        /// wait for max of waittime amount of time
        /// </summary>
        /// <param name="bits">The bits to be checked
        /// </param>
        /// <param name="bitsState">The value of the bits need to be
        /// </param>
        /// <param name="waittime">max amount of time to wait in seconds
        /// </param>
        /// <returns>true if the specified bits have the specified value otherwise all other cases
        /// </returns>
        private bool CheckStandOperReg(UInt32 bits, UInt32 bitsState, double waittime)
        {
            UInt32 actualRegisterValue = 0;
            int loopCount = 0;
            int sleepTime = 1;
            CodeTimer timer = new CodeTimer();
            timer.Start();

            while (true)
            {
                m_SourceDIO.WriteString(@"STAT:OPER:COND?");
                // The reply is parsed as a double, cast and masked: a reply of 34 with bits 2
                // gives 2.
                actualRegisterValue = (UInt32)(double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                actualRegisterValue &= bits;
                // loopCount > 0 forces at least two reads before a timeout can end the loop;
                // elapsed time from timer.Stop() is compared with waittime.
                if ((actualRegisterValue == bitsState) || ((timer.Stop() > waittime) && (loopCount > 0)))
                {
                    break;
                }
                loopCount++;
                Thread.Sleep(sleepTime);
            }

            // The result reflects only the last value read.
            if (actualRegisterValue != bitsState)
            {
                return false;
            }
            return true;
        }

        private bool CheckStandOperEvent(UInt32 bits, UInt32 bitsState, double waittime)
        {
            UInt32 actualRegisterValue = 0;
            int loopCount = 0;
            int sleepTime = 1;
            CodeTimer timer = new CodeTimer();
            timer.Start();

            while (true)
            {
                // Reads the event register rather than the condition register; in SCPI, reading it
                // also clears it.
                m_SourceDIO.WriteString(@"STAT:OPER?");
                actualRegisterValue = (UInt32)(double)m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                actualRegisterValue &= bits;
                if (actualRegisterValue == bitsState)
                {
                    // After a match, two more reads discard whatever latched meanwhile; their
                    // values are not checked.
                    m_SourceDIO.WriteString(@"STAT:OPER?");
                    m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                    m_SourceDIO.WriteString(@"STAT:OPER?");
                    m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8);
                    break;
                }
                // The match is tested before the timeout, so a match on the read after the limit
                // still counts.
                if ((timer.Stop() > waittime) && (loopCount > 0))
                {
                    break;
                }
                loopCount++;
                Thread.Sleep(sleepTime);
            }

            if (actualRegisterValue != bitsState)
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
