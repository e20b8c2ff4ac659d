/*
 * Reads a CW frequency and power from the two command-line arguments and finds the sources that
 * SourceInfoUtility.ScanSources reports. For each source it opens a driver chosen by manufacturer,
 * applies the CW setup, prints the values the driver returns and releases the instrument. An error
 * on one source is printed and the loop moves on to the next, so one failing instrument does not
 * stop the rest.
 */
using System;
using System.Globalization;
using Agilent.SAPhysics.ExternalSourceDriver;
using Agilent.SAPhysics.SourceControl;

namespace ExternalSourceDriverExample
{
    /// <summary>
    /// Does a caller's part: scans the bus for approved sources, sets each up for CW and releases it to local
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly two arguments are required; any other count prints the usage line and
            // returns 1, the only nonzero code Main returns.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- <frequency Hz> <power dBm>");
                return 1;
            }
            // InvariantCulture makes the decimal point a dot on any machine locale, so "1.5e9"
            // parses the same everywhere; text that is not a number throws out of Main before any
            // scan.
            SetupCwData setupCwData = new SetupCwData()
            {
                Frequency = double.Parse(args[0], CultureInfo.InvariantCulture),
                Amplitude = double.Parse(args[1], CultureInfo.InvariantCulture),
                RfOutputOn = true
            };

            CompatibleSource[] sources = SourceInfoUtility.ScanSources;
            // A null scan result counts as no sources and still exits with 0.
            if (sources == null)
            {
                Console.WriteLine("No approved source found");
                return 0;
            }
            foreach (CompatibleSource source in sources)
            {
                Console.WriteLine("{0} {1} at {2}, serial number {3}, options {4}",
                    source.Manufacturer, source.Model, source.VisaAddress, source.SerialNumber, source.Options);
                try
                {
                    // The using block disposes the driver even when SetupCw or Release throws; the
                    // cast gives both branches of the conditional the type BaseSourceDriver.
                    using (BaseSourceDriver driver = source.Manufacturer == "Rohde&Schwarz"
                        ? (BaseSourceDriver)new RSSMRDriver(source) : new EsgPsgMxgSourceDriver(source))
                    {
                        // The setup returned by the driver is printed, not setupCwData, so the
                        // output shows what the driver reports.
                        SetupCwData actual = driver.SetupCw(setupCwData, false, true);
                        Console.WriteLine("  CW read back: {0} Hz, {1} dBm", actual.Frequency, actual.Amplitude);
                        driver.Release(true, false);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is printed, and the loop continues with the next source.
                    Console.WriteLine("  " + ex.Message);
                }
            }
            return 0;
        }
    }
}
