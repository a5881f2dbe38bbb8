/*
 * Parses one comma-separated MSG line into a compact record and writes it back out as a shorter
 * MSG line. FromSBSRecord splits the line and requires at least 22 fields. It reads the message
 * type, the hex address, and a date plus time converted to UNIX seconds in UTC, then the optional
 * flight fields. It returns null as soon as any present field fails to parse. ToString writes the
 * kept fields in a fixed order, optionally prefixed by [msgSource], and leaves a field empty when
 * its value is absent. Output and most numeric parsing use the invariant culture.
 */
using System;
using System.Text;
using System.Globalization;

namespace SBSSender
{
    class CompactSBSRecord
    {
        /// <summary>
        /// When set, ToString prefixes the line with this value in brackets. FromSBSRecord does not
        /// set it.
        /// </summary>
        public uint? msgSource;     // can be null
        public uint msgType;
        public uint modeS;          // ICAO address

        /// <summary>
        /// Zero means no usable time, and ToString then leaves the field empty.
        /// </summary>
        public uint timestamp;       // UNIX seconds

        // optional
        public string callSign;
        /// <summary>
        /// Stored as parsed, but ToString writes altitude, groundSpeed and track truncated toward
        /// zero. For example, 37025.7 is written as 37025.
        /// </summary>
        public double? altitude;
        public double? groundSpeed;
        public double? track;
        public double? latitude;    // WGS84 decimal
        public double? longitude;   // WGS84 decimal
        public double? vRate;

        /// <summary>
        /// Parsed and written as a decimal integer, so a field such as 7777 is written back as
        /// 7777.
        /// </summary>
        public ushort? squawk;

        /// <summary>
        /// The four flags come from fields 18 to 21. Any nonzero integer becomes true, 0 becomes
        /// false, and an empty field stays null. They are written as 1, 0 or empty.
        /// </summary>
        public bool? alert;
        public bool? emergency;
        public bool? spi;

        public bool? isOnGround;

        public override string ToString()
        {
            StringBuilder ret = new StringBuilder(256);

            if (msgSource.HasValue)
            {
                ret.AppendFormat("[{0}]", msgSource.Value);
            }

            // Writes 15 comma-separated fields after MSG. The {2:X6} format pads the address to
            // six uppercase hex digits, so 0xABC is written as 000ABC.
            ret.AppendFormat(culture, "MSG,{0},{1},{2:X6},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12},{13},{14}",
                msgType,
                timestamp > 0 ? timestamp.ToString() : "",
                modeS,
                callSign ?? "",
                altitude.HasValue ? ((int)altitude.Value).ToString(culture) : "",
                groundSpeed.HasValue ? ((int)groundSpeed.Value).ToString(culture) : "",
                track.HasValue ? ((int)track.Value).ToString(culture) : "",
                latitude.HasValue ? latitude.Value.ToString(culture) : "",
                longitude.HasValue ? longitude.Value.ToString(culture) : "",
                vRate.HasValue ? vRate.Value.ToString(culture) : "",
                squawk.HasValue ? squawk.Value.ToString(culture) : "",
                alert.HasValue ? (alert.Value ? "1" : "0") : "",
                emergency.HasValue ? (emergency.Value ? "1" : "0") : "",
                spi.HasValue ? (spi.Value ? "1" : "0") : "",
                isOnGround.HasValue ? (isOnGround.Value ? "1" : "0") : "");

            return ret.ToString();
        }

        internal static readonly char[] sbsSeparator = new char[] { ',' };
        internal static readonly CultureInfo culture = CultureInfo.InvariantCulture;
        /// <summary>
        /// Subtracting this from a UTC time gives seconds since the UNIX epoch.
        /// </summary>
        internal static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// Two accepted layouts that differ only in the separator between minutes and seconds
        /// (colon or dot). The date and time fields are joined with a space before matching.
        /// </summary>
        internal static readonly string[] dateTimeFormats = new string[] { "yyyy/MM/dd HH:mm:ss.fff", "yyyy/MM/dd HH:mm.ss.fff" };

        public static CompactSBSRecord FromSBSRecord(string record)
        {
            // Returns null for this case and for every rejected line. SBSReceiver skips null
            // results.
            if (string.IsNullOrWhiteSpace(record))
            {
                return null;
            }

            string[] fields = record.Split(sbsSeparator);
            if (fields == null)
            {
                return null;
            }

            // At least 22 fields are needed because indexes up to 21 are read below. Extra
            // trailing fields are ignored.
            if (fields.Length < 22)
            {
                return null;
            }
            // MSG    1      111         11111 2015/06/05 04:01:21:918 2015/06/05 04:01:21:931 RYR4098  37025  386    064    51.72131  -0.33721 -1536  2250     0     0     0     0
            // MSG    8      256         11111 2015/06/05 04:01:17:338 2015/06/05 04:01:17:340
            // MSG    7      256         11111 2015/06/05 04:01:17:338 2015/06/05 04:01:17:306 7777                      1723
            // MSG    3      256         11111 2015/06/05 04:01:17:338 2015/06/05 04:01:17:340             15100   -584    51.08673  -1.85331           0     0     0     0     0
            // MSG    5      256         11111 2015/06/05 04:01:17:338 2015/06/05 04:01:17:328 787066 15100           2163
            //                                                                                         alt gs  trk     lat       lon     vs   squ   al    em    spi idf/gnd

            if (fields[0][0] != 'M' || fields[0][1] != 'S' || fields[0][2] != 'G')
            {
                return null;
            }

            CompactSBSRecord ret = new CompactSBSRecord();

            // An empty type field leaves msgType at 0 instead of rejecting the line. Text that
            // does not parse as a ushort, such as 70000, rejects the line.
            if (!string.IsNullOrWhiteSpace(fields[1]))
            {
                ushort x;
                if (!ushort.TryParse(fields[1], out x))
                {
                    return null;
                }
                ret.msgType = x;
            }

            // Field 4 holds the address in hex, so "ABC" gives 0xABC. Fields 2, 3, 5, 6 and 7 are
            // not read.
            if (!uint.TryParse(fields[4], NumberStyles.HexNumber, culture, out ret.modeS))
            {
                return null;
            }

            // Date from field 8 and time from field 9. A time before the cutoff in
            // TryParseDateTime still succeeds but leaves the timestamp at 0.
            if (!TryParseDateTime(fields[8], fields[9], out ret.timestamp))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(fields[10]))
            {
                ret.callSign = fields[10].Trim();
            }

            double temp;

            if (!string.IsNullOrWhiteSpace(fields[11]))
            {
                // Altitude may carry a leading sign. Ground speed and track below allow only a
                // decimal point, so a minus sign in either of them rejects the whole line.
                if (!double.TryParse(fields[11], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, culture, out temp))
                {
                    return null;
                }
                ret.altitude = temp;
            }

            if (!string.IsNullOrWhiteSpace(fields[12]))
            {
                if (!double.TryParse(fields[12], NumberStyles.AllowDecimalPoint, culture, out temp))
                {
                    return null;
                }
                ret.groundSpeed = temp;
            }

            if (!string.IsNullOrWhiteSpace(fields[13]))
            {
                if (!double.TryParse(fields[13], NumberStyles.AllowDecimalPoint, culture, out temp))
                {
                    return null;
                }
                ret.track = temp;
            }

            // Position is taken only when both coordinates are present. One without the other
            // leaves both null.
            if (!string.IsNullOrWhiteSpace(fields[14]) && !string.IsNullOrWhiteSpace(fields[15]))
            {
                if (!double.TryParse(fields[14], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, culture, out temp))
                {
                    return null;
                }
                ret.latitude = temp;

                if (!double.TryParse(fields[15], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, culture, out temp))
                {
                    return null;
                }
                ret.longitude = temp;
            }

            if (!string.IsNullOrWhiteSpace(fields[16]))
            {
                // Unlike the other fields, this parse uses the default number styles and the
                // current culture.
                if (!double.TryParse(fields[16], out temp))
                {
                    return null;
                }
                ret.vRate = temp;
            }

            if (!string.IsNullOrWhiteSpace(fields[17]))
            {
                ushort squawk;
                // Non-numeric text or a value above 65535 rejects the line.
                if (!ushort.TryParse(fields[17], out squawk))
                {
                    return null;
                }
                ret.squawk = squawk;
            }

            if (!string.IsNullOrWhiteSpace(fields[18]))
            {
                ushort x;
                if (!ushort.TryParse(fields[18], out x))
                {
                    return null;
                }
                ret.alert = x != 0;
            }

            if (!string.IsNullOrWhiteSpace(fields[19]))
            {
                ushort x;
                if (!ushort.TryParse(fields[19], out x))
                {
                    return null;
                }
                ret.emergency = x != 0;
            }

            if (!string.IsNullOrWhiteSpace(fields[20]))
            {
                ushort x;
                if (!ushort.TryParse(fields[20], out x))
                {
                    return null;
                }
                ret.spi = x != 0;
            }

            if (!string.IsNullOrWhiteSpace(fields[21]))
            {
                ushort x;
                if (!ushort.TryParse(fields[21], out x))
                {
                    return null;
                }
                ret.isOnGround = x != 0;
            }

            return ret;
        }

        public static uint AsUnix(DateTime time)
        {
            // Fractional seconds are truncated, so 90.9 seconds after the epoch gives 90.
            return (uint)(time - UnixEpoch).TotalSeconds;
        }

        protected static bool TryParseDateTime(string date, string time, out uint result)
        {
            result = 0U;

            DateTime localTime;
            // AssumeLocal reads the text as the machine's local time, and ToUniversalTime then
            // shifts it to UTC. The result therefore depends on the host's time zone setting.
            if (!DateTime.TryParseExact(date + " " + time, dateTimeFormats, culture, DateTimeStyles.AssumeLocal, out localTime))
            {
                return false;
            }

            result = AsUnix(localTime.ToUniversalTime());
            // An earlier time still counts as a successful parse, but with timestamp 0, which
            // ToString writes as an empty field.
            if (result < 1433548800)    // we don't like anything before 06/06/2015 00:00
            {
                result = 0;
            }
            return true;
        }
    }
}
