/*
 * Abstract base for network sessions that holds server and user identity, a log writer per
 * instance and a unique id; derived classes supply connection state and set identity through the
 * protected setters.
 */
namespace Rebex.Net {
	public abstract class NetworkSession : ILogWriterProvider {
		// session identity:

		private          string      userName;
		private          string      serverName;
		private          int         serverPort;

        private static  int         instanceCounter;	// incremental instance id
		private readonly int        instanceId;	// unique instance id

		// logging:

		private          ILogWriter  logWriter;
		private static   ILogWriter  defaultLogWriter;

		protected NetworkSession() {
			// The interlocked increment of the shared counter gives each instance a distinct id
			// starting at 1, even when sessions are created on several threads.
			this.instanceId = System.Threading.Interlocked.Increment(ref instanceCounter);

			// register with logging mechanism:
			this.logWriter = defaultLogWriter;
		}

		/// <summary>
		/// The default is read only in the constructor, so changing it affects sessions created
		/// afterwards but not existing ones.
		/// </summary>
		public static ILogWriter DefaultLogWriter {
			get {
				return defaultLogWriter;
			}
			set {
				defaultLogWriter = value;
			}
		}
		
		public virtual string UserName {
			get {
				return this.userName;
			}
			
			protected set {
				this.userName = value;
			}
		}
		
		public virtual string ServerName {
			get {
				return this.serverName;
			}
			
			protected set {
				this.serverName = value;
			}
		}
		
		public virtual int ServerPort {
			get {
				return this.serverPort;
			}
			
			protected set {
				this.serverPort = value;
			}
		}
		
		public abstract bool IsConnected {
			get;
		}
		
		public abstract bool IsAuthenticated {
			get;
		}

		public virtual ILogWriter LogWriter {
			get {
				return this.logWriter;
			}

			set {
				this.logWriter = value;
			}
		}

		/// <summary>
		///   Unique identifier of object instance.
		/// </summary>
		protected internal int InstanceId {
			get {
				return this.instanceId;
			}
		}
	}
}
