using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
    /// <summary>
    /// Represents Universal INTEGER ASN.1 type.
    /// </summary>
    internal class Asn1Integer : Asn1PrimitiveNode
    {
        /// <summary>
        /// Default constructor (required for resolving).
        /// </summary>
        public Asn1Integer()
        {
        }

        /// <summary>
        /// Creates a new instance of a Universal INTEGER node containing the integer
        /// <i>value</i>.
        /// </summary>
        /// <param name="value">A binary integer.</param>
        public Asn1Integer(int value)
            : base(Asn1Type.Integer, Asn1Integer.EncodeInt32(value))
        {
        }

        /// <summary>
        /// Creates a new instance of a Universal INTEGER node containing the binary
        /// integer <i>value</i>.
        /// </summary>
        /// <param name="value">A binary integer.</param>
        /// <exception cref="T:System.ArgumentNullException"><i>value</i> is a null reference
        /// (Nothing in Visual Basic).</exception>
        public Asn1Integer(byte[] value)
            : base(Asn1Type.Integer, Asn1Integer.CopyContents(value))
        {
        }

        public Asn1Integer(byte[] value, bool flag)
            : this(new MD(value, flag).XB(true))
        {
        }

        private static byte[] CopyContents(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            // Cloned so later changes to the caller's array do not alter the node.
            return (byte[])data.Clone();
        }

        private static byte[] EncodeInt32(int value)
        {
            return new MD(value).XB(true);
        }

        /// <summary>
        /// Signal node beginning.
        /// </summary>
        /// <param name="asn1Type">The type of the node.</param>
        /// <param name="isConstructed">Flag indicating whether the node is primitive or constructed.</param>
        /// <param name="depth">Depth.</param>
        public override void UH(Asn1Type asn1Type, bool isConstructed, int depth)
        {
            BerReader.V(Asn1Type.Integer, asn1Type, isConstructed);
            base.UH(asn1Type, isConstructed, depth);
        }

        /// <summary>
        /// Gets the integer's value.
        /// </summary>
        /// <returns>The value of the node converted to 32-bit binary integer.</returns>
        public int ToInt32()
        {
            return new MD(this.Contents, true).WB();
        }

        /// <summary>
        /// Reads a Universal INTEGER from buffer (as a root I.e. the same as in call to
        /// BerReader.T().
        /// </summary>
        /// <param name="der">The source DER encoded stream.</param>
        /// <returns>Created integer node.</returns>
        /// <exception cref="T:System.Security.Cryptography.CryptographicException">The data is not a valid DER encoding.
        /// - or - There is extra data after the DER-encoded data.</exception>
        public static Asn1Integer Read(byte[] der)
        {
            Asn1Integer node = new Asn1Integer();
            // der must not be null, since its Length is read before parsing. The whole array is
            // passed as the input range.
            BerReader.T(node, der, 0, der.Length);
            return node;
        }

        /// <summary>
        /// Determines how many bytes would be required to DER-encode a the binary integer in
        /// an array.
        /// </summary>
        /// <param name="source">The binary integer in an array.</param>
        /// <returns>The minimum number of bytes to encode a non-negative binary integer in an
        /// ASN.1 value, or zero if <i>source</i> is a null reference.</returns>
        public static int GetMinimalLength(byte[] source)
        {
            // Counts the bytes after the leading zeros. No sign byte is added: {0x00, 0x80} gives
            // 1, and {0x00, 0x00, 0x12, 0x34} gives 2.
            if (source == null)
            {
                return 0;
            }
            for (int index = 0; index < source.Length; index++)
            {
                if (source[index] != 0)
                {
                    int length = Math.Max(1, source.Length - index);
                    return length;
                }
            }
            // Empty or all-zero input still needs one byte to hold zero.
            return 1;
        }

        /// <summary>
        /// Copies a binary integer to a new array in its minimal unsigned form.
        /// </summary>
        /// <param name="source">The binary integer in an array.</param>
        /// <returns>A new array containing the minimally unsigned form of the specified binary
        /// integer, without leading zeroes.</returns>
        /// <exception cref="T:System.ArgumentNullException"><i>source</i> is a null reference
        /// (Nothing in Visual Basic).</exception>
        /// <remarks>
        /// This function can be used to convert the integer to minimally unsigned form by
        /// removing leading zeros.
        /// </remarks>
        public static byte[] ToMinimalUnsigned(byte[] source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            // Always returns a new array. Example: {0x00, 0x00, 0x05} becomes {0x05}.
            for (int index = 0; index < source.Length; index++)
            {
                if (source[index] != 0)
                {
                    int length = Math.Max(1, source.Length - index);
                    byte[] result = new byte[length];
                    Array.Copy(source, index, result, 0, length);
                    return result;
                }
            }
            // Empty or all-zero input becomes the single byte {0x00}.
            return new byte[1];
        }

        /// <summary>
        /// Copies a binary integer to a new array in its minimal unsigned form. Enforce
        /// minimum and maximum length. Enlarges the integer if it is too small and throws
        /// if it is too large.
        /// </summary>
        /// <param name="source">The binary integer in an array.</param>
        /// <param name="minLength">The minimum number of byte to contain the integer.</param>
        /// <param name="maxLength">The maximum number of bytes to contain the integer.</param>
        /// <returns>
        /// A new array containing the minimally unsigned form of the specified binary
        /// integer, without leading zeroes.
        /// </returns>
        /// <exception cref="T:System.ArgumentNullException"><i>source</i> is a null reference
        /// (Nothing in Visual Basic).</exception>
        /// <exception cref="T:System.Security.Cryptography.CryptographicException">The integer
        /// needs more than <i>maxLength</i> bytes.</exception>
        /// <remarks>
        /// This function can be used to convert the integer to minimally unsigned form by
        /// removing leading zeros.
        /// </remarks>
        public static byte[] ToMinimalUnsigned(byte[] source, int minLength, int maxLength)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            for (int index = 0; index < source.Length; index++)
            {
                if (source[index] != 0)
                {
                    int length = Math.Max(1, source.Length - index);
                    // Shorter values are left-padded to minLength, and longer ones grow the result
                    // up to maxLength. Example: {0x00, 0x01, 0x02} with minLength 4 gives {0x00,
                    // 0x00, 0x01, 0x02}; with maxLength 1 it throws.
                    if (length > minLength)
                    {
                        if (length > maxLength)
                        {
                            throw new CryptographicException(string.Format("The integer does not fit into the specified number of bytes ({0}, {1}).", length, maxLength));
                        }
                        minLength = length;
                    }
                    byte[] result = new byte[minLength];
                    // The copy lands at the right end so the padding zeros stay in front.
                    Array.Copy(source, index, result, minLength - length, length);
                    return result;
                }
            }
            // An all-zero or empty value becomes minLength zero bytes; maxLength is not consulted
            // on this path.
            return new byte[minLength];
        }

        /// <summary>
        /// Copies a binary integer to a new array in its unsigned form with a leading null
        /// found, possibly extending the array by one byte.
        /// </summary>
        /// <param name="value">The binary integer in an array.</param>
        /// <returns>A new array containing the representing the binary integer identical to
        /// the passed parameter or with an additional ensuring that the first byte has zero
        /// in its most significant bit.</returns>
        /// <exception cref="T:System.ArgumentNullException"><i>value</i> is a null reference
        /// (Nothing in Visual Basic).</exception>
        public static byte[] EnsurePositive(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            // An empty value becomes {0x00}, the encoding of zero.
            if (value.Length == 0)
            {
                return new byte[1];
            }
            // A set top bit would read as negative in a signed INTEGER, so one zero byte goes in
            // front: {0x80, 0x01} becomes {0x00, 0x80, 0x01}. Otherwise the caller's own array is
            // returned, not a copy.
            if (value[0] >= 128)
            {
                value = Asn1Integer.PadLeft(value, value.Length + 1);
            }
            return value;
        }

        /// <summary>
        /// Copies a binary integer to a new array in its unsigned form with a leading null
        /// found, possibly extending the array to the specified <i>length</i>.
        /// </summary>
        /// <param name="value">The binary integer in an array.</param>
        /// <param name="length">The required length of the returned value.</param>
        /// <returns>A new array containing the representing the binary integer identical to
        /// the passed parameter or with an additional ensuring that the first byte has zero
        /// in its most significant bit.</returns>
        public static byte[] PadLeft(byte[] value, int length)
        {
            // Never truncates. An array already long enough is returned as is, not copied.
            if (value.Length >= length)
            {
                return value;
            }
            byte[] result = new byte[length];
            // Example: {0x01, 0x02} padded to 4 gives {0x00, 0x00, 0x01, 0x02}.
            value.CopyTo(result, length - value.Length);
            return result;
        }

        /// <summary>
        /// Compares two binary integers in array form.
        /// </summary>
        /// <param name="first">The first binary integer in an array.</param>
        /// <param name="second">The second binary integer in an array.</param>
        /// <returns>Returns true if the integers are equal and false otherwise.</returns>
        public static bool AreEqual(byte[] first, byte[] second)
        {
            // Two nulls also compare as unequal.
            if (first == null || second == null)
            {
                return false;
            }
            // The comparison is byte by byte, not numeric: {0x00, 0x01} and {0x01} are not equal.
            if (first.Length != second.Length)
            {
                return false;
            }
            for (int index = 0; index < first.Length; index++)
            {
                if (first[index] != second[index])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
