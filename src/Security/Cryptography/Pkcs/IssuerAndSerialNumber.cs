using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Issuer and serial number pair.
	/// </summary>
	internal class IssuerAndSerialNumber : IAsn1Node
	{
		/// <summary>
		/// Initializes a new instance of the IssuerAndSerialNumber class.
		/// </summary>
		public IssuerAndSerialNumber()
		{
		}

		/// <summary>
		/// Initializes a new instance of the IssuerAndSerialNumber class.
		/// </summary>
		/// <param name="issuer">The issuer.</param>
		/// <param name="serialNumber">The serial number.</param>
		public IssuerAndSerialNumber(DistinguishedName issuer, byte[] serialNumber)
		{
			_issuer = new DistinguishedNameNode(issuer);
			_serialNumber = new Asn1Integer(serialNumber);
		}

		/// <summary>
		/// Gets the issuer.
		/// </summary>
		/// <value>The issuer.</value>
		public DistinguishedName Issuer { get { return _issuer.L; } }

		/// <summary>
		/// Gets the serial number.
		/// </summary>
		/// <value>The serial number.</value>
		public byte[] SerialNumber { get { return _serialNumber.Contents; } }

		/// <summary>
		/// Null until set by the two-argument constructor or by decoding. Issuer and SerialNumber
		/// read them without a check.
		/// </summary>
		private DistinguishedNameNode _issuer;
		private Asn1Integer _serialNumber;

		void IAsn1Node.UH(Asn1Type type, bool constructed, int tag)
		{
			// IssuerAndSerialNumber is a SEQUENCE in BER encoding
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		/// <summary>
		/// The issuer is expected under tag 0 and the serial number under tag 1. Any other child
		/// returns null.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
		{
			switch (tag)
			{
				case 0:
					return _issuer = new DistinguishedNameNode();
				case 1:
					return _serialNumber = new Asn1Integer();
				default:
					return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int length)
		{
			// no simple value
		}

		/// <summary>
		/// Runs when decoding ends. Both parts are required, so a sequence missing either one fails
		/// here.
		/// </summary>
		void IAsn1Node.XH()
		{
			// we need issuer
			if (_issuer == null)
				throw new CryptographicException("Subject identifier does not contain an issuer.");

			// we need serial number
			if (_serialNumber == null)
				throw new CryptographicException("Subject identifier does not contain a serial number.");
		}

		void IAsn1Node.YH(DerWriter acceptor)
		{
			// The issuer is written before the serial number, the same order decoding expects.
			acceptor.O(Asn1Type.Sequence, _issuer, _serialNumber);
		}
	}
}
