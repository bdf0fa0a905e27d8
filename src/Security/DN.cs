/*
 * Turns a DER-encoded distinguished name into readable text, and also finds double-quoted spans in
 * a string. Format has BerReader decode the bytes into an RDN sequence. It joins the RDNs with ",
 * " and the attributes inside one RDN with " + ", and writes each attribute as name=value. A value
 * is written as '#' plus hex when its type name carries the "OID." prefix or it cannot be read as
 * a character string; otherwise it is quoted when needed. QuotedSection works on its own: Find
 * gives the first quoted span from a start index, and Next continues the search just past that
 * span's closing quote.
 */
using System;
using System.Text;

namespace Rebex.Security {
    class QuotedStringException : Exception {
        public QuotedStringException(string message)
            : base(message) {
        }
        public QuotedStringException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
    class QuotedSection {
        int start;
        int end;
        public QuotedSection() {
        }
        public static QuotedSection Find(string text, int startIndex) {
            int openingQuote = FindQuote(text, startIndex);
            if (openingQuote < 0) {
                return null;
            }
            QuotedSection section = new QuotedSection();
            section.start = openingQuote;
            section.end = FindQuote(text, openingQuote + 1);
            // FindQuote searches only from openingQuote + 1, so it returns either a later index or
            // -1, and end is never greater than start only when no closing quote exists.
            if (section.end > section.start) {
                return section;
            }
            throw new QuotedStringException("Provided data string is not in correct format, unclosed string quotes found.");
        }
        static int FindQuote(string text, int startIndex) {
            if (startIndex >= text.Length) {
                return -1;
            }
            int index = startIndex;
            do {
                index = text.IndexOf('"', index);
                // A quote is returned when it is at index 0 (even if doubled), when it is the last
                // character and not escaped, or when it is neither doubled nor escaped. For a""b"
                // the doubled pair at 1 is skipped by two, then the quote at 4 is returned.
                if (index < 0 || index == 0 || index == text.Length - 1 && !IsEscaped(text, index) || !IsDoubled(text, index) && !IsEscaped(text, index)) {
                    return index;
                }
                // An escaped quote is skipped by one character and a doubled pair by two, so the
                // second quote of a pair is never taken as a closing quote.
                if (IsEscaped(text, index)) {
                    index++;
                }
                else {
                    index += 2;
                }
            } while (index < text.Length);
            return -1;
        }
        static bool IsEscaped(string text, int index) {
            int previous = index - 1;
            if (previous >= 0) {
                return text[previous] == '\\';
            }
            return false;
        }
        static bool IsDoubled(string text, int index) {
            int next = index + 1;
            if (next < text.Length) {
                return text[next] == '"';
            }
            return false;
        }
        public bool Contains(int index) {
            // Both ends are inclusive, so the opening and closing quote positions count as inside
            // the section.
            return this.start <= index && !(index > this.end);
        }
        public bool EndsBefore(int index) {
            return this.end < index;
        }
        public QuotedSection Next(string text) {
            return Find(text, this.end + 1);
        }
    }
    class DistinguishedNameFormatter {
        const string OidPrefix = "OID.";
        const string ValueAssignment = "=";
        const string RdnSeparator = ", ";
        const string AttributeSeparator = " + ";
        public DistinguishedNameFormatter() {
        }
        public static string Format(byte[] data) {
            // Null or empty input gives an empty string and is never decoded.
            if (data == null || data.Length == 0) {
                return string.Empty;
            }
            Rebex.Security.Cryptography.Pkcs.RdnSequence name = new Rebex.Security.Cryptography.Pkcs.RdnSequence();
            Rebex.Security.Cryptography.Pkcs.BerReader.T(name, data);
            StringBuilder builder = new StringBuilder();
            bool first = true;
            // The RDNs are walked from last to first, so the text lists them in the reverse of
            // their encoded order.
            for (int index = name.Count - 1; index >= 0; index--) {
                if (first) {
                    first = false;
                }
                else {
                    builder.Append(RdnSeparator);
                }
                builder.Append(FormatRdn(name[index]));
            }
            return builder.ToString();
        }
        static string FormatRdn(Rebex.Security.Cryptography.Pkcs.RelativeDistinguishedName rdn) {
            // An RDN with no attributes would produce an empty part of the name, so it is
            // rejected.
            if (rdn.Count == 0) {
                throw new DistinguishedNameException("Distinguished name in binary format is not correct. Missing 'Attribute Type and Value' part in Relative Distinguished Name.");
            }
            string separator = AttributeSeparator;
            StringBuilder builder = new StringBuilder();
            bool first = true;
            int index = 0;
            while (index < rdn.Count) {
                if (first) {
                    first = false;
                }
                else {
                    builder.Append(separator);
                }
                builder.Append(FormatAttribute(rdn[index]));
                index++;
            }
            return builder.ToString();
        }
        static string FormatAttribute(Rebex.Security.Cryptography.Pkcs.AttributeTypeAndValue attribute) {
            StringBuilder builder = new StringBuilder();
            AttributeTypeName oid = AttributeTypeName.O(attribute.SI.Value);
            builder.Append(oid.FriendlyName);
            builder.Append("=");
            // The test is case-insensitive and matches "OID." anywhere in the friendly name; for
            // such types the raw value bytes are written instead of a decoded string.
            if (oid.FriendlyName.IndexOf(OidPrefix, StringComparison.OrdinalIgnoreCase) >= 0) {
                AppendHex(attribute, builder);
            }
            else {
                string value = Rebex.Security.Cryptography.Pkcs.Asn1CharacterString.Read(attribute.L).Value;
                if (value == null) {
                    AppendHex(attribute, builder);
                }
                else {
                    builder.Append(QuoteIfNeeded(value));
                }
            }
            return builder.ToString();
        }
        static void AppendHex(Rebex.Security.Cryptography.Pkcs.AttributeTypeAndValue attribute, StringBuilder builder) {
            builder.Append('#');
            // BitConverter gives "0A-1B" for bytes 0x0A and 0x1B; removing the dashes yields
            // #0A1B.
            builder.Append(BitConverter.ToString(attribute.L).Replace("-", ""));
        }
        static string QuoteIfNeeded(string value) {
            bool needsQuotes = false;
            int index = 0;
            while (index < value.Length) {
                char character = value[index];
                // Only a double quote, a comma or a backslash triggers quoting; other characters
                // such as '+' or '=' are left as they are.
                if (character == '"' || (character == ',' || character == '\\')) {
                    needsQuotes = true;
                }
                index++;
            }
            if (needsQuotes) {
                // Inner quotes are doubled, so a"b becomes "a""b" and a,b becomes "a,b".
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }
    }
    class DistinguishedNameException : Exception {
        public DistinguishedNameException(string message)
            : base(message) {
        }
        public DistinguishedNameException(string message, Exception innerException)
            : base(message, innerException) {
        }
    }
}
