/*
 * Internal connection mode, Active or Passive; an unset field reads None, which is zero.
 */
namespace Rebex.Net
{
	internal enum ConnectionMode
	{
		None = 0,
		Active = 1,
		Passive = 2
	}
}
