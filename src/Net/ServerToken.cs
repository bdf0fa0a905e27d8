using System.Threading;
using Rebex.Threading;

namespace Rebex.Net
{
	/// <summary>
	/// Pairs a tag with a unique server ID and an optional associated object.
	/// </summary>
	internal class ServerToken
	{
		readonly object _tag;
		int _serverID;
		/// <summary>
		/// Shared by all instances. Interlocked.Increment gives concurrent constructors distinct
		/// IDs, starting at 1.
		/// </summary>
		static int s_serverIDCounter = 0;
		ERB _context;

		public ServerToken(object tag)
		{
			// set defaults
			_serverID = Interlocked.Increment(ref s_serverIDCounter);
			_tag = tag;
		}

		// get/set the server ID
		public int ServerId
		{
			get { return _serverID;}
			// The setter can assign any value, including one already in use.
			set { _serverID = value; }
		}

		// return the tag passed to the constructor
		public object Tag
		{
			get { return _tag;}
		}

		// get/set the associated object (may be null)
		public ERB Context
		{
			get { return _context;}
			set { _context = value; }
		}
	}
}
