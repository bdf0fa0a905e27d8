/*
 * Parses and writes a sequence holding a content-type object identifier followed by content
 * wrapped in an ExplicitTaggedNode with tag 0. UH requires a sequence and VH hands out child nodes
 * by index. XH throws unless VH was first asked for index 65536, and YH writes both parts.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

namespace Rebex.Security.Cryptography.Pkcs
{
	internal class Pkcs7ContentInfo : IAsn1Node
	{
		private readonly ObjectIdentifierAsn1Type _contentType;
		private IAsn1Node _content;
		private readonly bool _contentOptional;
		private readonly ObjectIdentifier _expectedContentType;
		/// <summary>
		/// Set on reaching index 65536, even when optional content is skipped.
		/// </summary>
		private bool _contentFound;

		internal Pkcs7ContentInfo(bool contentOptional)
		{
			_contentOptional = contentOptional;
			_contentType = new ObjectIdentifierAsn1Type();
		}

		internal Pkcs7ContentInfo(IAsn1Node content, ObjectIdentifier contentType)
		{
			_contentType = new ObjectIdentifierAsn1Type(contentType);
			_expectedContentType = contentType;
			_content = content;
		}

		public ObjectIdentifier UE
		{
			get { return _contentType.Oid; }
		}

		protected virtual IAsn1Node II()
		{
			return null;
		}

		void IAsn1Node.UH(Asn1Type type, bool constructed, int index)
		{
			BerReader.V(Asn1Type.Sequence, type, constructed);
		}

		IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int index)
		{
			switch (index)
			{
				case 0:
					return _contentType;
				case 65536:
					_contentFound = true;
					// When a type was expected, the OID already parsed at index 0 must match it.
					if (_expectedContentType == null)
					{
						// Optional content gets no node here; otherwise II supplies one.
						if (_contentOptional)
							return null;
						_content = II();
					}
					else if (_expectedContentType.Value != _contentType.Oid.Value)
						throw new CryptographicException("Unexpected content type.");
					return new ExplicitTaggedNode(_content, 0);
				default:
					return null;
			}
		}

		void IAsn1Node.WH(byte[] data, int offset, int count)
		{
		}

		void IAsn1Node.XH()
		{
			if (!_contentFound)
				throw new CryptographicException("Content was not found.");
		}

		void IAsn1Node.YH(DerWriter writer)
		{
			writer.N(_contentType, new ExplicitTaggedNode(_content, 0));
		}
	}
}
