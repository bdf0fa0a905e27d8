/*
 * Gives every SSH message its one-byte number, so the first byte of a payload can be cast to this
 * type and switched on. Some numbers carry more than one name because their meaning depends on the
 * authentication method in progress.
 */
namespace Rebex.Net
{
	/// <summary>
	/// SSH message numbers (RFC 4250 section 4.1, RFC 4419, RFC 4462).
	/// </summary>
	internal enum SshMessageType : byte
	{
		Disconnect = 1,
		Ignore = 2,
		Unimplemented = 3,
		Debug = 4,
		ServiceRequest = 5,
		ServiceAccept = 6,
		KexInit = 20,
		NewKeys = 21,
		KexDiffieHellmanInit = 30,
		KexDiffieHellmanReply = 31,
		KexDiffieHellmanGroupExchangeInit = 32,
		KexDiffieHellmanGroupExchangeReply = 33,
		KexDiffieHellmanGroupExchangeRequest = 34,
		UserAuthRequest = 50,
		UserAuthFailure = 51,
		UserAuthSuccess = 52,
		UserAuthBanner = 53,
		UserAuthInfoRequest = 60,
		/// <summary>
		/// 60 and 61 each have several names here, so code that reads them also checks which method
		/// it requested, as TryMethod does for password change and GSSAPI.
		/// </summary>
		UserAuthPasswordChangeRequest = 60,
		UserAuthInfoResponse = 61,
		UserAuthGssApiResponse = 60,
		UserAuthGssApiToken = 61,
		UserAuthGssApiExchangeComplete = 63,
		UserAuthGssApiError = 64,
		UserAuthGssApiErrorToken = 65,
		UserAuthGssApiMic = 66,
		GlobalRequest = 80,
		RequestSuccess = 81,
		RequestFailure = 82,
		ChannelOpen = 90,
		ChannelOpenConfirmation = 91,
		ChannelOpenFailure = 92,
		ChannelWindowAdjust = 93,
		ChannelData = 94,
		ChannelExtendedData = 95,
		ChannelEof = 96,
		ChannelClose = 97,
		ChannelRequest = 98,
		ChannelSuccess = 99,
		ChannelFailure = 100,
	}
}
