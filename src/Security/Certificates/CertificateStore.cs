using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// One of the current user's certificate stores, opened for reading.
	/// </summary>
	public class CertificateStore : IDisposable
	{
		private readonly X509Store _store;

		public CertificateStore(CertificateStoreName name)
		{
			_store = new X509Store((StoreName)name, StoreLocation.CurrentUser);
			_store.Open(OpenFlags.ReadOnly);
		}

		/// <summary>
		/// Tells whether the store is there; it is not created.
		/// </summary>
		public static bool Exists(CertificateStoreName name)
		{
			using (X509Store store = new X509Store((StoreName)name, StoreLocation.CurrentUser))
			{
				try
				{
					store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
					return true;
				}
				catch (CryptographicException)
				{
					return false;
				}
			}
		}

		internal X509Certificate2Collection Certificates
		{
			get { return _store.Certificates; }
		}

		/// <summary>
		/// The certificates with the issuer (compared as text) and the serial number.
		/// </summary>
		public Certificate[] FindCertificates(DistinguishedName issuer, byte[] serialNumber, CertificateFindOptions options)
		{
			if (issuer == null)
				throw new ArgumentNullException("issuer");

			string issuerName = issuer.ToString();
			return Find(certificate => certificate.GetIssuer().ToString() == issuerName && Asn1Integer.AreEqual(certificate.GetSerialNumber(), serialNumber));
		}

		/// <summary>
		/// The certificates whose subject key identifier extension holds the value.
		/// </summary>
		public Certificate[] FindCertificates(CertificateFindType findType, byte[] value, CertificateFindOptions options)
		{
			if (findType != CertificateFindType.SubjectKeyIdentifier)
				throw ExceptionTools.CreateArgumentOutOfRangeException("findType", findType, "Unsupported find type.");

			return Find(certificate => Asn1Integer.AreEqual(certificate.GetSubjectKeyIdentifier(), value));
		}

		private Certificate[] Find(Predicate<Certificate> match)
		{
			List<Certificate> found = new List<Certificate>();
			foreach (X509Certificate2 stored in _store.Certificates)
			{
				Certificate certificate = new Certificate(stored);
				if (match(certificate))
					found.Add(certificate);
			}
			return found.ToArray();
		}

		public void Dispose()
		{
			_store.Close();
		}
	}
}
