/*
 * Programs an external signal source through the base class's message session (m_SourceDIO) using
 * SCPI commands, for CW output, step sweeps, list sweeps and point-by-point triggering. Each Setup
 * method first compares the request with the stored setup of the same kind; on a match it skips
 * reprogramming, and the sweep variants re-arm through Retrace. Otherwise it stores a clone, runs
 * SourceInit, sends the settings with error checks after groups of commands, and may read values
 * back into the "actual" data it returns. Retrace and MechAttenSetup read m_SourceSetupType and
 * the stored sweep data, so a sweep must be set up before they run. Settling and trigger
 * completion are detected by polling the operation status registers when m_UseStatusReg is set,
 * with each poll bounded by m_defaultRegisterWaitTime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Agilent.Physics;
using Agilent.Physics.Timing;
using Agilent.SAPhysics.SourceControl;
using Ivi.Visa.Interop;

namespace Agilent.SAPhysics.ExternalSourceDriver
{
    public class RSSMRDriver : BaseSourceDriver
    {
        /// <summary>
        /// Time limit passed to CheckStandOperReg and CheckStandOperEvent, and compared there
        /// against the CodeTimer reading.
        /// </summary>
        private double m_defaultRegisterWaitTime = 0.6;

        public RSSMRDriver()
            : base()
        {
        }

        public RSSMRDriver(CompatibleSource sourceInfo)
            : base( sourceInfo )
        {
        }

        #region implementation of ISourceDriverInstance

        public override SourceCapability GetSourceCapability()
        {
            // Starts from the base capability and overwrites only the frequency and amplitude
            // limits with values queried from the instrument.
            m_SourceCapability = base.GetSourceCapability();
            try
            {
                m_SourceDIO.WriteString( "freq? min", true );
                m_SourceCapability.FrequencyMinimum = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );

                m_SourceDIO.WriteString( "freq? max", true );
                m_SourceCapability.FrequencyMaximum = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );
                // The error check comes only after each max query. It reads the event status
                // register and drains the error queue, so it also reports a failure from the min
                // query sent just before it.
                CheckSourceErrorsThrowException( "SourceCapability reading source max frequency" );

                m_SourceDIO.WriteString( "pow? min", true );
                m_SourceCapability.AmplitudeMinimum = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );

                m_SourceDIO.WriteString( "pow? max", true );
                m_SourceCapability.AmplitudeMaximum = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );
                CheckSourceErrorsThrowException( "SourceCapability reading source max amplitude" );
            }
            catch ( Exception e )
            {
                // If HandleSourceError returns, the partly filled capability object is returned as
                // it stands.
                HandleSourceError( "query source capablity failed - " + e.Message );
            }
            return m_SourceCapability;
        } // GetSourceCapability

        // On connect command the source
        public override void Preset()
        {
            try
            {
                // A full preset: clears status, resets the instrument and empties the error queue
                // (see SourceInit).
                SourceInit( true );
            }
            catch ( Exception e )
            {
                HandleSourceError( "Preset the source failed - " + e.Message );
            }
        } // Preset
        public override void GoToLocal( string address )
        {
            try
            {
                    //call VISA function
                int defaultResourceManager = 0;
                // Opens a separate VISA resource manager and session from the address string, so
                // this works without m_SourceDIO.
                int session = 0;
                visa32.viOpenDefaultRM( out defaultResourceManager );
                visa32.viOpen( defaultResourceManager, address, 0, 0, out session );
                //call VISA function
                try
                {
                    // Sends the GPIB go-to-local command to the addressed device, handing control
                    // back to its front panel.
                    visa32.viGpibControlREN( session, visa32.VI_GPIB_REN_ADDRESS_GTL );
                }
                finally
                {
                    // Runs even if the GTL call throws. The session is closed before the resource
                    // manager that owns it.
                    visa32.viClose( session );
                    visa32.viClose( defaultResourceManager );
                }
            }
            catch ( Exception e )
            {
                HandleSourceError( "Set the source to be local failed - " + e.Message );
            }
        } // GoToLocal

        public override SetupCwData SetupCw(
                SetupCwData setupCwData,
                bool forceSetup,
                bool checkSetup )
        {
            // Reuses the current setup only when the mode is already CW, the call is not forced,
            // the data compares equal with ==, and no preset is requested. The instrument is not
            // touched and a clone of the stored request is returned.
            if ( m_SourceSetupType == SourceSetupType.Cw
                    && !forceSetup
                    && m_SetupCwData == setupCwData
                    && !setupCwData.Preset )
            {
                return m_SetupCwData.Clone() as SetupCwData;
            } 
            // The mode and a private clone are recorded before any command is sent, so later calls
            // compare against this request even if programming fails.
            m_SourceSetupType = SourceSetupType.Cw;
            m_SetupCwData = setupCwData.Clone() as SetupCwData;
            try
            {
                SourceInit( m_SetupCwData.Preset );
                // Invariant culture keeps '.' as the decimal separator whatever the PC locale is,
                // so the instrument can parse the number.
                m_SourceDIO.WriteString( "FREQ  " + m_SetupCwData.Frequency.ToString( CultureInfo.InvariantCulture ), true );
                CheckSourceErrorsThrowException( "CW Setup setting frequency" );

                m_SourceDIO.WriteString( "POW  " + m_SetupCwData.Amplitude.ToString( CultureInfo.InvariantCulture ), true );
                CheckSourceErrorsThrowException( "CW Setup setting amplitude" );

                RFOutputOn( m_SetupCwData.RfOutputOn );
                // Waits for settling before any readback, so the queried frequency and power
                // reflect the finished state.
                WaitForSettled();
                // Without checkSetup the returned "actual" values are just the requested ones.
                // With it, frequency and power are replaced by what the instrument reports.
                m_ActualCwData = m_SetupCwData.Clone() as SetupCwData;
                if ( checkSetup )
                {
                    m_SourceDIO.WriteString( "FREQ?", true );
                    m_ActualCwData.Frequency = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );
                    m_SourceDIO.WriteString( "POW?", true );
                    m_ActualCwData.Amplitude = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );
                }
            }
            catch ( Exception e )
            {
                HandleSourceError( "setup CW signal failed - " + e.Message );
            }
            return m_ActualCwData.Clone() as SetupCwData;
        } // SetupCw

        public override SetupStepSweepData SetupStepSweep(
                SetupStepSweepData setupStepSweepData ,
                bool forceSetup,
                bool checkSetup )
        {
           try
            {
                // Unlike SetupCw, there is no Preset test here. A matching request re-arms the
                // existing sweep with Retrace and returns a clone of the stored request.
                if ( m_SourceSetupType == SourceSetupType.StepSweep
                        && !forceSetup
                        && m_SetupStepSweepData == setupStepSweepData )
                {
                    Retrace();
                    return m_SetupStepSweepData.Clone() as SetupStepSweepData;
                } 
                m_SourceSetupType = SourceSetupType.StepSweep;
                m_SetupStepSweepData = setupStepSweepData.Clone() as SetupStepSweepData;
                // The step sweep path always presets the instrument before programming.
                SourceInit( true );
                if ( m_SupportsSuppressStatus )
                {
                    m_SourceDIO.WriteString( "STAT:OPER:SUPP 0", true );
                    CheckSourceErrorsThrowException( "Step Sweep Setup suppressing status reporting" );
                }

                m_SourceDIO.WriteString( ":SOUR:FREQ:MODE SWEEP", true );
                m_SourceDIO.WriteString( ":SOURce:SWEep:MODE STEP", true );
                CheckSourceErrorsThrowException( "Step Sweep Setup setting list type step" );

                m_SourceDIO.WriteString( "FREQ:START " + m_SetupStepSweepData.FrequencyStart.ToString( CultureInfo.InvariantCulture ), true );
                m_SourceDIO.WriteString( "FREQ:STOP " + m_SetupStepSweepData.FrequencyStop.ToString( CultureInfo.InvariantCulture ), true );
                CheckSourceErrorsThrowException( "Step Sweep Setup setting start and stop frequencies" );

                // The divisor is clamped to at least 1. For example, start 1e9 and stop 2e9 with
                // 11 points gives a step of 1e8; with 1 point (or 0) the divisor is 1, so the step
                // is the whole span.
                double frequencyStep = ( m_SetupStepSweepData.FrequencyStop - m_SetupStepSweepData.FrequencyStart ) / Math.Max( m_SetupStepSweepData.NumberPoints - 1, 1 );
                m_SourceDIO.WriteString( ":SOUR:SWEEP:FREQ:STEP " + frequencyStep.ToString( CultureInfo.InvariantCulture ), true );
                CheckSourceErrorsThrowException( "Step Sweep Setup setting number of points" );
                SetupTriggering(
                        m_SetupStepSweepData.TriggerSource,
                        m_SetupStepSweepData.TriggerSlope,
                        m_SetupStepSweepData.TriggerOutPolarity );
                RFOutputOn( m_SetupStepSweepData.RfOutputOn );
                CheckSourceErrorsThrowException( "Step Sweep Setup initializing sweep and arming trigger" );

                m_ActualStepSweepData = m_SetupStepSweepData.Clone() as SetupStepSweepData;
                if ( checkSetup )
                {
                    // When start equals stop there is no span to read back, so the single CW
                    // frequency is queried and copied into both ends. The amplitude readback below
                    // follows the same rule.
                    if ( m_SetupStepSweepData.FrequencyStart == m_SetupStepSweepData.FrequencyStop )
                    {
                        m_SourceDIO.WriteString( "FREQ?", true );
                        m_ActualStepSweepData.FrequencyStart = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true ); ;
                        m_ActualStepSweepData.FrequencyStop = m_ActualStepSweepData.FrequencyStart;
                    }
                    else
                    {
                        m_SourceDIO.WriteString( "FREQ:START?", true );
                        m_ActualStepSweepData.FrequencyStart = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true ); ;
                        m_SourceDIO.WriteString( "FREQ:STOP?", true );
                        m_ActualStepSweepData.FrequencyStop = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true ); ;
                    }
                    if ( m_SetupStepSweepData.AmplitudeStart == m_SetupStepSweepData.AmplitudeStop )
                    {
                        m_SourceDIO.WriteString( "POW?", true );
                        m_ActualStepSweepData.AmplitudeStart = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );
                        m_ActualStepSweepData.AmplitudeStop = m_ActualStepSweepData.AmplitudeStart;
                    }
                    else
                    {
                        m_SourceDIO.WriteString( "POW:START?", true );
                        m_ActualStepSweepData.AmplitudeStart = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );
                        m_SourceDIO.WriteString( "POW:STOP?", true );
                        m_ActualStepSweepData.AmplitudeStop = (double)m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );
                    }
                }
            }
            catch ( Exception e )
            {
                HandleSourceError( "setup step sweep failed - " + e.Message );
            }
            return m_ActualStepSweepData.Clone() as SetupStepSweepData;
        } // SetupStepSweep

        public override SetupListSweepData SetupListSweep(
                SetupListSweepData setupListSweepData ,
                bool forceSetup,
                bool checkSetup )
        {
            try
            {
                // Same reuse rule as SetupCw: same mode, not forced, equal data and no preset.
                // Here a match also re-arms the sweep with Retrace.
                if ( m_SourceSetupType == SourceSetupType.ListSweep
                        && !forceSetup
                        && m_SetupListSweepData == setupListSweepData
                        && !setupListSweepData.Preset )
                {
                    Retrace();
                    return m_SetupListSweepData.Clone() as SetupListSweepData;
                } 
                m_SourceSetupType = SourceSetupType.ListSweep;
                m_SetupListSweepData = setupListSweepData.Clone() as SetupListSweepData;
                SourceInit( m_SetupListSweepData.Preset );
                // m_SetupRetraceOff decides whether the list returns to its first point after the
                // last one.
                if ( m_SetupRetraceOff )
                {
                    m_SourceDIO.WriteString( "LIST:RETR OFF", true );
                }
                else
                {
                    m_SourceDIO.WriteString( "LIST:RETR ON", true );
                }
                // Resets the list configuration before selecting list type, so earlier list
                // settings do not carry over.
                m_SourceDIO.WriteString( "LIST:TYPE:LIST:INIT:PRES", true );
                m_SourceDIO.WriteString( "LIST:TYPE LIST", true );
                CheckSourceErrorsThrowException( "List Sweep Setup setting list type list" );

                m_SourceDIO.WriteString( "FREQ:MODE LIST", true );
                // Joins the values with commas; for example, {1e9, 2.5e9} becomes
                // "1000000000,2500000000". An empty array sends the command with no values.
                string freqString = string.Empty;
                for ( int ii=0; ii < m_SetupListSweepData.Frequency.Length; ii++ )
                {
                    freqString += m_SetupListSweepData.Frequency[ii].ToString( CultureInfo.InvariantCulture );
                    if ( ii < m_SetupListSweepData.Frequency.Length - 1 ) { freqString += ","; }
                }
                m_SourceDIO.WriteString( "LIST:FREQ " + freqString, true );
                CheckSourceErrorsThrowException( "List Sweep Setup setting frequency list" );

                m_SourceDIO.WriteString( "POW:MODE LIST", true );
                string powerString = string.Empty;
                for ( int ii = 0; ii < m_SetupListSweepData.Amplitude.Length; ii++ )
                {
                    powerString += m_SetupListSweepData.Amplitude[ii].ToString( CultureInfo.InvariantCulture );
                    if ( ii < m_SetupListSweepData.Amplitude.Length - 1 ) { powerString += ","; }
                }
                m_SourceDIO.WriteString( "LIST:POW " + powerString, true );
                CheckSourceErrorsThrowException( "List Sweep Setup setting amplitude list" );

                // Must run after the amplitude list is stored. An empty amplitude list makes Min()
                // throw InvalidOperationException, which the catch below passes to
                // HandleSourceError.
                MechAttenSetup();

                SetupTriggering(
                        m_SetupListSweepData.TriggerSource,
                        m_SetupListSweepData.TriggerSlope,
                        m_SetupListSweepData.TriggerOutPolarity );
                RFOutputOn( m_SetupListSweepData.RfOutputOn );

                // Turns off continuous initiation so the sweep waits for triggers instead of
                // running freely.
                m_SourceDIO.WriteString( "INIT:CONT OFF", true );
                CheckSourceErrorsThrowException( "List Sweep Setup initializing sweep and arming trigger" );

                m_ActualListSweepData = m_SetupListSweepData.Clone() as SetupListSweepData;
                if ( checkSetup )
                {
                    m_SourceDIO.WriteString( "LIST:FREQ?", true );
                    // The readback replaces the requested lists with what the instrument reports.
                    // If ReadList returns something other than a double array, the `as` cast gives
                    // null.
                    m_ActualListSweepData.Frequency = m_SourceDIO.ReadList(
                            IEEEASCIIType.ASCIIType_R8, "," ) as double[]; 
                    m_SourceDIO.WriteString( "LIST:POW?", true );
                    m_ActualListSweepData.Amplitude = m_SourceDIO.ReadList(
                            IEEEASCIIType.ASCIIType_R8, "," ) as double[]; 
                }
            }
            catch ( Exception e )
            {
                HandleSourceError( "setup list sweep failed - " + e.Message );
            }
            return m_ActualListSweepData.Clone() as SetupListSweepData;
        } // SetupListSweep

        public void MechAttenSetup()
        {
            // Automatic attenuator ranging is switched on first. It stays on unless the hold
            // condition below is met.
            m_SourceDIO.WriteString( "POW:ATT:AUTO 1",true );
            // a list sweep holds for the range of its amplitudes at its first frequency
            bool listsweep = m_SourceSetupType == SourceSetupType.ListSweep;
            // For a list sweep the range is the min and max of the list. Otherwise it comes from
            // the step sweep data, with 0.0 when that data is null.
            double apstart = listsweep ? m_SetupListSweepData.Amplitude.Min() : m_SetupStepSweepData?.AmplitudeStart ?? 0.0;
            double apstop = listsweep ? m_SetupListSweepData.Amplitude.Max() : m_SetupStepSweepData?.AmplitudeStop ?? 0.0;
            double apdif = apstop - apstart;
            double apdifabs = Math.Abs( apdif );
            // The attenuator is held only when a positive threshold is configured, the amplitude
            // span is nonzero, and the base class's NeedMechAttenWarning check returns false for
            // this span.
            if( m_MechAttenHoldThreshold > 0.0 && apdifabs != 0.0 
                && !BaseSourceDriver.NeedMechAttenWarning(m_MechAttenHoldThreshold,apstart,apstop) ) 
            {
                // Midpoint of the span. For example, start 0 and stop -20 gives apdif -20 and hold
                // power -10; a list from -20 to 0 also gives -10.
                double holdpower = ( apdif / 2.0 ) + apstart;
                m_SourceDIO.WriteString( "FREQ " + ( listsweep ? m_SetupListSweepData.Frequency[0] : m_SetupStepSweepData.FrequencyStart ).ToString( CultureInfo.InvariantCulture ), true );
                m_SourceDIO.WriteString( "POW " + holdpower.ToString( CultureInfo.InvariantCulture ), true );
                // Re-selects list mode for frequency and power after the single FREQ and POW
                // values are written.
                m_SourceDIO.WriteString( "FREQ:MODE LIST",true );
                m_SourceDIO.WriteString( "POW:MODE LIST",true );
                // Switching auto off last freezes the attenuator at the setting chosen for the
                // hold power.
                m_SourceDIO.WriteString( "POW:ATT:AUTO 0",true );
            }
        }
        #endregion implementation of ISourceDriverInstance

        #region IStepTriggeredSource methods specific to this source driver

        public override int CurrentPoint
        {
            get
            {
                // This driver does not track the sweep position, so it always reports -1.
                return -1;
            }
        } // CurrentPoint

        public override void SetupTriggering( SourceTriggerSource source, TriggerSlope slope,
                                                            TriggerOutPolarity polarity )
        {
            // Any trigger source other than Single selects the external trigger input.
            if ( source == SourceTriggerSource.Single )
            {
                m_SourceDIO.WriteString( ":TRIG:SWE:SOUR SINGLE", true );
            }
            else // External
            {
                m_SourceDIO.WriteString( ":TRIG:SWE:SOUR EXT", true );
            }
            CheckSourceErrorsThrowException( "Trigger Setup external trigger type" );
        } // SetupTriggering

        public override void PointTriggerSource()
        {
            try
            {
                m_SourceDIO.WriteString( "*TRG", true );
                // Software settle time per point, rounded up to whole milliseconds; 0.0015 s
                // sleeps 2 ms.
                Thread.Sleep( (int)( Math.Ceiling( m_SWSettleTimePerPointSecs * 1000.0 ) ) );
                if ( m_UseStatusReg )
                {
                    // With status registers enabled, bit 5 (0x20) must first latch in the
                    // operation event register, which also clears it, and then be set in the
                    // condition register. Either timeout throws into the catch below.
                    if ( !CheckStandOperEvent( 0x20, 0x20, m_defaultRegisterWaitTime ) )
                    {
                        throw new Exception( m_SourceError + "Wait For Settled" );
                    }
                    if ( !CheckStandOperReg( 0x20, 0x20, m_defaultRegisterWaitTime ) )
                    {
                        throw new Exception( m_SourceError + "Wait For Settled" );
                    }
                }
            }
            catch ( Exception e )
            {
                HandleSourceError( "Point Bus Trigger failed - " + e.Message );
            }
        } // PointTriggerSource

        public override void Retrace()
        {
            try
            {
                if ( m_SupportsSuppressStatus )
                {
                    m_SourceDIO.WriteString( "STAT:OPER:SUPP 0", true );
                }
                // m_RetraceAbort restarts the sweep with a bus trigger; m_RetraceTSW uses the TSW
                // command. With neither flag set there is no retrace method, so it throws.
                if ( m_RetraceAbort )
                {
                    m_SourceDIO.WriteString( "*TRG", true );
                }
                else if ( m_RetraceTSW )
                {
                    m_SourceDIO.WriteString( "TSW", true );
                }
                else
                {
                    throw new Exception( "Setup Error in Retrace" );
                }
                CheckSourceErrorsThrowException( "Errors after retrace" );

                WaitForSettled();
                // The trigger source is read from the list data when the mode is ListSweep, and
                // otherwise from the step sweep data.
                if ( ( m_SourceSetupType == SourceSetupType.ListSweep ? m_SetupListSweepData.TriggerSource : m_SetupStepSweepData.TriggerSource ) != SourceTriggerSource.Single )
                {
                    if ( m_SupportsSuppressStatus )
                    {
                        m_SourceDIO.WriteString( "STAT:OPER:SUPP 1", true );
                    }
                    // The transition filters make the operation event register latch bit 5 only
                    // when it goes from 1 to 0 (32 = 0x20), not on a rise. This is the event that
                    // CheckStandOperEvent waits for after each point.
                    m_SourceDIO.WriteString( "STAT:OPER:PTR 0", true );
                    m_SourceDIO.WriteString( "STAT:OPER:NTR 32", true );
                }
                else if ( m_SupportsSuppressStatus )
                {
                    m_SourceDIO.WriteString( "STAT:OPER:SUPP 0", true );
                }
                CheckSourceErrorsThrowException( "Step Sweep Setup suppressing status reporting" );
            }
            catch ( Exception e )
            {
                HandleSourceError( "Retrace the source failed - " + e.Message );
            }
        }

        #endregion IStepTriggeredSource methods specific to this source driver

        #region protected/private implementation methods

        // pre sweep setup
        private void SourceInit( bool presetSource )
        {
            // *CLS clears the status registers and error queue so later error checks only see
            // errors from this setup.
            m_SourceDIO.WriteString( "*CLS", true );
            if ( presetSource )
            {
                // *RST returns the instrument to defaults. ClearErrors then discards anything
                // queued by the reset before the check runs.
                m_SourceDIO.WriteString( "*RST", true );
                m_SourceDIO.WriteString( "*OPC", true );
                ClearErrors();
                CheckSourceErrorsThrowException( "Source Init",true );
            }
            else
            {
                // Without a preset, the sweep is only stopped from running continuously, and the
                // display is set with DISP:REM 0, keeping the current settings.
                m_SourceDIO.WriteString( "INIT:CONT OFF", true );
                m_SourceDIO.WriteString( "DISP:REM 0", true );
                CheckSourceErrorsThrowException( "Source Init" );
            }
        } // SourceInit

        protected override string CheckSourceErrors( bool triedModulationOff )
        {
            string answer = string.Empty;
            m_SourceDIO.WriteString( "*ESR?", true );
            // Bits 4 and 5 (mask 0x30) of the IEEE 488.2 event status register are the execution
            // and command error flags. If neither is set, the error queue is not read and an empty
            // string is returned.
            if ( ( uint.Parse( m_SourceDIO.ReadString() ) & 0x30 ) != 0 )
            {
                bool done = false;
                // Reads the SCPI error queue until an entry with code 0 appears. Nonzero entries
                // are concatenated with no separator; for example, "-222,..." is appended and
                // "0,No error" ends the loop.
                while ( !done )
                {
                    m_SourceDIO.WriteString( "SYST:ERR?", true );
                    string errMsg = m_SourceDIO.ReadString();
                    string[] errMsgStrings = errMsg.Split( new char[]{ ',' } );
                    // When triedModulationOff is true, an "Undefined header" entry is dropped and
                    // the loop reads the next entry.
                    if ( errMsg.Contains( "Undefined header" ) && triedModulationOff )
                    {
                        // ignore the initial OPC? error when this is the first time to speak to the source (the next query will start working)
                    }
                    else
                    {
                        // The code before the first comma must parse as an integer; otherwise
                        // int.Parse throws to the caller.
                        if ( int.Parse( errMsgStrings[0] ) != 0 )
                        {
                            answer += errMsg;
                        }
                        else
                        {
                            done = true;
                        }
                    }
                }
            }
            return answer;
        } // CheckSourceErrors

        private void WaitForSettled()
        {
            // When status registers are not used, this returns at once and settling relies on
            // other waits.
            if ( m_UseStatusReg )
            {
                // A short pause before polling gives the instrument time to raise its settling
                // bit, so the wait does not pass on a stale reading.
                Thread.Sleep( 25 );  
                // Waits for bit 1 (0x02) of the operation condition register to read 0.
                if ( !CheckStandOperReg( 0x02, 0x00, m_defaultRegisterWaitTime ) )
                {
                    throw new Exception( m_SourceError + "Wait For Settled" );
                }
            }
        } // WaitForSettled

        /// <summary>
        /// Polls STAT:OPER:COND? until the masked bits equal bitsState. For example, bits 0x02,
        /// state 0x00 and a reading of 0x06 masks to 0x02, so polling continues.
        /// </summary>
        private bool CheckStandOperReg( uint bits, uint bitsState, double waittime )
        {
            uint raw_bits = 0;
            int count = 0;
            int sleeptime = 1;
            CodeTimer waitTimer = new CodeTimer();
            waitTimer.Start();

            while ( true )
            {
                m_SourceDIO.WriteString( "STAT:OPER:COND?", true );
                raw_bits = (uint)( m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true ) );
                raw_bits &= bits;
                if ( raw_bits == bitsState )
                {
                    break;
                }
                // The count test guarantees at least two reads before a timeout. Between polls it
                // sleeps 1 ms.
                if ( waitTimer.Stop() > waittime && count > 0 )
                {
                    break;
                }
                ++count;
                Thread.Sleep( sleeptime );
            }
            // The result reflects only the last reading, so a timeout returns false.
            if ( raw_bits != bitsState )
            {
                return false;
            }
            else
            {
                return true;
            }
        } // CheckStandOperReg

        /// <summary>
        /// Same polling loop as CheckStandOperReg, but on the operation event register, which
        /// latches transitions instead of showing the current state.
        /// </summary>
        private bool CheckStandOperEvent( uint bits, uint bitsState, double waittime )
        {
            uint raw_bits = 0;
            int count = 0;
            int sleeptime = 1;
            CodeTimer waitTimer = new CodeTimer();
            waitTimer.Start();

            while ( true )
            {
                m_SourceDIO.WriteString( "STAT:OPER?", true );
                raw_bits = (uint)(m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true ));
                raw_bits &= bits;
                // On a match, the register is queried twice more so the latched event is cleared
                // before the next point is triggered.
                if ( raw_bits == bitsState )
                {
                    // Clear the Register
                    m_SourceDIO.WriteString( "STAT:OPER?", true );
                    m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true ); 
                    m_SourceDIO.WriteString( "STAT:OPER?", true );
                    m_SourceDIO.ReadNumber( IEEEASCIIType.ASCIIType_R8, true );
                    break;
                }
                // As in CheckStandOperReg, at least two reads happen before the time limit can end
                // the loop.
                if ( waitTimer.Stop() > waittime && count > 0 )
                {
                    break;
                }
                ++count;
                Thread.Sleep( sleeptime );
            }
            if ( raw_bits != bitsState )
            {
                return false;
            }
            else
            {
                return true;
            }
        } // CheckStandOperEvent
        #endregion protected/private implementation methods
    } // RSSMRDriver
} // namespace
