/*
 * Credential direction, Inbound (1) or Outbound (2); no member has the value 0.
 */
namespace Rebex.Security.Authentication
{
	public enum CredentialUse
	{
		Inbound = 1,
		Outbound = 2
	}
}
