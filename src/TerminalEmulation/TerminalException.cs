using System;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// The exception that is thrown when a terminal emulation error occurs.
	/// </summary>
	[Serializable]
	public class TerminalException : Exception
	{
		private readonly TerminalExceptionStatus _status;

		/// <summary>
		/// SerializationInfo constructor.
		/// Used for deserialization.
		/// </summary>
		/// <param name="info">Serialization info.</param>
		/// <param name="context">Streaming context.</param>
		protected TerminalException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			// The key "status" must match the one written in GetObjectData, or deserialization
			// throws for a missing member.
			_status = (TerminalExceptionStatus)info.GetValue("status", typeof(TerminalExceptionStatus));
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TerminalException"/> class with the specified status.
		/// </summary>
		/// <param name="status">One of the <see cref="TerminalExceptionStatus"/> values.</param>
		/// <exclude />
		internal TerminalException(TerminalExceptionStatus status, string message)
			: this(status, message, null)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="TerminalException"/> class with the specified status.
		/// </summary>
		/// <param name="status">One of the <see cref="TerminalExceptionStatus"/> values.</param>
		/// <exclude />
		internal TerminalException(TerminalExceptionStatus status, string message, Exception inner)
			: base(message, inner)
		{
			// Only the internal constructors set a status; the public ones leave it at the enum's
			// default value.
			_status = status;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="TerminalException"/> class with the default exception message.
		/// </summary>
		public TerminalException()
			: base()
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="TerminalException"/> class with the specified message.
		/// </summary>
		public TerminalException(string message)
			: base(message)
		{ }

		/// <summary>
		/// Initializes a new instance of the <see cref="TerminalException"/> class with the specified message
		/// and inner exception.
		/// </summary>
		public TerminalException(string message, Exception inner)
			: base(message, inner)
		{ }

		/// <summary>
		/// Gets the <see cref="TerminalExceptionStatus"/>.
		/// </summary>
		public TerminalExceptionStatus Status
		{
			get { return _status; }
		}

		/// <summary>
		/// When overridden in a derived class, sets the <see cref="SerializationInfo"/> with information
		/// about the exception.
		/// </summary>
		/// <param name="info">Serialization info.</param>
		/// <param name="context">Streaming context.</param>
		/// <exception cref="ArgumentNullException">Parameter <paramref name="info"/> cannot be null.</exception>
		[System.Security.SecurityCritical]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			// Base data is written first so the message and inner exception survive round-tripping
			// alongside the status.
			base.GetObjectData(info, context);
			// Stored under "status" so the protected deserialization constructor can read it back.
			info.AddValue("status", _status);
		}
	}
}
