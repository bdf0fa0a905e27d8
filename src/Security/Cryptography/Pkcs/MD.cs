using System;
using System.Numerics;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// A big integer read from and written to big-endian bytes, either as two's complement
	/// (signed) or as an unsigned magnitude.
	/// </summary>
	internal class MD
	{
		private readonly BigInteger _value;

		public MD(byte[] data, bool signed)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			// BigInteger reads little-endian two's complement; a zero on top keeps an unsigned
			// value positive.
			byte[] littleEndian = new byte[data.Length + (signed ? 0 : 1)];
			for (int i = 0; i < data.Length; i++)
				littleEndian[i] = data[data.Length - 1 - i];
			_value = new BigInteger(littleEndian);
		}

		public MD(int value)
		{
			_value = value;
		}

		private MD(BigInteger value)
		{
			_value = value;
		}

		public static MD CreateFromInt32(int value)
		{
			return new MD(value);
		}

		public static MD Sub(MD minuend, MD subtrahend)
		{
			return new MD(minuend._value - subtrahend._value);
		}

		public static MD Modulo(MD dividend, MD divisor)
		{
			return new MD(BigInteger.Remainder(dividend._value, divisor._value));
		}

		/// <summary>
		/// Gives the minimal big-endian bytes: two's complement when signed, else the magnitude.
		/// Zero is one zero byte.
		/// </summary>
		public byte[] XB(bool signed)
		{
			byte[] bytes = (signed ? _value : BigInteger.Abs(_value)).ToByteArray();
			int length = bytes.Length;
			// ToByteArray adds a zero byte on top of a positive value whose top bit is set; an
			// unsigned form drops it.
			if (!signed && length > 1 && bytes[length - 1] == 0)
				length--;
			byte[] result = new byte[length];
			for (int i = 0; i < length; i++)
				result[i] = bytes[length - 1 - i];
			return result;
		}

		public int WB()
		{
			return (int)_value;
		}
	}
}
