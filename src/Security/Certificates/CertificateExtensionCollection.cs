using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;


namespace Rebex.Security.Certificates
{
	/// <summary>
	/// List of <see cref="CertificateExtension"/> objects.
	/// </summary>
	/// <threadsafety static="true" instance="true"/>
	public class CertificateExtensionCollection : CryptographicCollection, IAsn1Node
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateExtensionCollection"/> class.
		/// </summary>
		internal CertificateExtensionCollection()
			: base(Asn1Type.Sequence)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CertificateExtensionCollection"/> class.
		/// </summary>
		/// <param name="data">DER-encoded extension sequence.</param>
		/// <exception cref="CryptographicException"><paramref name="data"/> does not contain a valid X.509 extension sequence.</exception>
		public CertificateExtensionCollection(byte[] data)
			: this()
		{
			// BerReader.T parses data into this collection. Each extension is created by VH below. The
			// read-only flag is not set, so the result stays editable.
			BerReader.T(this, data);
		}

		/// <summary>
		/// Each element of the sequence becomes a new CertificateExtension, appended in encoded
		/// order.
		/// </summary>
		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			IAsn1Node extension = new CertificateExtension();
			MK(extension);
			return extension;
		}

		/// <summary>
		/// Gets the <see cref="CertificateExtension"/> at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to get or set.</param>
		/// <value>The element at the specified index.</value>
		public new CertificateExtension this[int index]
		{
			get { return (CertificateExtension)base[index]; }
			set
			{
				// Null is rejected so the string indexer can read ext.Oid without a null check.
				if (value == null)
					throw new ArgumentNullException(nameof(value));
				// The base setter throws CryptographicException if the collection is read-only.
				base[index] = value;
			}
		}

		/// <summary>
		/// Gets the first <see cref="CertificateExtension"/> that matches given OBJECT IDENTIFIER.
		/// </summary>
		/// <param name="oid">OBJECT IDENTIFIER.</param>
		/// <value>The first <see cref="CertificateExtension"/> that matches given OBJECT IDENTIFIER.</value>
		public CertificateExtension this[string oid]
		{
			get
			{
				if (oid == null)
					throw new ArgumentNullException(nameof(oid));

				// Parsing the argument lets ObjectIdentifier.Value be compared with each stored
				// Oid, using ordinal string equality.
				var oid2 = new ObjectIdentifier(oid);
				foreach (CertificateExtension ext in this)
				{
					// Returns the first match. Later extensions with the same OID are never
					// reached.
					if (ext.Oid == oid2.Value)
						return ext;
				}

				// No match gives null rather than an exception.
				return null;
			}
		}



		/// <summary>
		/// Adds an <see cref="CertificateExtension"/> to the collection.
		/// </summary>
		/// <param name="extension">
		/// The <see cref="CertificateExtension"/> to be added.
		/// </param>
		/// <exception cref="ArgumentNullException"><paramref name="extension"/>
		/// is a null reference.</exception>
		public void Add(CertificateExtension extension)
		{
			if (extension == null)
				throw new ArgumentNullException(nameof(extension));
			MK(extension);
		}

		/// <summary>
		/// Removes the first occurrence of a specific object from the collection.
		/// </summary>
		/// <param name="extension"><see cref="CertificateExtension"/>.</param>
		/// <exception cref="ArgumentNullException"><paramref name="extension"/> is a null reference.</exception>
		public void Remove(CertificateExtension extension)
		{
			if (extension == null)
				throw new ArgumentNullException(nameof(extension));
			NK(extension);
		}

		/// <summary>
		/// Copies the <see cref="CertificateExtension"/> elements of the collection to an <see cref="Array"/>,
		/// starting at a particular index.
		/// </summary>
		/// <param name="array">The destination <see cref="Array"/>.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		/// <exception cref="ArgumentNullException"><paramref name="array"/> is a null reference.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="array"/> is multidimensional.</exception>
		/// <exception cref="ArgumentException">The specified index is equal to or greater than the length of the <paramref name="array"/>.</exception>
		public void CopyTo(CertificateExtension[] array, int index)
		{
			base.CopyTo(array, index);
		}
	}
}
