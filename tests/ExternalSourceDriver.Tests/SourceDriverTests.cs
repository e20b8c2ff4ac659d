/*
 * Drives the source drivers the way a caller does, against simulated instruments that are looked
 * up by address. Each test first calls Reset, which sends *RST and *CLS straight to the instrument
 * and then asks SourceInfoUtility.CheckCompatibleSource for the approved source there; the test
 * then builds a driver, usually inside using so that its session is closed. The private Query
 * helper talks to the instrument directly and bypasses the driver, so a test can read back what
 * the driver set and can also change the instrument behind the driver's back. The instruments are
 * one static, cached set shared by all tests, which is why each test starts from Reset.
 */
using System;
using System.Globalization;
using System.Linq;
using Agilent.SAPhysics.ExternalSourceDriver;
using Agilent.SAPhysics.SourceControl;
using Ivi.Visa.Interop;
using Xunit;

namespace ExternalSourceDriver.Tests
{
    /// <summary>
    /// The drivers, as a caller uses them, on the simulated instruments
    /// </summary>
    public class SourceDriverTests
    {
        /// <summary>
        /// Each address must match a simulated instrument; otherwise Find gives null and Query
        /// fails on the Write call.
        /// </summary>
        private const string Mxg = "GPIB0::19::INSTR";                          // Agilent N5182A, UNZ among its options
        private const string Exg = "TCPIP0::127.0.0.1::inst0::INSTR";           // Keysight N5172B, no UNZ
        private const string MxgAtten = "GPIB0::20::INSTR";                     // Agilent N5183A, holds its attenuator for spans under 25 dB
        private const string Smr = "GPIB0::28::INSTR";                          // Rohde&Schwarz SMR40, from 10 MHz with B11
        private const string UsbMxg = "USB0::0x2A8D::0x5818::MY55060789::INSTR"; // Keysight N5181B, up to 3 GHz

        [Theory]
        [InlineData(UsbMxg, 9e3, 3e9)]
        [InlineData(Smr, 10e6, 40e9)]
        public void Constructor_ReadsCapabilityFromSourceAndPresetsIt(string address, double frequencyMinimum, double frequencyMaximum)
        {
            // Reset comes before OUTP ON, so the output is on when the driver connects; the final
            // OUTP? of 0 shows that constructing the driver turned it off.
            CompatibleSource source = Reset(address);
            Query(address, "OUTP ON");

            using (BaseSourceDriver driver = CreateDriver(source))
            {
                Assert.Equal(frequencyMinimum, driver.SourceCapability.FrequencyMinimum);
                Assert.Equal(frequencyMaximum, driver.SourceCapability.FrequencyMaximum);
                // The ESG/PSG/MXG driver must report the found source's Options, and the SMR
                // driver must report null.
                Assert.Equal(driver is EsgPsgMxgSourceDriver ? source.Options : null, driver.SourceCapability.SourceOptions);
                Assert.Equal("0", Query(address, "OUTP?"));
            }
        }

        [Fact]
        public void Constructor_AddressWithNothingThere_ThrowsDriverInitializationFailed()
        {
            // Nothing answers at GPIB0::5, so opening the session fails; the driver must raise it
            // as a plain Exception.
            CompatibleSource source = new CompatibleSource("Agilent Technologies", "N5182A", "MXG", new[] { VisaInterfaceType.NI_GPIB }, "GPIB0::5::INSTR", "MY00000001");

            // Assert.Throws matches the exact type, so a subclass of Exception would fail this
            // test.
            Exception exception = Assert.Throws<Exception>(() => new EsgPsgMxgSourceDriver(source));
            Assert.Contains("driver initialization failed", exception.Message);
        }

        [Theory]
        [InlineData(Mxg)]
        [InlineData(Smr)]
        public void SetupCw_SetsSourceAndSkipsRepeatedRequest(string address)
        {
            using (BaseSourceDriver driver = CreateDriver(Reset(address)))
            {
                SetupCwData request = new SetupCwData() { Frequency = 2.5e9, Amplitude = -12.5, RfOutputOn = true };
                SetupCwData actual = driver.SetupCw(request, false, true);

                Assert.Equal(request, actual);
                // The readbacks are the simulator's stored text: 2.5e9 reads back as 2500000000
                // and an output that is on as 1.
                Assert.Equal("2500000000 -12.5 1", Query(address, "FREQ?") + " " + Query(address, "POW?") + " " + Query(address, "OUTP?"));

                Query(address, "FREQ 3e9");
                // An equal clone with the third argument true leaves the frequency at the 3 GHz
                // set behind the driver's back, so the driver must skip a setup equal to its last
                // one.
                driver.SetupCw((SetupCwData)request.Clone(), false, true);
                Assert.Equal("3000000000", Query(address, "FREQ?"));
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SetupCw_AfterStepSweep_SetsFixedFrequencyAndPower(bool preset)
        {
            using (EsgPsgMxgSourceDriver driver = new EsgPsgMxgSourceDriver(Reset(Mxg)))
            {
                driver.SetupStepSweep(new SetupStepSweepData() { FrequencyStart = 1e9, FrequencyStop = 2e9, AmplitudeStart = -20, AmplitudeStop = -10,
                    NumberPoints = 11, TriggerSource = SourceTriggerSource.Bus }, false, false);
                // Both with and without preset, the CW setup must take the source out of its sweep
                // modes and back to CW frequency and fixed power.
                driver.SetupCw(new SetupCwData() { Frequency = 2.5e9, Amplitude = -12.5, Preset = preset }, false, false);

                Assert.Equal("CW FIX 2500000000", Query(Mxg, "FREQ:MODE?") + " " + Query(Mxg, "POW:MODE?") + " " + Query(Mxg, "FREQ?"));
            }
        }

        [Theory]
        [InlineData(Mxg)]
        [InlineData(Smr)]
        public void SetupCw_FrequencyOutOfRange_ThrowsWithSourceError(string address)
        {
            using (BaseSourceDriver driver = CreateDriver(Reset(address)))
            {
                // 41e9 is above the 40 GHz maximum of the SMR in the constructor test; the
                // simulator queues -222, and the driver must put that text in its exception.
                Exception exception = Assert.Throws<Exception>(() => driver.SetupCw(new SetupCwData() { Frequency = 41e9, Amplitude = -10 }, false, false));
                Assert.Contains("-222,\"Data out of range\"", exception.Message);
            }
        }

        [Theory]
        [InlineData(Mxg)]
        [InlineData(Exg)]
        public void SetupStepSweep_BusTrigger_StepsRetracesAndSkipsRepeatedSetup(string address)
        {
            using (BaseSourceDriver driver = CreateDriver(Reset(address)))
            {
                SetupStepSweepData request = new SetupStepSweepData() { FrequencyStart = 1e9, FrequencyStop = 2e9, AmplitudeStart = -20, AmplitudeStop = -10,
                    NumberPoints = 11, TriggerSource = SourceTriggerSource.Bus, RfOutputOn = true };

                // With 11 points, two bus triggers move the point from 0 to 2, and Retrace brings
                // it back to 0.
                Assert.Equal(request, driver.SetupStepSweep(request, false, true));
                Assert.Equal(0, driver.CurrentPoint);
                driver.PointTriggerSource();
                driver.PointTriggerSource();
                Assert.Equal(2, driver.CurrentPoint);
                driver.Retrace();
                Assert.Equal(0, driver.CurrentPoint);

                driver.PointTriggerSource();
                Query(address, "FREQ:STAR 1.5e9");
                driver.SetupStepSweep((SetupStepSweepData)request.Clone(), false, true);
                // The trigger before this leaves the point at 1, yet the repeated setup is
                // expected to bring it back to 0 while leaving FREQ:STAR at its hand-set 1.5 GHz,
                // so the sweep is restarted but the frequencies are not resent.
                Assert.Equal(0, driver.CurrentPoint);
                Assert.Equal("1500000000", Query(address, "FREQ:STAR?"));
            }
        }

        [Fact]
        public void SetupStepSweep_SmrSingleTrigger_SetsFrequencyStepsAndHasNoCurrentPoint()
        {
            using (RSSMRDriver driver = new RSSMRDriver(Reset(Smr)))
            {
                SetupStepSweepData actual = driver.SetupStepSweep(new SetupStepSweepData() { FrequencyStart = 2e9, FrequencyStop = 3e9, AmplitudeStart = -20,
                    AmplitudeStop = -20, NumberPoints = 11, TriggerSource = SourceTriggerSource.Single }, false, true);

                Assert.Equal(new[] { 2e9, 3e9 }, new[] { actual.FrequencyStart, actual.FrequencyStop });
                // 11 points over 2 to 3 GHz make 10 steps of (3e9 - 2e9) / 10 = 100 MHz, and
                // Single trigger appears as SINGLE.
                Assert.Equal("100000000 SINGLE", Query(Smr, "SWE:FREQ:STEP?") + " " + Query(Smr, "TRIG:SWE:SOUR?"));
                driver.PointTriggerSource();
                driver.Retrace();
                // The SMR driver reports -1 because it gives no current point, even after a
                // trigger and a retrace.
                Assert.Equal(-1, driver.CurrentPoint);

                driver.SetupStepSweep(new SetupStepSweepData() { FrequencyStart = 2.5e9, FrequencyStop = 2.5e9, NumberPoints = 1,
                    TriggerSource = SourceTriggerSource.Single }, false, false);
                // A single point with equal start and stop gives a step of 0.
                Assert.Equal("0", Query(Smr, "SWE:FREQ:STEP?"));
            }
        }

        [Theory]
        [InlineData(Mxg)]
        [InlineData(Smr)]
        public void SetupListSweep_OnFreshDriver_SendsAndReadsBackLists(string address)
        {
            using (BaseSourceDriver driver = CreateDriver(Reset(address)))
            {
                SetupListSweepData request = new SetupListSweepData() { Frequency = new[] { 1e9, 1.5e9, 2e9 }, Amplitude = new[] { -10.0, -15.5, -20.0 },
                    TriggerSource = SourceTriggerSource.Bus, RfOutputOn = true };
                SetupListSweepData actual = driver.SetupListSweep(request, false, true);

                Assert.Equal(request.Frequency, actual.Frequency);
                Assert.Equal(request.Amplitude, actual.Amplitude);
                // The list is read back from the source as invariant text joined by commas.
                Assert.Equal("1000000000,1500000000,2000000000", Query(address, "LIST:FREQ?"));
                // Repeating the list setup with an equal clone must return a result equal to the
                // request.
                Assert.Equal(request, driver.SetupListSweep((SetupListSweepData)request.Clone(), false, true));
            }
        }

        [Fact]
        public void SetupListSweep_AfterStepSweep_HoldsAttenuatorForTheList()
        {
            using (EsgPsgMxgSourceDriver driver = new EsgPsgMxgSourceDriver(Reset(MxgAtten)))
            {
                driver.SetupStepSweep(new SetupStepSweepData() { FrequencyStart = 1e9, FrequencyStop = 2e9, AmplitudeStart = -20, AmplitudeStop = -10,
                    NumberPoints = 11, TriggerSource = SourceTriggerSource.Bus }, false, false);
                // The expected values are the start frequency, -15 (the middle of -20 to -10) and
                // an attenuator held at 0 because the 10 dB span is under the 25 dB of this
                // source.
                Assert.Equal("1000000000 -15 0", Query(MxgAtten, "FREQ?") + " " + Query(MxgAtten, "POW?") + " " + Query(MxgAtten, "POW:ATT:AUTO?"));

                driver.SetupListSweep(new SetupListSweepData() { Frequency = new[] { 3e9, 3.5e9, 4e9 }, Amplitude = new[] { -30.0, -40.0, -35.0 },
                    TriggerSource = SourceTriggerSource.Bus }, false, false);
                // After the list, -35 is the middle of -40 to -30 and 3 GHz is the first list
                // frequency, and the attenuator stays held.
                Assert.Equal("3000000000 -35 0", Query(MxgAtten, "FREQ?") + " " + Query(MxgAtten, "POW?") + " " + Query(MxgAtten, "POW:ATT:AUTO?"));
            }
        }

        [Theory]
        [InlineData(MxgAtten, 0.00045 + 0.0045, true)]
        [InlineData(Smr, 0.008, false)]
        public void DecimalCommaCulture_DriverTableAndSetupsUseInvariantNumbers(string address, double settleTimePerPointSecs, bool mechAttenWarning)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes a decimal comma, so a driver formatting with the current culture would
            // send -12.5 as -12,5; the simulator splits that at the comma into two values and
            // rejects it with -108. These round trips therefore pass only if the drivers format
            // and parse numbers with the invariant culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (BaseSourceDriver driver = CreateDriver(Reset(address)))
                {
                    // The MxgAtten value includes the extra 0.0045 s that the UNZ test links to a
                    // source without that option.
                    Assert.Equal(settleTimePerPointSecs, driver.GetSettleTimePerPointSecs(SourceTriggerSource.Bus), 10);
                    Assert.Equal(settleTimePerPointSecs, BaseSourceDriver.PreviewSettleTimePerPointSecs(driver.SourceInfo, SourceTriggerSource.Bus), 10);
                    // 0 to -30 dBm is a 30 dB span, beyond the 25 dB under which MxgAtten holds
                    // its attenuator, so only that source expects the warning.
                    Assert.Equal(mechAttenWarning, BaseSourceDriver.PreviewMechAttenWarning(driver.SourceInfo, 0, -30));

                    SetupCwData cw = new SetupCwData() { Frequency = 2.5e9, Amplitude = -12.5 };
                    Assert.Equal(cw, driver.SetupCw(cw, false, true));
                    SetupStepSweepData stepSweep = new SetupStepSweepData() { FrequencyStart = 1e9, FrequencyStop = 2e9, AmplitudeStart = -20.5,
                        AmplitudeStop = -10.5, NumberPoints = 7, TriggerSource = SourceTriggerSource.Bus };
                    Assert.Equal(stepSweep, driver.SetupStepSweep(stepSweep, false, false));
                    SetupListSweepData listSweep = new SetupListSweepData() { Frequency = new[] { 1e9, 1.5e9 }, Amplitude = new[] { -10.5, -15.0 },
                        TriggerSource = SourceTriggerSource.Bus };
                    Assert.Equal(listSweep, driver.SetupListSweep(listSweep, false, true));
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void RFOutputOnAndSaveRecallState_ReachTheSource()
        {
            using (EsgPsgMxgSourceDriver driver = new EsgPsgMxgSourceDriver(Reset(Mxg)))
            {
                driver.RFOutputOn(true);
                Assert.Equal("1", Query(Mxg, "OUTP?"));

                Query(Mxg, "FREQ 1e9");
                // SaveState and RecallState are expected to reach the source as *SAV and *RCL, so
                // the 1 GHz saved here comes back over the 2 GHz.
                driver.SaveState();
                Query(Mxg, "FREQ 2e9");
                driver.RecallState();
                Assert.Equal("1000000000", Query(Mxg, "FREQ?"));
            }
        }

        [Theory]
        [InlineData(Mxg, 0.00045)]
        [InlineData(Exg, 0.00045 + 0.0045)]
        public void GetSettleTimePerPointSecs_AddsExtraSettlingWithoutUNZ(string address, double expected)
        {
            using (EsgPsgMxgSourceDriver driver = new EsgPsgMxgSourceDriver(Reset(address)))
            {
                // Mxg has UNZ and needs only 0.00045 s; Exg, without UNZ, needs 0.0045 s more.
                Assert.Equal(expected, driver.GetSettleTimePerPointSecs(SourceTriggerSource.Bus), 10);
            }
        }

        [Fact]
        public void Release_TurnsOutputOffClosesSessionAndGoesToLocal()
        {
            // The instrument found before Reset is the same object the driver uses, because the
            // simulated instruments are read once and cached.
            SimulatedInstrument instrument = SimulatedInstrument.Find(Exg);
            using (EsgPsgMxgSourceDriver driver = new EsgPsgMxgSourceDriver(Reset(Exg)))
            {
                driver.SetupCw(new SetupCwData() { Frequency = 1e9, Amplitude = -10, RfOutputOn = true }, false, false);
                Assert.True(instrument.Remote);

                driver.Release(true, false);
                Assert.Equal(0, instrument.OpenSessions);
                // Release must close the driver's only session and send the source back to local;
                // the using block then disposes of a released driver, which must not fail.
                Assert.False(instrument.Remote);
                Assert.Equal("0", Query(Exg, "OUTP?"));
            }
        }

        [Fact]
        public void Release_RecallSavedState_RestoresStateOfConnect()
        {
            CompatibleSource source = Reset(Smr);
            Query(Smr, "FREQ 1e9");
            using (RSSMRDriver driver = new RSSMRDriver(source))
            {
                driver.SetupCw(new SetupCwData() { Frequency = 2e9, Amplitude = -10, RfOutputOn = true }, false, false);
                driver.Release(true, true);
            }
            // 1 GHz was set before connecting and the preset output is off, so this shows Release
            // with recall restores the state saved at connect, not the 2 GHz setup.
            Assert.Equal("1000000000 0", Query(Smr, "FREQ?") + " " + Query(Smr, "OUTP?"));
        }

        [Fact]
        public void Dispose_ClosesSession()
        {
            SimulatedInstrument instrument = SimulatedInstrument.Find(Mxg);
            // Without using, Dispose alone must bring the count of open sessions back to 0.
            new EsgPsgMxgSourceDriver(Reset(Mxg)).Dispose();

            Assert.Equal(0, instrument.OpenSessions);
        }

        [Fact]
        public void CalSourceDriver_TakesCatalogueAndKeepsGivenSetups()
        {
            // The driver is built from the catalogue entry alone, with no instrument behind it.
            using (CalSourceDriver driver = new CalSourceDriver(SourceInfoUtility.CompatibleSources.Single(source => source.Model == "N5182A")))
            {
                SetupCwData cw = new SetupCwData() { Frequency = 1e9, Amplitude = -10 };
                SetupStepSweepData stepSweep = new SetupStepSweepData() { FrequencyStart = 1e9, FrequencyStop = 2e9, NumberPoints = 3 };
                SetupListSweepData listSweep = new SetupListSweepData() { Frequency = new[] { 1e9 }, Amplitude = new[] { -10.0 } };

                Assert.Equal(6e9, driver.SourceCapability.FrequencyMaximum);
                SetupCwData cwCopy = driver.SetupCw(cw, false, true);
                Assert.Equal(cw, cwCopy);
                // The driver returns an equal copy, not the given object.
                Assert.NotSame(cw, cwCopy);
                Assert.Equal(stepSweep, driver.SetupStepSweep(stepSweep, false, true));
                Assert.Equal(listSweep, driver.SetupListSweep(listSweep, false, true));
                Assert.Equal(-1, driver.CurrentPoint);
                Assert.Equal(0.00045, driver.GetSettleTimePerPointSecs(SourceTriggerSource.External));
            }
        }

        [Fact]
        public void SetupListSweepData_ComparesListsByValueAndClonesThem()
        {
            SetupListSweepData setup = new SetupListSweepData() { Frequency = new[] { 1e9, 2e9 }, Amplitude = new[] { -10.0, -20.0 } };
            SetupListSweepData copy = (SetupListSweepData)setup.Clone();

            Assert.True(setup == copy);
            // The clone has its own arrays, so changing the copy's frequency leaves the original
            // at 2 GHz and the two are no longer equal.
            copy.Frequency[1] = 3e9;
            Assert.Equal(2e9, setup.Frequency[1]);
            Assert.True(setup != copy);
            Assert.False(setup == null);
        }

        /// <summary>
        /// Sends a command to an instrument, and reads the reply to a query
        /// </summary>
        private static string Query(string address, string command)
        {
            SimulatedInstrument instrument = SimulatedInstrument.Find(address);
            instrument.Write(command);
            // Any command that contains '?' is read as a query; if the simulator left no reply,
            // for example for an unknown header, Read throws.
            return command.Contains("?") ? instrument.Read() : null;
        }

        /// <summary>
        /// Presets an instrument and finds the approved source there, as a caller does
        /// </summary>
        private static CompatibleSource Reset(string address)
        {
            // *RST brings back preset settings and point 0, and *CLS clears errors and event
            // registers left by earlier tests; states saved with *SAV are kept.
            Query(address, "*RST");
            Query(address, "*CLS");
            return SourceInfoUtility.CheckCompatibleSource(address);
        }

        private static BaseSourceDriver CreateDriver(CompatibleSource source)
        {
            // Only the exact maker text Rohde&Schwarz selects the SMR driver; every other source
            // gets the ESG/PSG/MXG driver.
            return source.Manufacturer == "Rohde&Schwarz" ? new RSSMRDriver(source) : new EsgPsgMxgSourceDriver(source);
        }
    }
}
