namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// A recipient of an enveloped CMS message (RFC 5652, section 6.2). Each kind of recipient info
	/// is an ASN.1 node of its own.
	/// </summary>
	public abstract class RecipientInfo
	{
		private EnvelopedData _message;

		internal RecipientInfo()
		{
		}

		/// <summary>
		/// The message the recipient belongs to, or null.
		/// </summary>
		internal EnvelopedData Message
		{
			get { return _message; }
		}

		internal void SetMessage(EnvelopedData message)
		{
			_message = message;
		}
	}
}
