/*
 * Checks that CompactSBSRecord.FromSBSRecord turns a 22-field SBS line into a 16-field compact
 * record, or returns null for a line it cannot parse. The expected strings show fields 3, 4 and 6
 * and the four date and time fields giving way to one timestamp field before the hex ID. They also
 * show the hex ID upper-cased, the callsign trimmed, and altitude, speed and track cut to whole
 * numbers, so 37025.9 gives 37025 and 64.9 gives 64.
 */
using System;
using Xunit;

namespace SBSSender.Tests
{
    public class CompactSBSRecordTests
    {
        /// <summary>
        /// Generated date and time, then logged date and time, which fill fields 7 to 10 of each
        /// line below.
        /// </summary>
        private const string Times = "2015/06/05,04:01:21.918,2015/06/05,04:01:21.931";

        [Theory]
        [InlineData("MSG,1,111,11111,4840d6,111111," + Times + ",KLM1023 ,,,,,,,,,,,0", "MSG,1,,4840D6,KLM1023,,,,,,,,,,,0")]
        [InlineData("MSG,3,1,1,40621D,1," + Times + ",,37025.9,,,51.72131,-0.33721,,,0,1,0,0", "MSG,3,,40621D,,37025,,,51.72131,-0.33721,,,0,1,0,0")]
        [InlineData("MSG,4,1,1,485020,1," + Times + ",,,386.6,64.9,,,-1536,,,,,", "MSG,4,,485020,,,386,64,,,-1536,,,,,")]
        [InlineData("MSG,6,1,1,4840D6,1," + Times + ",,,,,,,,7777,1,0,1,0", "MSG,6,,4840D6,,,,,,,,7777,1,0,1,0")]
        public void SBSLinesBecomeCompactRecords(string line, string expected)
        {
            Assert.Equal(expected, CompactSBSRecord.FromSBSRecord(line).ToString());
        }

        [Fact]
        public void TimestampIsTheLoggedTimeInUnixSeconds()
        {
            // Built from the logged pair in fields 9 and 10, not from the generated date a day
            // earlier, and read as local time; the .931 milliseconds drop out because the value is
            // in whole seconds.
            long expected = new DateTimeOffset(new DateTime(2026, 12, 11, 4, 1, 21, DateTimeKind.Local)).ToUnixTimeSeconds();
            CompactSBSRecord record = CompactSBSRecord.FromSBSRecord("MSG,8,1,1,4840D6,1,2026/12/10,04:01:21.918,2026/12/11,04:01:21.931,,,,,,,,,,,,");
            Assert.Equal("MSG,8," + expected + ",4840D6,,,,,,,,,,,,", record.ToString());
        }

        /// <summary>
        /// The cases are a line that stops after the callsign, a type other than MSG, a non-hex ID,
        /// a logged date written with dashes, and an altitude holding a letter.
        /// </summary>
        [Theory]
        [InlineData("MSG,1,1,1,4840D6,1," + Times + ",KLM1023")]
        [InlineData("SEL,1,1,1,4840D6,1," + Times + ",,,,,,,,,,,,")]
        [InlineData("MSG,1,1,1,ZZZZZZ,1," + Times + ",,,,,,,,,,,,")]
        [InlineData("MSG,1,1,1,4840D6,1,2015/06/05,04:01:21.918,2015-06-05,04:01:21.931,,,,,,,,,,,,")]
        [InlineData("MSG,3,1,1,4840D6,1," + Times + ",,37O25,,,,,,,,,,")]
        public void UnparseableLinesGiveNull(string line)
        {
            Assert.Null(CompactSBSRecord.FromSBSRecord(line));
        }
    }
}
