namespace Rebex
{
	using System;
	using System.Reflection;

    internal static class MonoPosix
	{
		private static Assembly _monoPosixAssembly;

		private static Assembly MonoPosixAssembly
		{
			get
			{
				if (_monoPosixAssembly == null)
				{
					// Load Mono.Posix.dll.
					_monoPosixAssembly = AssemblyLoader.B("Mono.Posix, Version=2.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
				}

				return _monoPosixAssembly;
			}
		}

		/// <summary>
		/// Manages a Unix symbolic link.  This class cannot be inherited.
		/// </summary>
		public class UnixSymbolicLinkInfo
		{
			private readonly object _instance;
			private readonly Type _type;

			/// <summary>
			/// Initializes a new instance of the <see cref="UnixSymbolicLinkInfo"/> class using the specified path to the symbolic link.
			/// </summary>
			/// <param name="path">The path to the symbolic link.</param>
			public UnixSymbolicLinkInfo(string path)
			{
				// An empty path is rejected too, with the same exception as null.
				if (string.IsNullOrEmpty(path))
					throw new ArgumentNullException("path");

				// The link type is created by name through reflection, so this code builds without
				// a reference to Mono.Posix, and the library is loaded only when the first link is
				// opened.
				this._instance = MonoPosixAssembly.CreateInstance("Mono.Unix.UnixSymbolicLinkInfo", false, BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance, null, new object[] { path }, null, null);
				this._type = this._instance.GetType();
			}

			/// <summary>
			/// Gets the name of the contents of a UNIX symbolic link.
			/// </summary>
			/// <value>
			/// The name of the symbolic link.
			/// </value>
			public string ContentsPath
			{
				get
				{
					// The property is looked up by name on every read.
					var propInfo = _type.GetProperty("ContentsPath");
					if (propInfo == null)
						throw new InvalidOperationException("Cannot find the 'ContentsPath' property.");

					return (string)propInfo.GetValue(this._instance, null);
				}
			}
		}
	}
}
