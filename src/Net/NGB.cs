namespace Rebex.Net
{
	/// <summary>
	/// Kind of packet a key exchange waits for.
	/// </summary>
	internal enum NGB
	{
		/// <summary>The next key-exchange reply.</summary>
		A,
	}
}
