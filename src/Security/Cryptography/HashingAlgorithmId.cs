namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// None (0) names no algorithm.
	/// </summary>
	public enum HashingAlgorithmId
	{
		None = 0,
		SHA1 = 1,
		SHA256 = 2,
		SHA384 = 3,
		SHA512 = 4,
		MD4 = 5,
		MD5 = 6
	}
}
