using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Rebex.Security.Authentication
{
	/// <summary>
	/// The binding to the security support provider interface of secur32.dll: a package's
	/// credentials, a client security context and the signatures it makes. Each failed call is
	/// raised as <see cref="SspiException"/> with the status it returned.
	/// </summary>
	internal static class SspiAuthentication
	{
		private const int SecEOk = 0;
		private const int SecIContinueNeeded = 0x00090312;
		private const int SecBufferData = 1;
		private const int SecBufferToken = 2;
		private const int SecPkgAttrSizes = 0;

		/// <summary>
		/// Acquires the credentials of a package ("Kerberos", "NTLM" or "Negotiate"): with no
		/// identity, the logged-on user's; else those of the identity's user, domain and password.
		/// </summary>
		public static CredHandle AcquireCredentials(string package, CredentialUse use, AuthIdentity? identity)
		{
			CredHandle credential = new CredHandle();
			long expiry;
			int status;
			if (identity == null)
			{
				status = AcquireCredentialsHandle(null, package, use, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, credential.GetPointer(), out expiry);
			}
			else
			{
				AuthIdentity authData = identity.Value;
				status = AcquireCredentialsHandle(null, package, use, IntPtr.Zero, ref authData, IntPtr.Zero, IntPtr.Zero, credential.GetPointer(), out expiry);
			}

			if (status != SecEOk)
			{
				credential.Dispose();
				throw Error("AcquireCredentialsHandle", status);
			}
			return credential;
		}

		/// <summary>
		/// One step of a client context for the service principal name targetName: input is the
		/// server's last token (null at first), output the token for the server (empty when there
		/// is none). The context handle is filled by the first step. Returns true once the context
		/// is complete; granted tells which of the requirements it has.
		/// </summary>
		public static bool InitializeContext(CredHandle credential, CtxtHandle context, string package, string targetName, SspiRequirements requirements, byte[] input, out byte[] output, out SspiRequirements granted)
		{
			SecBufferDesc inputBuffers = SecBufferDesc.Empty;
			if (input != null)
			{
				inputBuffers = new SecBufferDesc(1);
				inputBuffers.SetBuffer(0, SecBufferToken, input);
			}

			// the package's largest token fits the output buffer
			IntPtr info;
			int status = QuerySecurityPackageInfo(package, out info);
			if (status != SecEOk)
				throw Error("QuerySecurityPackageInfo", status);
			int maxToken = Marshal.ReadInt32(info, 8);
			FreeContextBuffer(info);

			SecBufferDesc outputBuffers = new SecBufferDesc(1);
			outputBuffers.SetBuffer(0, SecBufferToken, new byte[maxToken]);

			int attributes;
			long expiry;
			IntPtr current = context.IsEmpty ? IntPtr.Zero : context.GetPointer();
			status = InitializeSecurityContext(credential.GetPointer(), current, targetName, requirements, 0, SspiDataRepresentation.Network, inputBuffers.GetPointer(), 0, context.GetPointer(), outputBuffers.GetPointer(), out attributes, out expiry);
			GC.KeepAlive(inputBuffers);
			if (status != SecEOk && status != SecIContinueNeeded)
				throw Error("InitializeSecurityContext", status);

			output = outputBuffers.GetBuffer(0);
			granted = (SspiRequirements)attributes;
			return status == SecEOk;
		}

		/// <summary>
		/// The sizes of a complete context's tokens, signatures and trailers.
		/// </summary>
		public static SecPkgContextSizes QuerySizes(CtxtHandle context)
		{
			SecPkgContextSizes sizes;
			int status = QueryContextAttributes(context.GetPointer(), SecPkgAttrSizes, out sizes);
			if (status != SecEOk)
				throw Error("QueryContextAttributes", status);
			return sizes;
		}

		/// <summary>
		/// Signs data with a complete context (GSSAPI's MIC).
		/// </summary>
		public static byte[] MakeSignature(CtxtHandle context, byte[] data)
		{
			SecBufferDesc message = new SecBufferDesc(2);
			message.SetBuffer(0, SecBufferData, data);
			message.SetBuffer(1, SecBufferToken, new byte[QuerySizes(context).MaxSignature]);
			int status = MakeSignature(context.GetPointer(), 0, message.GetPointer(), 0);
			if (status != SecEOk)
				throw Error("MakeSignature", status);
			return message.GetBuffer(1);
		}

		private static SspiException Error(string function, int status)
		{
			return new SspiException(string.Format(CultureInfo.InvariantCulture, "{0} failed with SSPI status 0x{1:X8}.", function, status), status);
		}

		[DllImport("secur32.dll", EntryPoint = "QuerySecurityPackageInfoW", CharSet = CharSet.Unicode)]
		private static extern int QuerySecurityPackageInfo(string packageName, out IntPtr info);

		[DllImport("secur32.dll")]
		private static extern int FreeContextBuffer(IntPtr buffer);

		[DllImport("secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode)]
		private static extern int AcquireCredentialsHandle(string principal, string package, CredentialUse credentialUse, IntPtr logonId, IntPtr authData, IntPtr getKeyFunction, IntPtr getKeyArgument, IntPtr credential, out long expiry);

		[DllImport("secur32.dll", EntryPoint = "AcquireCredentialsHandleW", CharSet = CharSet.Unicode)]
		private static extern int AcquireCredentialsHandle(string principal, string package, CredentialUse credentialUse, IntPtr logonId, ref AuthIdentity authData, IntPtr getKeyFunction, IntPtr getKeyArgument, IntPtr credential, out long expiry);

		[DllImport("secur32.dll", EntryPoint = "InitializeSecurityContextW", CharSet = CharSet.Unicode)]
		private static extern int InitializeSecurityContext(IntPtr credential, IntPtr context, string targetName, SspiRequirements contextRequirements, int reserved1, SspiDataRepresentation targetDataRepresentation, IntPtr input, int reserved2, IntPtr newContext, IntPtr output, out int contextAttributes, out long expiry);

		[DllImport("secur32.dll", EntryPoint = "QueryContextAttributesW")]
		private static extern int QueryContextAttributes(IntPtr context, int attribute, out SecPkgContextSizes sizes);

		[DllImport("secur32.dll")]
		private static extern int MakeSignature(IntPtr context, int qualityOfProtection, IntPtr message, int sequenceNumber);

		/// <summary>
		/// DeleteSecurityContext: releases a context handle.
		/// </summary>
		[DllImport("secur32.dll", EntryPoint = "DeleteSecurityContext")]
		internal static extern int IB(IntPtr context);

		/// <summary>
		/// FreeCredentialsHandle: releases a credential handle.
		/// </summary>
		[DllImport("secur32.dll", EntryPoint = "FreeCredentialsHandle")]
		internal static extern int JB(IntPtr credential);
	}
}
