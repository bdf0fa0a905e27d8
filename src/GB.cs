namespace Rebex {
    using System;

    /// <summary>
    /// Contains basic string manipulation and conversion operations.
    /// </summary>
    internal static class GB {

        /// <summary>
        /// Returns the index within this string of the last occurrence of the specified Unicode character.
        /// </summary>
        /// <param name="str">The string</param>
        /// <param name="ch">A Unicode character to seek.</param>
        /// <returns>The index position of the last occurrence of the character, or -1 if the character does not occur in this string.</returns> 
        public static int A(string str, char ch) {
            // Throws ArgumentNullException naming the parameter instead of a
            // NullReferenceException from the call below.
            if (str == null) {
                throw new ArgumentNullException("str", "String cannot be null.");
            }
            return str.LastIndexOf(ch);
        }

        public static int B(string str, params char[] chars) {
            if (str == null) {
                throw new ArgumentNullException("str", "String cannot be null.");
            }
            // A null chars array throws ArgumentNullException from LastIndexOfAny.
            return str.LastIndexOfAny(chars);
        }

        public static int C(string str, params char[] chars) {
            if (str == null) {
                throw new ArgumentNullException("str", "String cannot be null.");
            }
            return str.IndexOfAny(chars);
        }

        /// <summary>
        /// Determines whether a specified substring occurs within this string.
        /// </summary>
        /// <param name="str">The string</param>
        /// <param name="substr">The string to seek.</param>
        /// <returns>true if the value parameter occurs within this string, or if value is the empty string (""); otherwise, false.</returns>
        public static bool D(string str, string substr) {
            if (str == null) {
                throw new ArgumentNullException("str", "String cannot be null.");
            }
            // A null substr throws ArgumentNullException from String.Contains; an empty one
            // returns true.
            return str.Contains(substr);
        }

        /// <summary>
        /// Replaces all occurrences of a specified string in the current string with another specified string.
        /// </summary>
        /// <param name="str">The string</param>
        /// <param name="oldValue">The string to be replaced.</param>
        /// <param name="newValue">The string to replace all occurrences of oldValue.</param>
        /// <returns>A string that is equivalent to this instance except that all instances of oldValue are replaced with newValue.</returns>
        public static string I(string str, string oldValue, string newValue) {
            if (str == null) {
                throw new ArgumentNullException("str", "String cannot be null.");
            }
            // An empty oldValue throws ArgumentException; a null newValue removes every
            // occurrence.
            return str.Replace(oldValue, newValue);
        }

        /// <summary>
        /// Converts a hexadecimal string to an array of bytes.
        /// </summary>
        /// <param name="data">The string containing the value to convert - ubyte1:ubyte2:ubyte3.</param>
        /// <returns>An array of 8-bit unsigned integers that is equivalent to the hex string.</returns>
        public static byte[] L(string data) {
            if (data == null) {
                throw new ArgumentNullException("data", "String cannot be null.");
            }
            if (data.Length == 0) {
                return new byte[0];
            }
            // Expects exactly 3n-1 characters, e.g. "ab:cd:ef" is 8 long, giving 8/3+1 = 3 bytes.
            // Any other length, such as a trailing separator, makes Substring throw
            // ArgumentOutOfRangeException.
            byte[] bytes = new byte[data.Length / 3 + 1];
            int index = 0;
            int pos = 0;
            while (index < bytes.Length) {
                // Only the two digits at each step of 3 are read; the separator character between
                // them is never checked. A non-hex pair throws FormatException.
                bytes[index] = Convert.ToByte(data.Substring(pos, 2), 16);
                index++;
                pos += 3;
            }
            return bytes;
        }

        /// <summary>
        /// Converts a hexadecimal string to an array of bytes.
        /// </summary>
        /// <param name="data">The string containing the value to convert - ubyte1ubyte2ubyte3.</param>
        /// <returns>An array of 8-bit unsigned integers that is equivalent to the hex string.</returns>
        public static byte[] M(string data) {
            if (data == null) {
                throw new ArgumentNullException("data", "String cannot be null.");
            }
            if (data.Length == 0) {
                return new byte[0];
            }
            // An odd length silently drops the last character, e.g. "abc" yields the single byte
            // 0xab.
            byte[] bytes = new byte[data.Length / 2];
            int index = 0;
            int pos = 0;
            while (index < bytes.Length) {
                bytes[index] = Convert.ToByte(data.Substring(pos, 2), 16);
                index++;
                pos += 2;
            }
            return bytes;
        }

        /// <summary>
        /// Converts string to 32-bit signed integer.
        /// </summary>
        /// <param name="str">The string to convert - [ws][sign]digits[ws].</param>
        /// <param name="value">When this method returns, contains 32-bit signed integer equivalent to the number contained in str. This parameter is passed uninitialized.</param>
        /// <returns>true if str was converted successfully; otherwise, false.</returns>
        public static bool N(string str, out int value) {
            // Uses the current culture; null or out-of-range input returns false with value 0.
            return Int32.TryParse(str, out value);
        }

        /// <summary>
        /// Converts string to 64-bit signed integer.
        /// </summary>
        /// <param name="str">The string to convert - [ws][sign]digits[ws].</param>
        /// <param name="value">When this method returns, contains 64-bit signed integer equivalent to the number contained in str. This parameter is passed uninitialized.</param>
        /// <returns>true if str was converted successfully; otherwise, false.</returns>
        public static bool O(string str, out long value) {
            return Int64.TryParse(str, out value);
        }

        /// <summary>
        /// Converts string to DateTime.
        /// </summary>
        /// <param name="str">The string to convert - format must contain a date and/or time value in a format that is recognized by the DateTime.Parse method.</param>
        /// <param name="value">When this method returns, contains DateTime equivalent to the parsed string contained in str.</param>
        /// <returns>true if str was converted successfully; otherwise, false.</returns>
        public static bool Q(string str, out DateTime value) {
            // Uses the current culture, so the accepted formats vary by machine; on failure value
            // is DateTime.MinValue.
            return DateTime.TryParse(str, out value);
        }

        /// <summary>
        /// Converts a hexadecimal string to 8-bit unsigned integer.
        /// </summary>
        /// <param name="str">The string to convert.</param>
        /// <param name="value">When this method returns, contains 8-bit unsigned integer equivalent to the number contained in str. This parameter is passed uninitialized.</param>
        /// <returns>true if str was converted successfully; otherwise, false.</returns>
        public static bool R(string str, out byte value) {
            // A null str throws NullReferenceException here rather than returning false.
            for (int i = 0; i < str.Length; i++) {
                char ch = str[i];
                // Rejects every character that is not a hex digit before parsing. An empty string
                // passes this loop and fails in TryParse.
                if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'f') && (ch < 'A' || ch > 'F')) {
                    value = default(byte);
                    return false;
                }
            }
            // More than two significant digits overflows and returns false, e.g. "100" is 256;
            // leading zeros as in "0FF" still parse.
            return Byte.TryParse(str, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}
