namespace Rebex.Net
{
	/// <include file='SshMessageEventHandler.xml' path='docs/member[@name="SshMessageEventHandler"]/SshMessageEventHandler/*' />
	public delegate void SshMessageEventHandler(object sender, SshMessageEventArgs e);
}
