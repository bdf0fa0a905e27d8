namespace Rebex.Security.Cryptography.Pkcs
{
	using System;
	using System.Security.Cryptography;
	
	/// <summary>
	/// Obsolete. Use <see cref="PublicKeyInfo"/> class instead.
	/// Represents the public key info of an X.509 certificate.
	/// </summary>
	[Serializable]
	public class SubjectPublicKeyInfo : PublicKeyInfo
	{
		/// <summary>
		/// Obsolete. Use <see cref="PublicKeyInfo"/> class instead.
		/// Initializes a new instance of the <see cref="SubjectPublicKeyInfo"/>
		/// class.
		/// </summary>
		[Obsolete("This class is deprecated. Use PublicKeyInfo class instead.", false)]
		public SubjectPublicKeyInfo()
		{
		}

		/// <summary>
		/// Unlike the public parameterless constructor, this one carries no Obsolete attribute, so
		/// internal code can create instances without an obsolete-usage warning. The argument is
		/// ignored.
		/// </summary>
		internal SubjectPublicKeyInfo(bool dummy)
		{
		}

		/// <summary>
		/// Obsolete. Use <see cref="PublicKeyInfo"/> class instead.
		/// Initializes a new instance of the
		/// <see cref="SubjectPublicKeyInfo"/> with given RSA parameters.
		/// </summary>
		/// <param name="parameters">An <see cref="RSAParameters"/>
		/// structure containing the RSA parameters.</param>
		[Obsolete("This class is deprecated. Use PublicKeyInfo class instead.", false)]
		public SubjectPublicKeyInfo(RSAParameters parameters)
			: base(parameters)
		{
		}

		/// <summary>
		/// Obsolete. Use <see cref="PublicKeyInfo"/> class instead.
		/// Initializes a new instance of the
		/// <see cref="SubjectPublicKeyInfo"/> with given DSA parameters.
		/// </summary>
		/// <param name="parameters">A <see cref="DSAParameters"/>
		/// structure containing the DSA parameters.</param>
		[Obsolete("This class is deprecated. Use PublicKeyInfo class instead.", false)]
		public SubjectPublicKeyInfo(DSAParameters parameters)
			: base(parameters)
		{
		}
	}
}
