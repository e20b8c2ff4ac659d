/*
 * Wraps a VISA message-based connection to an external signal source and supplies the shared
 * behaviour that concrete drivers build on. The connecting constructor opens the link, saves the
 * instrument state to register 99, reads capability, loads per-model flags and settle times from a
 * comma-separated table, then presets. Release later restores or quiets the instrument and can
 * close the link. Derived classes supply the setup, triggering and error-query commands, and the
 * base class turns their error text into exceptions. Static helpers read the same table by model
 * name, so settle times and attenuator warnings can be previewed without a connection.
 */
using System;
using System.Globalization;
using Agilent.Physics;
using Ivi.Visa.Interop;
using Agilent.SAPhysics.SourceControl;

namespace Agilent.SAPhysics.ExternalSourceDriver
{
    public abstract class BaseSourceDriver : IDisposable
    {
        #region Member variables
        /// <summary>
        /// Guards Dispose so the close runs at most once, whether it is reached from Dispose or
        /// from the finalizer.
        /// </summary>
        private bool m_Disposed = false;

        /// <summary>
        /// Null when the parameterless constructor was used, or after Release closed the
        /// connection; SaveState, RecallState and Release check for this.
        /// </summary>
        protected FormattedIO488		m_SourceDIO		= null;
		/// <summary>
		/// Checked by CheckSourceErrorsThrowException to tolerate the unequal list size error while
		/// in list sweep mode.
		/// </summary>
		protected SourceSetupType		m_SourceSetupType;
		protected SetupCwData			m_SetupCwData		= null;
		protected SetupStepSweepData	m_SetupStepSweepData	= null;
		protected SetupListSweepData	m_SetupListSweepData	= null;
		protected SetupCwData			m_ActualCwData			= null;
		protected SetupStepSweepData	m_ActualStepSweepData	= null;
		protected SetupListSweepData	m_ActualListSweepData	= null;


		/// <summary>
		/// Flags like these keep their field defaults when the model is not found in the table,
		/// because the lookup then assigns nothing.
		/// </summary>
		protected bool m_SetupRetraceOff;							// set by GetSourceInfoFromTable
		protected bool m_RetraceAbort	= false;					// set by GetSourceInfoFromTable
		protected bool m_RetraceTSW;								// set by GetSourceInfoFromTable
		protected bool m_RetraceTSWError = false;					// set by GetSourceInfoFromTable
		protected bool m_UseStatusReg;								// set by GetSourceInfoFromTable
		protected double m_MechAttenHoldThreshold;					// set by GetSourceInfoFromTable
        protected bool m_SupportsSuppressStatus = false;			// used in GetSettleTimePerPointSecs, set by GetSourceInfoFromTable
		// Fix for SAPHYS00012369 - Large Mech atten step settling times when in SDR - Start
		protected bool m_AltenateTriggerSetupRequired = false;
		// Fix for SAPHYS00012369 - Large Mech atten step settling times when in SDR - End
        // Fix for SAPHYS00034367 - Support PXT - Start
        protected bool m_SupportsNoPreset = false;
		// Fix for SAPHYS00034367 - Support PXT - End


		// The order of this text up is important - more useful info is positioned below.
		protected static string[] SourceInfoParameterTable = new string[]
		{
//								////Agilent model						////Retrace setup needed	////Retrace abort needed	////Retrace TSW needed	////Display TSW error	////Use Status R.	////EXT trig settle time per pt				////Software trig settle time per pt	////Mech atten hold threshold	////SupportsSuppressStatus	////AltenateTriggerSetupRequired
			"E8257C,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.01,           " + "0.025,             " + "20.0,       " + "false,   " + "true",
			"E8267C,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.01,           " + "0.025,             " + "20.0,       " + "false,   " + "true",
			"E8257D,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.01,           " + "0.025,             " + "20.0,       " + "false,   " + "true",
			"E8257N,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.01,           " + "0.025,             " + "20.0,       " + "false,   " + "true",
			"E8267D,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.01,           " + "0.025,             " + "20.0,       " + "false,   " + "true",
			"N5181A,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",

			"N5182A,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"N5183A,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "25.0,       " + "true,    " + "true",
			"SMR40,\t\t" + "false,\t\t" + "true,\t" + "false,\t" + "false,\t" + "false,\t" + "0.008,          " + "0.008,             " + "-1.0,       " + "false,   " + "false",
			"N5161A,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"N5162A,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"N5171B,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"N5172B,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"N5173B,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"N5181B,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"N5182B,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"N5183B,\t\t" + "true,\t\t" + "false,\t" + "true, \t" + "false,\t" + "true,\t" + "0.00045,        " + "0.00045,           " + "-1.0,       " + "true,    " + "true",
			"M929063007,\t" + "true,\t\t" + "false,\t" + "false, \t" + "false,\t" + "false,\t" + "0.00035,         " + "0.00035,            " + "-1.0,       " + "false, " + "true",
			};
		/// <summary>
		/// 4.5 ms added to each point's settle time when the source supports suppress status but
		/// lacks the UNZ option.
		/// </summary>
		protected const double sm_NonUNZExtraSettlingInSecs = 0.0045;
		#endregion // Member variables

		#region Static members
		/// <summary>
		/// Prefix put at the start of every exception message this class builds.
		/// </summary>
		protected static string m_SourceError = " ExternalSourceDriver Exception: ";
		#endregion // Static members

		protected CompatibleSource m_SourceInfo;
		protected SourceCapability m_SourceCapability;

        /// <summary>
        /// Both stay 0 until GetSourceInfoFromTable finds the model, so an unlisted model reports
        /// zero settle time.
        /// </summary>
        protected double m_EXTSettleTimePerPointSecs = 0;
        protected double m_SWSettleTimePerPointSecs = 0;

		#region Abstract methods, to be implemented by derived classes
		///<summary>
		///returns could be empty if no errors exist
		///</summary>
		protected abstract string CheckSourceErrors(bool tryModulationOff); 
		public abstract SetupCwData SetupCw(SetupCwData setupData, bool forceSetup, bool checkSetup);
		public abstract SetupStepSweepData SetupStepSweep(SetupStepSweepData setupData, bool forceSetup, bool checkSetup);
		public abstract SetupListSweepData SetupListSweep(SetupListSweepData setupData, bool forceSetup, bool checkSetup);
		public abstract void PointTriggerSource();
		public abstract void Retrace();
		public abstract void SetupTriggering(SourceTriggerSource source, TriggerSlope slope, TriggerOutPolarity polarity);
		public abstract int  CurrentPoint {get;}
		public abstract void Preset();
		public abstract void GoToLocal(string address);
		#endregion // Abstract methods, to be implemented by derived classes        

		#region Constructors and destructor
		/// <summary>
		/// Opens no connection and loads nothing from the table, so m_SourceDIO stays null; the
		/// calibration driver calls this and sets its own fields.
		/// </summary>
		public BaseSourceDriver()
		{
		}

		public BaseSourceDriver(CompatibleSource sourceInfo)
		{
			m_SourceInfo = sourceInfo;

			try
			{
				ResourceManager resourceManager = new ResourceManager();
				m_SourceDIO = new FormattedIO488();
				// Opens with no lock and a 2000 ms open timeout; the cast requires a message-based
				// resource.
				m_SourceDIO.IO = (IMessage)resourceManager.Open(m_SourceInfo.VisaAddress, AccessMode.NO_LOCK, 2000, "");
				// 5000 ms is the timeout for each later read or write.
				m_SourceDIO.IO.Timeout = 5000;
				// Stores the instrument's current state in register 99 so Release or RecallState
				// can bring it back.
				m_SourceDIO.WriteString("*SAV 99,0", true);
			}
			catch (Exception ex)
			{
				// Any open or first-write failure is rethrown with the driver prefix, keeping only
				// the inner message.
				throw new Exception(m_SourceError + "driver initialization failed - " + ex.Message);
			}

			// The returned error text is discarded here, so errors already queued do not stop
			// construction.
			CheckSourceErrors();
			// Capability is read before the table lookup; GetSettleTimePerPointSecs later needs
			// both.
			m_SourceCapability = GetSourceCapability();
			GetSourceInfoFromTable();
			// Preset runs last, after the table flags have been loaded.
			Preset();
		}
		#endregion // Constructors and destructor

		#region ISourceDriver and IDisposable Members
		~BaseSourceDriver()
        {
            // Passes false, so the finalizer does not close the VISA session.
            Dispose(false);
        }

        // This is how you should be disposing this object
        public void Dispose()
		{
			// After the explicit dispose has closed the session, the finalizer is suppressed so it
			// does not run again.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
            if (m_Disposed)
            {
                return;
            }

		    if (disposing)
		    {
		        // Free managed resources
		        if (m_SourceDIO != null)
		        {
		            if (m_SourceDIO.IO != null)
		            {
		                try
		                {
		                    // A failure while closing is swallowed so Dispose still marks the
		                    // object as disposed.
		                    m_SourceDIO.IO.Close();
		                }
		                catch
		                {
		                    // !! What can you do if close fails?
		                }
		            }
		        }
		    }

		    m_Disposed = true;
		}
		#endregion // ISourceDriver and IDisposable Members

		#region Public methods
		public virtual void RFOutputOn(bool turnRfOn)
		{
			try
			{
				if (turnRfOn)
				{
					m_SourceDIO.WriteString("OUTP ON", true);
				}
				else
				{
					m_SourceDIO.WriteString("OUTP OFF", true);
				}

				// The prefix ends up as, for example, "RF Output Setup True" in the exception
				// text.
				CheckSourceErrorsThrowException("RF Output Setup " + turnRfOn.ToString());
			}
			catch (Exception ex)
			{
				// HandleSourceError closes the session and throws, so any failure here, including
				// a reported source error, leaves the connection closed.
				HandleSourceError("Turn on/off RF Output failed - " + ex.Message);
			}
		}

		public void SaveState()
		{
			if (m_SourceDIO != null)
			{
				m_SourceDIO.WriteString("*SAV 99,0", true);
			}
		}

		public void RecallState()
		{
			if (m_SourceDIO != null)
			{
				m_SourceDIO.WriteString("*RCL 99,0", true);
			}
		}

		/// <summary>
		/// Best-effort: every instrument failure is swallowed. GoToLocal is only called when the
		/// commands and the *OPC? read all succeeded, since only then is the address captured.
		/// </summary>
		public virtual void Release(bool closeConnection, bool recallSavedState)
		{
			if (m_SourceDIO != null)
			{
				string address = null;

				try
				{
					if (recallSavedState)
					{
						// Restores the state saved by the constructor or by SaveState.
						m_SourceDIO.WriteString("*RCL 99,0", true);
					}
					else
					{
						// Without a restore, the output is turned off and the frequency mode is
						// left in CW.
						m_SourceDIO.WriteString("OUTP OFF", true);
						m_SourceDIO.WriteString("source:freq:mode CW", true);
					}

					// *OPC? and the numeric read block until the instrument has finished the
					// commands above, or until the IO timeout.
					m_SourceDIO.WriteString("*OPC?", true);
					m_SourceDIO.ReadNumber(IEEEASCIIType.ASCIIType_R8, true);
					address = m_SourceDIO.IO.ResourceName;
				}
				catch
				{
				}

				try
				{
					if (closeConnection && m_SourceDIO.IO != null)
					{
						m_SourceDIO.IO.Close();
						// Cleared so that SaveState, RecallState and a second Release become
						// no-ops.
						m_SourceDIO = null;
					}
				}
				catch
				{
				}

				if (address != null)
				{
					// Runs after the close, so the derived driver receives only the address
					// string, not the session.
					GoToLocal(address);
				}
			}
		}

		public CompatibleSource SourceInfo
		{
			get { return m_SourceInfo; }
		}

		public SourceCapability SourceCapability
		{
			get { return m_SourceCapability; }
		}

		/// <summary>
		/// Refreshes the cached capability as well as returning it.
		/// </summary>
		public virtual SourceCapability GetSourceCapability()
		{
			m_SourceCapability = SourceInfoUtility.GetSourceCapability(m_SourceInfo);
			return m_SourceCapability;
		}

		/// <summary>
		/// None selects the software-trigger time, any other source the external-trigger time. For
		/// example, a table time of 0.00045 s on a source that supports suppress status and has no
		/// UNZ option gives 0.00045 + 0.0045 = 0.00495 s.
		/// </summary>
		public double GetSettleTimePerPointSecs(SourceTriggerSource triggerSource)
		{
			double settleTimePerPointSecs = 0.0;

			if (triggerSource == SourceTriggerSource.None)
			{
				settleTimePerPointSecs = m_SWSettleTimePerPointSecs;
			}
			else
			{
				settleTimePerPointSecs = m_EXTSettleTimePerPointSecs;
			}

			// If the option list is null, no extra settling is added.
			if (m_SupportsSuppressStatus && (m_SourceCapability.SourceOptions != null) && (!m_SourceCapability.SourceOptions.Contains("UNZ")))
			{
				settleTimePerPointSecs += sm_NonUNZExtraSettlingInSecs;
			}

			return settleTimePerPointSecs;
		}
		#endregion // Public methods

		#region Protected methods
		/// <summary>
		/// Declared to return an Exception but always throws, so callers never get a value back;
		/// m_SourceDIO is left non-null after the close.
		/// </summary>
		protected Exception HandleSourceError(string message)
		{
			if (m_SourceDIO != null)
			{
				m_SourceDIO.IO.Close();
			}

			throw new Exception(m_SourceError + message);
		}

		protected void CheckSourceErrorsThrowException(string prefix)
		{
			CheckSourceErrorsThrowException(prefix, false);
		}

		/// <summary>
		/// Only a non-empty string counts as an error. In list sweep mode, any error text that
		/// contains the unequal list size message is accepted whole, even if it holds other errors
		/// too.
		/// </summary>
		protected void CheckSourceErrorsThrowException(string prefix, bool triedModulationOff)
		{
			string errors = CheckSourceErrors(triedModulationOff);

			if (errors != string.Empty)
			{
				if (m_SourceSetupType != SourceSetupType.ListSweep || !errors.Contains("Frequency list and power list are of unequal size"))
				{
					throw new Exception(m_SourceError + prefix + " : Source Reported Errors " + errors);
				}
			}
		}

		protected virtual string CheckSourceErrors()
		{
			return CheckSourceErrors(false);
		}

		/// <summary>
		/// Reads the SCPI error queue until an entry's leading code, the text before the first
		/// comma, parses to 0; for example "+0,..." ends the loop.
		/// </summary>
		protected void ClearErrors()
		{
			bool noMoreErrors = false;

			do
			{
				m_SourceDIO.WriteString("SYST:ERR?", true);
				if (int.Parse(m_SourceDIO.ReadString().Split(',')[0]) == 0)
				{
					noMoreErrors = true;
				}
			}
			while (!noMoreErrors);
		}

		/// <summary>
		/// Scans the rows in order and stops at the first one whose first field exactly equals the
		/// model name. Boolean.Parse and Double.Parse accept the tabs and spaces around each field;
		/// the numbers use the invariant culture, so a decimal point is required.
		/// </summary>
		protected void GetSourceInfoFromTable()
		{
			for (int sourceIndex = 0; sourceIndex < SourceInfoParameterTable.Length; sourceIndex++)
			{
				string[] parameters = SourceInfoParameterTable[sourceIndex].Split(',');

				if (parameters[(int)SourceInfoParameterIndex.Model] == m_SourceInfo.Model)
				{
					m_SetupRetraceOff	=	Boolean.Parse(parameters[(int)SourceInfoParameterIndex.SetupRetraceOff]);
					m_RetraceAbort		=	Boolean.Parse(parameters[(int)SourceInfoParameterIndex.RetraceAbort]);
					m_RetraceTSW		=	Boolean.Parse(parameters[(int)SourceInfoParameterIndex.RetraceTSW]);
					m_RetraceTSWError	=	Boolean.Parse(parameters[(int)SourceInfoParameterIndex.RetraceTSWError]);
					m_UseStatusReg		=	Boolean.Parse(parameters[(int)SourceInfoParameterIndex.UseStatusReg]);
					m_EXTSettleTimePerPointSecs	= Double.Parse(parameters[(int)SourceInfoParameterIndex.EXTSettleTimePerPointSecs], CultureInfo.InvariantCulture);
					m_SWSettleTimePerPointSecs	= Double.Parse(parameters[(int)SourceInfoParameterIndex.SWSettleTimePerPointSecs], CultureInfo.InvariantCulture);
					m_MechAttenHoldThreshold	= Double.Parse(parameters[(int)SourceInfoParameterIndex.MechAttenHoldThreshold], CultureInfo.InvariantCulture);
					m_SupportsSuppressStatus	= Boolean.Parse(parameters[(int)SourceInfoParameterIndex.SupportsSuppressStatus]);
                    m_SupportsNoPreset          = Boolean.Parse(parameters[(int)SourceInfoParameterIndex.SupportsNoPreset]);

					// Fix for SAPHYS00012369 - Large Mech atten step settling times when in SDR - Start
					// set AltenateTriggerSetupRequired to true for following sources
					// N517xB series
					// N518xB series
					string model = m_SourceInfo.Model.Trim().ToUpper();
					// A matched model equals a table name, so it has at least four characters
					// here.
					string prefix = model.Substring(0,4).ToUpper();
					// True for any N517 model, or for an N518 model that also contains a B. The
					// flag is only ever set here, never cleared.
					if (prefix.Equals("N517") || ( prefix.Equals("N518") && model.Contains("B")))
					{
						m_AltenateTriggerSetupRequired = true;
					}

					// Fix for SAPHYS00012369 - Large Mech atten step settling times when in SDR - End
					break;
				}
			}
		}


		/// <summary>
		/// Repeats the GetSettleTimePerPointSecs rule without a driver, using the options from
		/// sourceInfo instead of the capability; an unlisted model returns 0.
		/// </summary>
		public static Double PreviewSettleTimePerPointSecs(CompatibleSource sourceInfo, SourceTriggerSource triggerSource)
		{
			Double settleTimePerPointSecs = 0.0;

			for (int sourceIndex = 0; sourceIndex < SourceInfoParameterTable.Length; sourceIndex++)
			{
				string[] parameters = SourceInfoParameterTable[sourceIndex].Split(',');
				if (parameters[(int)SourceInfoParameterIndex.Model]==sourceInfo.Model)
				{
					if (triggerSource==SourceTriggerSource.None)
					{
						settleTimePerPointSecs =  Double.Parse(parameters[(int)SourceInfoParameterIndex.SWSettleTimePerPointSecs], CultureInfo.InvariantCulture);
					}
					else
					{
						settleTimePerPointSecs =  Double.Parse(parameters[(int)SourceInfoParameterIndex.EXTSettleTimePerPointSecs], CultureInfo.InvariantCulture);
					}

					// Add a fudge factor of 4.5ms if the source has software suppress status time, and no UNZ option
					if ((sourceInfo.Options != null) && (Boolean.Parse(parameters[(int)SourceInfoParameterIndex.SupportsSuppressStatus]) == true) && (!sourceInfo.Options.Contains("UNZ")))
					{
						settleTimePerPointSecs += sm_NonUNZExtraSettlingInSecs;
					}

					break;
				}
			}

			return settleTimePerPointSecs;
		}

		/// <summary>
		/// An unlisted model leaves the threshold at 0, which NeedMechAttenWarning treats as no
		/// warning.
		/// </summary>
		public static Boolean PreviewMechAttenWarning(CompatibleSource sourceInfo, Double amplitudeStart, Double amplitudeStop)
		{
			Double mechAttenHoldThreshold = 0.0;

			for (int sourceIndex = 0; sourceIndex < SourceInfoParameterTable.Length; sourceIndex++)
			{
				string[] parameters = SourceInfoParameterTable[sourceIndex].Split(',');

				if (parameters[(int)SourceInfoParameterIndex.Model]==sourceInfo.Model)
				{
					mechAttenHoldThreshold =  Double.Parse(parameters[(int)SourceInfoParameterIndex.MechAttenHoldThreshold], CultureInfo.InvariantCulture);
					break;
				}
			}

			return NeedMechAttenWarning(mechAttenHoldThreshold, amplitudeStart, amplitudeStop);
		}

		/// <summary>
		/// Warns only when the threshold is positive and the absolute amplitude change is greater
		/// than it. For example, a threshold of 20.0 with a start of -10 and a stop of 15 gives a
		/// change of 25, so it warns; table rows with -1.0 never warn.
		/// </summary>
		public static Boolean NeedMechAttenWarning(Double mechAttenHoldThreshold, Double amplitudeStart, Double amplitudeStop)
		{
			Boolean amplitudeChangeExceedThreshold = false;
			Double amplitudeChange = Math.Abs(amplitudeStop - amplitudeStart);
			if (mechAttenHoldThreshold>0.0 && amplitudeChange!=0.0 && amplitudeChange>mechAttenHoldThreshold)
			{
				amplitudeChangeExceedThreshold = true;
			}

			return amplitudeChangeExceedThreshold;
		}
		#endregion // Protected methods
    }
}
