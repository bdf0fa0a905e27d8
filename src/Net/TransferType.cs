/*
 * Transfer type, Ascii or Binary; a default value reads Ascii.
 */
namespace Rebex.Net
{
	public enum TransferType
	{
		Ascii = 0,
		Binary = 1
	}
}
