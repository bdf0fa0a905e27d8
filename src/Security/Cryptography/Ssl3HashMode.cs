namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Where Ssl3Hash puts the secret and pad1: None before the data, B after it.
	/// </summary>
	internal enum Ssl3HashMode
	{
		None = 0,
		B = 1
	}
}
