namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Hands a key file's password to BouncyCastle's PEM reader; null when there is none.
	/// </summary>
	internal class PemPasswordFinder : Org.BouncyCastle.OpenSsl.IPasswordFinder
	{
		private readonly string _password;

		public PemPasswordFinder(string password)
		{
			_password = password;
		}

		public char[] GetPassword()
		{
			return _password == null ? null : _password.ToCharArray();
		}
	}
}
