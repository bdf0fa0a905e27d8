/*
 * Holds one SSH command: its text, a description, whether it is enabled, and a Sudo flag that
 * defaults to false.
 */
using Rebex.Net;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;
using Rebex.TerminalEmulation;

namespace TesterCore_SSH
{
	public class SshCommand
	{
		public SshCommand(string description, string command, bool enabled, bool sudo=false)
		{
			Description = description;
			Command = command;
			Sudo = sudo;
			Enabled = enabled;
		}

		public string Command { get; set; }
		public string Description { get; set; }
		public bool Sudo { get; set; } 
		public bool Enabled { get; set; } 
	}
}
