using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Represents Universal UTCTime and GeneralizedTime ASN.1 types.
    /// </summary>
    internal class Asn1Time : Asn1PrimitiveNode
    {
        private static readonly Regex Format = new Regex(@"^(\d{2}|\d{4})(\d{2})(\d{2})(\d{2})(\d{2})(\d{2})?(\.\d+)?(Z|[+-]\d{4})?$");

        /// <summary>
        /// Default constructor (required for resolving).
        /// </summary>
        public Asn1Time()
        {
        }

        /// <summary>
        /// Creates a time node in UTC: a UTCTime for the years 1950 to 2049, as RFC 5280 asks, else
        /// a GeneralizedTime.
        /// </summary>
        public Asn1Time(DateTime time)
            : base(Asn1Time.IsUtcTime(time) ? Asn1Type.UtcTime : Asn1Type.GeneralizedTime, Asn1Time.Encode(time))
        {
        }

        private static bool IsUtcTime(DateTime time)
        {
            int year = time.ToUniversalTime().Year;
            return year >= 1950 && year < 2050;
        }

        private static byte[] Encode(DateTime time)
        {
            string format = Asn1Time.IsUtcTime(time) ? "yyMMddHHmmss'Z'" : "yyyyMMddHHmmss'Z'";
            return EncodingTools.ASCII.GetBytes(time.ToUniversalTime().ToString(format, CultureInfo.InvariantCulture));
        }

        public override void UH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            BerReader.V(Asn1Type.AnyTime, asn1Type, isConstructed);
            base.UH(asn1Type, isConstructed, depth);
        }

        /// <summary>
        /// Gets the time in local time. A GeneralizedTime without a zone is taken as local time.
        /// </summary>
        /// <exception cref="T:System.Security.Cryptography.CryptographicException">The contents
        /// are not a valid time.</exception>
        public DateTime ToDateTime()
        {
            string text = EncodingTools.ASCII.GetString(this.Contents, 0, this.Contents.Length);
            Match match = Format.Match(text);
            bool utcTime = this.NodeType == Asn1Type.UtcTime;
            if (!match.Success || match.Groups[1].Length != (utcTime ? 2 : 4) || utcTime && (match.Groups[7].Success || !match.Groups[8].Success))
            {
                throw new CryptographicException("Invalid ASN.1 time.");
            }

            int year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // UTCTime years 50 to 99 are 1950 to 1999; 00 to 49 are 2000 to 2049.
            if (utcTime)
            {
                year += year < 50 ? 2000 : 1900;
            }
            DateTime time;
            try
            {
                time = new DateTime(year, Asn1Time.Number(match, 2), Asn1Time.Number(match, 3), Asn1Time.Number(match, 4), Asn1Time.Number(match, 5), Asn1Time.Number(match, 6));
            }
            catch (ArgumentOutOfRangeException e)
            {
                throw new CryptographicException("Invalid ASN.1 time.", e);
            }
            if (match.Groups[7].Success)
            {
                time = time.AddTicks((long)(double.Parse("0" + match.Groups[7].Value, CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
            }

            string zone = match.Groups[8].Value;
            if (zone.Length == 0)
            {
                return DateTime.SpecifyKind(time, DateTimeKind.Local);
            }
            if (zone != "Z")
            {
                // The time is local to the zone +hhmm or -hhmm, so the offset is taken off.
                TimeSpan offset = new TimeSpan(int.Parse(zone.Substring(1, 2), CultureInfo.InvariantCulture), int.Parse(zone.Substring(3, 2), CultureInfo.InvariantCulture), 0);
                time = zone[0] == '+' ? time - offset : time + offset;
            }
            return DateTime.SpecifyKind(time, DateTimeKind.Utc).ToLocalTime();
        }

        private static int Number(Match match, int group)
        {
            return match.Groups[group].Success ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
        }
    }
}
