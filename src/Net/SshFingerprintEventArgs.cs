namespace Rebex.Net
{
	/// <include file='SshFingerprintEventHandler.xml' path='docs/member[@name="SshFingerprintEventHandler"]/SshFingerprintEventHandler/*' />
	public delegate void SshFingerprintEventHandler(object sender, SshFingerprintEventArgs e);
}
