namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// A node that takes an element's raw encoding: the reader passes it each element's
	/// identifier and length bytes through WH as well as the content.
	/// </summary>
	internal interface IAsn1RawNode : IAsn1Node
	{
	}
}
