/*
 * Reads and writes one revoked-certificate entry through the IAsn1Node callbacks. UH checks that
 * the outer element is a SEQUENCE, and VH creates a child for each element position. After
 * parsing, XH rejects an entry that lacks a serial number or a date, and YH writes the fields back
 * in order.
 */
using System;
using System.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// An entry of a certificate revocation list (RFC 5280, section 5.1):
	/// <code>
	/// SEQUENCE {
	///   userCertificate CertificateSerialNumber,
	///   revocationDate Time,
	///   crlEntryExtensions Extensions OPTIONAL }
	/// </code>
	/// </summary>
	public class RevokedCertificate : IAsn1Node
	{
		private Asn1Integer _serialNumber;
		private Asn1Time _revocationDate;
		private CertificateExtensionCollection _extensions;

		internal RevokedCertificate()
		{
		}

		/// <summary>
		/// Meaningful only after parsing has created _serialNumber and _revocationDate.
		/// </summary>
		internal byte[] SerialNumber
		{
			get { return _serialNumber.Contents; }
		}

		internal DateTime RevocationDate
		{
			get { return _revocationDate.ToDateTime(); }
		}

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0: return _serialNumber = new Asn1Integer();
				case 1: return _revocationDate = new Asn1Time();
				// The third element is taken as the extensions; any later index gets null.
				case 2: return _extensions = new CertificateExtensionCollection();
				default: return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (_serialNumber == null || _revocationDate == null)
				throw new CryptographicException("Invalid revoked certificate entry.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			// Without extensions only two elements are written, so the optional field stays
			// absent.
			if (_extensions == null)
				writer.N(_serialNumber, _revocationDate);
			else
				writer.N(_serialNumber, _revocationDate, _extensions);
		}
	}
}
