namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// No member is 0, so default(HashingAlgorithmId) names no algorithm.
	/// </summary>
	public enum HashingAlgorithmId
	{
		SHA1 = 1,
		SHA256 = 2,
		SHA384 = 3,
		SHA512 = 4,
		MD4 = 5,
		MD5 = 6
	}
}
