/*
 * Internal channel mode, Normal or Raw; a default value reads Normal.
 */
namespace Rebex.Net
{
	internal enum ChannelMode
	{
		Normal = 0,
		Raw = 1
	}
}
