/*
 * Tests for the source catalogue in SourceInfoUtility and for the preview helpers in
 * BaseSourceDriver. They read the static SourcesInfo catalogue and check how it splits into
 * visible and hidden sources. They round-trip the catalogue through an XML file and a capability
 * through DataContractSerializer, and scan the GPIB, LAN and USB buses for instruments. The
 * settle-time and attenuator-warning helpers are checked by model and options. Test
 * parallelization is turned off for the whole assembly, so these tests run one after another.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Agilent.SAPhysics.ExternalSourceDriver;
using Agilent.SAPhysics.SourceControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExternalSourceDriver.Tests
{
    /// <summary>
    /// The catalogue of approved sources and the discovery of sources on the simulated bus
    /// </summary>
    public class SourceInfoUtilityTests
    {
        /// <summary>
        /// Exactly one catalogue entry, M929063007, is hidden. CompatibleSources must equal the
        /// visible entries in catalogue order, and AllCompatibleSources must equal every entry in
        /// that order, because Assert.Equal on sequences also compares order.
        /// </summary>
        [Fact]
        public void CompatibleSources_ListVisibleSources_AllCompatibleSourcesAddHidden()
        {
            SourceInfo[] sources = SourceInfoUtility.SourcesInfo;
            string[] hidden = sources.Where(source => source.Hidden).Select(source => source.Model).ToArray();

            Assert.Equal(new[] { "M929063007" }, hidden);
            Assert.Equal(sources.Where(source => !source.Hidden).Select(source => source.Model), SourceInfoUtility.CompatibleSources.Select(source => source.Model));
            Assert.Equal(sources.Select(source => source.Model), SourceInfoUtility.AllCompatibleSources.Select(source => source.Model));
            // each catalogued model has its parameters in the driver table
            Assert.All(SourceInfoUtility.AllCompatibleSources, source => Assert.NotEqual(0.0, BaseSourceDriver.PreviewSettleTimePerPointSecs(source, SourceTriggerSource.None)));
        }

        /// <summary>
        /// For a catalogued model the capability wraps the very CompatibleSource instance passed
        /// in, which Assert.Same checks by reference. A model missing from the catalogue gives
        /// null.
        /// </summary>
        [Fact]
        public void GetSourceCapability_GivesCatalogueEntry_NullForUncataloguedSource()
        {
            CompatibleSource smr = SourceInfoUtility.CompatibleSources.Single(source => source.Model == "SMR40");
            SourceCapability capability = SourceInfoUtility.GetSourceCapability(smr);

            Assert.Same(smr, capability.CompatibleSource);
            // The four SMR40 limits are compared together as one array: 1e9 to 40e9 for frequency
            // and -130 to 11 for amplitude.
            Assert.Equal(new[] { 1e9, 40e9, -130, 11 }, new[] { capability.FrequencyMinimum, capability.FrequencyMaximum, capability.AmplitudeMinimum, capability.AmplitudeMaximum });
            Assert.True(capability.ListSweepCapable);
            Assert.False(capability.BusTriggerCapable);
            // 33220A is not in the catalogue, so this source is built with the short constructor
            // and no interface types.
            Assert.Null(SourceInfoUtility.GetSourceCapability(new CompatibleSource("Agilent Technologies", "33220A", "Function generator", new VisaInterfaceType[0])));
        }

        [Fact]
        public void WriteXmlFileThenReadXmlFile_GivesSameSources()
        {
            // GetTempFileName creates an empty file, and the finally block deletes it even when an
            // assertion fails.
            string file = Path.GetTempFileName();
            try
            {
                SourceInfoUtility.WriteXmlFile(SourceInfoUtility.SourcesInfo, file);
                SourceInfo[] read = SourceInfoUtility.ReadXmlFile(file);

                // Entries are compared through Describe strings, so every listed field must
                // survive the XML round trip, in the same order.
                Assert.Equal(SourceInfoUtility.SourcesInfo.Select(Describe), read.Select(Describe));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ScanSources_FindApprovedInstrumentsOnTheirBus()
        {
            // ScanSources finds five models across all buses. The models are sorted before
            // comparing, so the order of the scan is not tested.
            CompatibleSource[] sources = SourceInfoUtility.ScanSources;

            Assert.Equal(new[] { "N5172B", "N5181B", "N5182A", "N5183A", "SMR40" }, sources.Select(source => source.Model).OrderBy(model => model));
            CompatibleSource mxg = sources.Single(source => source.Model == "N5182A");
            // Address, serial number, options and interface types are joined with '|' so that one
            // assertion checks all four.
            Assert.Equal("GPIB0::19::INSTR|MY47070123|UNZ,UNT,1EA,506,651,652,654|NI_GPIB",
                string.Join("|", mxg.VisaAddress, mxg.SerialNumber, mxg.Options, string.Join(",", mxg.VisaInterfaceTypes)));
            // The per-bus scans split the five models: three on GPIB, one on LAN and one on USB.
            Assert.Equal(new[] { "N5182A", "N5183A", "SMR40" }, SourceInfoUtility.ScanGpibSources().Select(source => source.Model).OrderBy(model => model));
            CompatibleSource lan = Assert.Single(SourceInfoUtility.ScanLanSources());
            Assert.Equal("N5172B TCPIP0::127.0.0.1::inst0::INSTR MY53050456 NI_TCPIP", string.Join(" ", lan.Model, lan.VisaAddress, lan.SerialNumber, lan.VisaInterfaceTypes[0]));
            Assert.Equal("N5181B", Assert.Single(SourceInfoUtility.ScanUSBSources()).Model);
        }

        [Fact]
        public void CheckCompatibleSource_GivesApprovedSourceAtAddress()
        {
            // A GPIB address with an approved instrument yields its manufacturer, serial, options
            // and interface type as read from the instrument.
            CompatibleSource smr = SourceInfoUtility.CheckCompatibleSource("GPIB0::28::INSTR");

            Assert.Equal("Rohde&Schwarz SMR40 835346/012 B11,B15 NI_GPIB", string.Join(" ", smr.Manufacturer, smr.Model, smr.SerialNumber, smr.Options, smr.VisaInterfaceTypes[0]));
        }

        [Theory]
        [InlineData("USB0::0x0957::0x0407::MY44012345::INSTR")]   // an instrument that is not approved
        [InlineData("GPIB0::5::INSTR")]                           // nothing there
        [InlineData("not a VISA address")]
        public void CheckCompatibleSource_NullWithoutApprovedSource(string address)
        {
            // An unapproved instrument, an empty address and a malformed string all give null
            // rather than an exception.
            Assert.Null(SourceInfoUtility.CheckCompatibleSource(address));
        }

        [Fact]
        public void PreviewSettleTimePerPointSecs_ByTriggerAndUNZ()
        {
            // E8257D: software and external trigger differ, no suppress-status support
            Assert.Equal(0.025, BaseSourceDriver.PreviewSettleTimePerPointSecs(Source("E8257D", "UNT"), SourceTriggerSource.None));
            // For E8257D an external trigger settles faster per point, 0.01 against 0.025 for
            // software triggering.
            Assert.Equal(0.01, BaseSourceDriver.PreviewSettleTimePerPointSecs(Source("E8257D", "UNT"), SourceTriggerSource.External));
            // N5182A supports suppress status: extra settling without UNZ
            Assert.Equal(0.00045 + 0.0045, BaseSourceDriver.PreviewSettleTimePerPointSecs(Source("N5182A", "UNT,1EA"), SourceTriggerSource.Bus), 10);
            // With UNZ in the options the extra settling is dropped.
            Assert.Equal(0.00045, BaseSourceDriver.PreviewSettleTimePerPointSecs(Source("N5182A", "UNZ,1EA"), SourceTriggerSource.Bus));
        }

        [Fact]
        public void PreviewMechAttenWarning_WhenAmplitudeChangeExceedsThreshold()
        {
            // Stepping from 0 to -30 is a 30 dB change, over the 25 dB threshold. Stepping from 0
            // to -20 is 20 dB, which is under it.
            Assert.True(BaseSourceDriver.PreviewMechAttenWarning(Source("N5183A", ""), 0, -30));     // threshold 25 dB
            Assert.False(BaseSourceDriver.PreviewMechAttenWarning(Source("N5183A", ""), 0, -20));
            // N5182A gives no warning even for a 60 dB change.
            Assert.False(BaseSourceDriver.PreviewMechAttenWarning(Source("N5182A", ""), 0, -60));    // no threshold
            // Equal start and end amplitudes mean no change, so no warning is given.
            Assert.False(BaseSourceDriver.NeedMechAttenWarning(25, -10, -10));
        }

        [Fact]
        public void SourceCapability_ThroughDataContractSerializer_KeepsEveryField()
        {
            SourceCapability capability = SourceInfoUtility.GetSourceCapability(Source("N5183A", "UNZ,1EA"));
            // SourceOptions is given a non-empty value so that the round-trip comparison covers
            // it.
            capability.SourceOptions = "UNZ,1EA";
            DataContractSerializer serializer = new DataContractSerializer(typeof(SourceCapability));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, capability);
                // The stream is rewound after writing; otherwise reading would start at its end.
                stream.Position = 0;
                SourceCapability read = (SourceCapability)serializer.ReadObject(stream);

                Assert.Equal(Describe(capability), Describe(read));
                // The nested CompatibleSource must come back with the address and serial set by
                // the Source helper.
                Assert.Equal("N5183A GPIB0::1::INSTR MY00000001 UNZ,1EA NI_GPIB", string.Join(" ", read.CompatibleSource.Model, read.CompatibleSource.VisaAddress,
                    read.CompatibleSource.SerialNumber, read.CompatibleSource.Options, read.CompatibleSource.VisaInterfaceTypes[0]));
            }
        }

        /// <summary>
        /// Only model and options vary. Model selects the catalogue and driver entries, and options
        /// carry UNZ for the settle-time cases. Manufacturer, GPIB interface, address and serial
        /// are fixed.
        /// </summary>
        private static CompatibleSource Source(string model, string options)
        {
            return new CompatibleSource("Agilent Technologies", model, "MXG", new[] { VisaInterfaceType.NI_GPIB }, "GPIB0::1::INSTR", "MY00000001", options);
        }

        /// <summary>
        /// Flattens a capability's fields into one '|'-joined string, so a failed comparison shows
        /// which value differs.
        /// </summary>
        private static string Describe(SourceCapability capability)
        {
            return string.Join("|", capability.FrequencyMinimum, capability.FrequencyMaximum, capability.FrequencyResolution, capability.AmplitudeMinimum,
                capability.AmplitudeMaximum, capability.AmplitudeResolution, capability.StepSweepCapable, capability.StepSweepPointsMaximum, capability.SweepReverseCapable,
                capability.StepSweepLogCapable, capability.ListSweepCapable, capability.ListSweepPointsMaximum, capability.BusTriggerCapable, capability.ExtTriggerCapable,
                capability.SourceOptions);
        }

        /// <summary>
        /// Flattens a catalogue entry's fields, with interface types comma-joined, for comparing
        /// entries written and read back.
        /// </summary>
        private static string Describe(SourceInfo source)
        {
            return string.Join("|", source.Manufacturer, source.Model, source.SourceType, string.Join(",", source.VisaInterfaceTypes), source.FreqMin, source.FreqMax,
                source.AmplMin, source.AmplMax, source.StepSweepPointsMax, source.ListSweepPointsMax, source.BusTrigger, source.Hidden);
        }
    }
}
