/*
 * Tests Program.Settings: Parse reading command-line parameters, and the settings-file path
 * through -settings and GetFromFile. The tests show parameter names matched without regard to
 * case. Parse returns false for an unknown name, a missing value or a non-numeric value. A
 * settings file's non-blank lines join the other parameters.
 */
using System.IO;
using Xunit;

namespace SBSSender.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ParseTakesEachParameterWhateverItsCase()
        {
            Program.Settings settings = new Program.Settings();
            // Flags such as -Quiet and -NOTIME take no value, while each other name takes the next
            // token as its value.
            Assert.True(settings.Parse("-SBSADDRESS source.local -sbsport 31003 -FlightHubAddress hub.local -flightHubPort 5003 -stationId 42 -Quiet -NOTIME".Split(' ')));
            Assert.Equal("source.local", settings.sbsSourceHost);
            Assert.Equal(31003, settings.sbsSourcePort);
            Assert.Equal("hub.local", settings.flightHubHost);
            Assert.Equal(5003, settings.flightHubPort);
            Assert.Equal(42u, settings.StationId);
            Assert.True(settings.Quiet);
            Assert.True(settings.NoTimestamp);
        }

        /// <summary>
        /// Each case either stops before its value or gives a non-number where a number is
        /// expected; -? also makes Parse return false.
        /// </summary>
        [Theory]
        [InlineData("-?")]
        [InlineData("-unknown")]
        [InlineData("-sbsAddress")]
        [InlineData("-sbsPort x")]
        [InlineData("-flightHubAddress")]
        [InlineData("-flightHubPort x")]
        [InlineData("-stationId x")]
        [InlineData("-settings")]
        public void ParseRefusesUnknownParametersAndMissingOrBadValues(string args)
        {
            Assert.False(new Program.Settings().Parse(args.Split(' '), true));
        }

        [Fact]
        public void SettingsFileLinesJoinIntoParametersPastBlankLines()
        {
            string file = Path.GetTempFileName();
            // Blank lines come before, between and after the two settings. Passing -quiet after
            // the file name checks that parsing goes on past the file.
            File.WriteAllText(file, "\n-stationId 7\n\n-sbsPort 31003\n");
            try
            {
                Program.Settings settings = new Program.Settings();
                Assert.True(settings.Parse(new[] { "-settings", file, "-quiet" }, true));
                Assert.Equal(7u, settings.StationId);
                Assert.Equal(31003, settings.sbsSourcePort);
                Assert.True(settings.Quiet);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void MissingSettingsFileIsRefused()
        {
            // A path that is not expected to exist in the temp folder; GetFromFile reports it by
            // returning false.
            Assert.False(new Program.Settings().GetFromFile(Path.Combine(Path.GetTempPath(), "no-such-sbssender.config")));
        }
    }
}
