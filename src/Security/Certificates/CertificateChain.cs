using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography.Pkcs;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// A certificate chain: the end entity's certificate first, then the certificates of its
	/// issuers. It is validated by the framework's X509Chain.
	/// </summary>
	public class CertificateChain
	{
		/// <summary>
		/// X509ChainStatusFlags without a ValidationStatus of the same value that tell of a faulty
		/// certificate; any other such flag gives UnknownError.
		/// </summary>
		private const X509ChainStatusFlags MalformedFlags = X509ChainStatusFlags.NotSignatureValid | X509ChainStatusFlags.Cyclic
			| X509ChainStatusFlags.InvalidExtension | X509ChainStatusFlags.InvalidBasicConstraints | X509ChainStatusFlags.InvalidPolicyConstraints
			| X509ChainStatusFlags.InvalidNameConstraints | X509ChainStatusFlags.HasNotSupportedNameConstraint | X509ChainStatusFlags.HasNotDefinedNameConstraint
			| X509ChainStatusFlags.HasNotPermittedNameConstraint | X509ChainStatusFlags.HasExcludedNameConstraint;

		private const ValidationStatus SameValueStatus = ValidationStatus.TimeNotValid | ValidationStatus.Revoked | ValidationStatus.RootNotTrusted
			| ValidationStatus.UnknownRev | ValidationStatus.IncompleteChain | ValidationStatus.OfflineRev;

		private readonly List<Certificate> _certificates = new List<Certificate>();

		public CertificateChain()
		{
		}

		public int Add(Certificate certificate)
		{
			if (certificate == null)
				throw new ArgumentNullException("certificate");

			_certificates.Add(certificate);
			return _certificates.Count - 1;
		}

		public int Count
		{
			get { return _certificates.Count; }
		}

		public Certificate this[int index]
		{
			get { return _certificates[index]; }
		}

		/// <summary>
		/// Builds the chain of the certificate from the system's stores and the additional store
		/// (which may be null). The chain is not validated: its last certificate need not be
		/// trusted.
		/// </summary>
		public static CertificateChain FindChain(Certificate certificate, CertificateStore additional)
		{
			if (certificate == null)
				throw new ArgumentNullException("certificate");

			X509Chain built = new X509Chain();
			built.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			if (additional != null)
				built.ChainPolicy.ExtraStore.AddRange(additional.Certificates);
			built.Build(certificate.X509);

			CertificateChain chain = new CertificateChain();
			chain.Add(certificate);
			for (int i = 1; i < built.ChainElements.Count; i++)
				chain.Add(new Certificate(built.ChainElements[i].Certificate));
			return chain;
		}

		/// <summary>
		/// Validates the chain with its certificates after the first as intermediates, and, when
		/// serverName is not null, that the first certificate is issued to it (its common name or
		/// a DNS name of its subject alternative names). Revocation is checked as X509Chain does by
		/// default (online); Mono looks for CRLs only in its stores, and without one there an
		/// issued certificate gives UnknownRev.
		/// </summary>
		public ValidationResult Validate(string serverName, ValidationOptions options)
		{
			if (_certificates.Count == 0)
				throw new CertificateException("The certificate chain is empty.");

			X509Chain chain = new X509Chain();
			for (int i = 1; i < _certificates.Count; i++)
				chain.ChainPolicy.ExtraStore.Add(_certificates[i].X509);
			chain.Build(_certificates[0].X509);

			X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
			foreach (X509ChainStatus element in chain.ChainStatus)
				flags |= element.Status;
			ValidationStatus status = (ValidationStatus)flags & SameValueStatus;
			X509ChainStatusFlags others = flags & ~(X509ChainStatusFlags)SameValueStatus;
			if ((others & MalformedFlags) != 0)
				status |= ValidationStatus.Malformed;
			if ((others & ~MalformedFlags) != 0)
				status |= ValidationStatus.UnknownError;

			if (serverName != null && !IsIssuedTo(_certificates[0], serverName))
				status |= ValidationStatus.CnNotMatch;

			return new ValidationResult(status == 0, (long)status, 0);
		}

		private static bool IsIssuedTo(Certificate certificate, string serverName)
		{
			List<string> names = new List<string>();
			names.Add(certificate.X509.GetNameInfo(X509NameType.SimpleName, false));
			CertificateExtension alternativeNames = certificate.Extensions["2.5.29.17"];
			if (alternativeNames != null)
			{
				IA5StringCollection parsed = new IA5StringCollection();
				BerReader.T(parsed, alternativeNames.Value);
				names.AddRange(parsed.GetValues(GeneralNameType.B));
			}

			// A wildcard stands for the first label only: *.example.com matches www.example.com.
			int dot = serverName.IndexOf('.');
			foreach (string name in names)
			{
				if (string.Equals(name, serverName, StringComparison.OrdinalIgnoreCase))
					return true;
				if (name != null && name.StartsWith("*.") && dot > 0 && string.Equals(name.Substring(1), serverName.Substring(dot), StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}
	}
}
