using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;


namespace Rebex.Security.Certificates
{
	/// <summary>
	/// List of <see cref="Certificate"/> objects. <b>(deprecated)</b>
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
	public class CertificateCollection : CryptographicCollection, IAsn1Node
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateCollection"/> class. <b>(deprecated)</b>
		/// </summary>
		public CertificateCollection()
			: base(Asn1Type.Set)
		{
		}

		/// <summary>
		/// Called once per encoded element. The empty Certificate is added before its contents are
		/// parsed, so a parse that fails partway leaves it in the list.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			IAsn1Node certificate = new Certificate();
			MK(certificate);
			return certificate;
		}


		/// <summary>
		/// Adds an <see cref="Certificate"/> to the collection. <b>(deprecated)</b>
		/// </summary>
		/// <param name="certificate">
		/// The <see cref="Certificate"/> to be added.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// value is a null reference (Nothing in Visual Basic).
		/// </exception>
		public void Add(Certificate certificate)
		{
			if (certificate == null)
				throw new ArgumentNullException(nameof(certificate));
			// Null is rejected here, so the public path never stores null and the typed getter's
			// cast always sees a Certificate.
			MK(certificate);
		}

		/// <summary>
		/// Removes the first occurrence of a specific object from the collection. <b>(deprecated)</b>
		/// </summary>
		/// <param name="certificate"><see cref="Certificate"/>.</param>
		/// <exception cref="ArgumentNullException"><paramref name="certificate"/> is a null reference.</exception>
		public void Remove(Certificate certificate)
		{
			if (certificate == null)
				throw new ArgumentNullException(nameof(certificate));
			// Removal goes by ArrayList.Remove, first occurrence only. Two certificates with
			// identical bytes but different instances may not match.
			NK(certificate);
		}

		/// <summary>
		/// Removes all elements from the collection. <b>(deprecated)</b>
		/// </summary>
		public void Clear()
		{
			QK();
		}

		/// <summary>
		/// Gets the <see cref="Certificate"/> at the specified index. <b>(deprecated)</b>
		/// </summary>
		/// <value>
		/// The element at the specified index.
		/// </value>
		/// <param name="index">
		/// The zero-based index of the element to get or set.
		/// </param>
		public Certificate this[int index]
		{
			get
			{
				// This cast throws InvalidCastException if some other type was stored through the
				// internal untyped indexer or MK.
				Certificate certificate = (Certificate)base[index];
				return certificate;
			}
		}

		/// <summary>
		/// Matches by encoded content, not by reference, so a separate Certificate with the same
		/// bytes counts as contained. An empty collection returns false.
		/// </summary>
		internal bool RK(Certificate certificate)
		{
			if (certificate == null)
				throw new ArgumentNullException(nameof(certificate));
			// The raw data is read once, outside the loop, and reused for every comparison.
			byte[] rawData = certificate.GetRawCertData();
			int i = 0;
			while (i < Count)
			{
				// Stops at the first match. The result depends only on Asn1Integer.AreEqual over the two
				// encodings.
				if (Asn1Integer.AreEqual(rawData, this[i].GetRawCertData()))
					return true;
				i += 1;
			}
			return false;
		}


		/// <summary>
		/// Copies the elements of the collection to an <see cref="Array"/>,
		/// starting at a particular index. <b>(deprecated)</b>
		/// </summary>
		/// <param name="array">The destination <see cref="Array"/>.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		/// <exception cref="ArgumentNullException"><paramref name="array"/> is a null reference.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="array"/> is multidimensional.</exception>
		/// <exception cref="ArgumentException">The specified index is equal to or greater than the length of the <paramref name="array"/>.</exception>
		public void CopyTo(Certificate[] array, int index)
		{
			// Forwards to ArrayList.CopyTo, which throws for a null array, a negative index or too
			// little room after index.
			base.CopyTo(array, index);
		}

	}

	/// <summary>
	/// The exception that is thrown when a certificate error occurs.
	/// </summary>
	[Serializable]
	public class CertificateException : CryptographicException
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateException"/> class
		/// with serialized data.
		/// </summary>
		/// <param name="info">
		/// The <see cref="System.Runtime.Serialization.SerializationInfo"/> object
		/// that holds the serialized object data.
		/// </param>
		/// <param name="context">
		/// The <see cref="System.Runtime.Serialization.StreamingContext"/> structure
		/// that contains contextual information about the source or destination.
		/// </param>
		/// <exception cref="ArgumentNullException">
		/// <paramref name="info"/> is a null reference.
		/// </exception>
		public CertificateException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateException"/> class
		/// with a specified error message.
		/// </summary>
		/// <param name="message">
		/// The error message that explains the reason for the exception.
		/// </param>
		public CertificateException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateException"/> class
		/// with a specified error message and a reference to the inner exception
		/// that is the cause of this exception.
		/// </summary>
		/// <param name="message">
		/// The error message that explains the reason for the exception.
		/// </param>
		/// <param name="innerException">
		/// The exception that is the cause of the current exception.
		/// If the innerException parameter is not a null reference, the current exception is raised in
		/// a catch block that handles the inner exception.
		/// </param>
		public CertificateException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
