/*
 * Builds and parses the SSH key-exchange init message and negotiates algorithms between two of
 * them. The first constructor composes the client's offer from SshParameters, filtering fixed
 * preference lists through Reorder by the enabled flags. The second constructor reads a received
 * message field by field, in the order TC writes them. Negotiation methods run on the client's
 * instance with the server's as argument: DD picks key exchange and host key, ED/FD pick ciphers,
 * GD/HD pick MACs and JD/KD pick compression. Each of them takes the first client entry that the
 * server also lists.
 */
namespace Rebex.Net
{
	using System;
	using System.Text;
	using System.Collections.Generic;
	using System.Diagnostics;
	using Rebex.Security.Cryptography;
	
	internal class KexInitMessage
		: SshMessageBase
	{
		/// <summary>
		/// Composes the client offer from a random 16-byte cookie plus lists built by Reorder.
		/// Group-exchange-sha256 is listed first only when SHA-256 hashing is available. ssh-rsa
		/// comes first only when PreferredHostKeyAlgorithm equals RSA exactly; any other value puts
		/// ssh-dss first.
		/// </summary>
		public KexInitMessage(SshParameters parameters, string serverSoftwareVersion)
		{
			this.cookie = new byte[16];
			Helpers.BinaryHelper.FillRandom(this.cookie, 0, this.cookie.Length);

			var keyExchange = parameters.KeyExchangeAlgorithms;
			var encryption = parameters.EncryptionAlgorithms;
			// When preferredEncryption is not null, Reorder walks it instead of the fixed order.
			// The fixed list then only decides which names are known and which flag each maps to.
			var preferredEncryption = parameters.GetEncryptionAlgorithms();

			// OpenSSH 4.x servers that support CTR get the CBC ciphers offered first
			bool reorder = false;
			// hasCtr also gates the OpenSSH_4 check below. reorder is set only when CTR is
			// enabled, and it changes the result only in the branch where CBC is enabled too.
			bool hasCbc = (parameters.EncryptionModes & SshEncryptionMode.CBC) != 0;
			bool hasCtr = (parameters.EncryptionModes & SshEncryptionMode.CTR) != 0;
			
			// begin heuristics
			if (hasCtr && serverSoftwareVersion.IndexOf("OpenSSH_4") >= 0)
				reorder = true;
			// end heuristics

			// handle the SHA-2 use detection
			bool hasSha2 = HashingAlgorithm.IsSupported(HashingAlgorithmId.SHA256);
				
			// compose the preferred
			if (!hasSha2)
				this.kexAlgorithms = Reorder(keyExchange, 
				                             new[] { "diffie-hellman-group-exchange-sha1", "diffie-hellman-group14-sha1", "diffie-hellman-group1-sha1" },
				                             new Enum[] { SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1, SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1, SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1 });
			else
				this.kexAlgorithms = Reorder(keyExchange, 
				                             new[] { "diffie-hellman-group-exchange-sha256", "diffie-hellman-group-exchange-sha1", "diffie-hellman-group14-sha1", "diffie-hellman-group1-sha1" },
				                             new Enum[] { SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA256, SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1, SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1, SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1 });

			// reorder supported host key
			if (parameters.PreferredHostKeyAlgorithm != SshHostKeyAlgorithm.RSA)
				this.serverHostKeyAlgorithms = Reorder(parameters.HostKeyAlgorithms, 
				                                       new[] { "ssh-dss", "ssh-rsa" },
				                                       new Enum[] { SshHostKeyAlgorithm.DSS, SshHostKeyAlgorithm.RSA });
			else
				this.serverHostKeyAlgorithms = Reorder(parameters.HostKeyAlgorithms,
				                                       new[] { "ssh-rsa", "ssh-dss" },
				                                       new Enum[] { SshHostKeyAlgorithm.RSA, SshHostKeyAlgorithm.DSS });

			// plain arcfour is left out unless a preferred order is given
			string[] arcfour = new[]{ "arcfour" };

			// handle the CBC/CTR
			if (CryptoHelper.UseFipsAlgorithmsOnly)
			{
				// In FIPS-only mode no CTR, Twofish, Blowfish or arcfour name is offered. With CBC
				// disabled the cipher list is empty, so Negotiate returns null for both
				// directions.
				if (hasCbc)
				{
					// a special case for FIPS mode, when AES is not available
					if (!SymmetricKeyAlgorithm.IsSupported(SymmetricKeyAlgorithmId.AES))
						encryptionAlgsClientToServer = Reorder(encryption, new[] { "3des-cbc" },
						                         new Enum[] { SshEncryptionAlgorithm.TripleDES },
						                         preferredEncryption, arcfour);
					else
						encryptionAlgsClientToServer = Reorder(encryption, new[] { "aes256-cbc", "aes192-cbc", "aes128-cbc", "3des-cbc" },
						                         new Enum[] { SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.TripleDES },
						                         preferredEncryption, arcfour);
				}
				else
					encryptionAlgsClientToServer = new string[0];
			}
			else
			{
				// The branches differ only in which modes they list and in what order. Example:
				// with CTR and CBC enabled against a server reporting OpenSSH_4, every CBC and
				// arcfour name precedes any CTR name. Without that version string, the AES CTR
				// names come before the AES CBC ones. With neither mode enabled, only the arcfour
				// variants remain.
				if (hasCtr && hasCbc && reorder)
					encryptionAlgsClientToServer = Reorder(encryption, new[] { "aes256-cbc", "aes192-cbc", "aes128-cbc", "3des-cbc", "twofish256-cbc", "twofish192-cbc", "twofish128-cbc", "twofish-cbc", "blowfish-cbc", "arcfour256", "arcfour128", "arcfour", "aes256-ctr", "aes192-ctr", "aes128-ctr", "3des-ctr", "twofish256-ctr", "twofish192-ctr", "twofish128-ctr", "blowfish-ctr" },
					                         new Enum[] { SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.TripleDES, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Blowfish, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.TripleDES, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Blowfish },
					                         preferredEncryption, arcfour);
				else if (hasCtr && hasCbc)
					encryptionAlgsClientToServer = Reorder(encryption, new[] { "aes256-ctr", "aes192-ctr", "aes128-ctr", "aes256-cbc", "aes192-cbc", "aes128-cbc", "3des-ctr", "3des-cbc", "twofish256-ctr", "twofish192-ctr", "twofish128-ctr", "twofish256-cbc", "twofish192-cbc", "twofish128-cbc", "twofish-cbc", "blowfish-ctr", "blowfish-cbc", "arcfour256", "arcfour128", "arcfour" },
					                         new Enum[] { SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.TripleDES, SshEncryptionAlgorithm.TripleDES, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Blowfish, SshEncryptionAlgorithm.Blowfish, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4 },
					                         preferredEncryption, arcfour);
				else if (hasCbc)
					encryptionAlgsClientToServer = Reorder(encryption, new[] { "aes256-cbc", "aes192-cbc", "aes128-cbc", "3des-cbc", "twofish256-cbc", "twofish192-cbc", "twofish128-cbc", "twofish-cbc", "blowfish-cbc", "arcfour256", "arcfour128", "arcfour" },
					                         new Enum[] { SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.TripleDES, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Blowfish, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4 },
					                         preferredEncryption, arcfour);
				else if (hasCtr)
					encryptionAlgsClientToServer = Reorder(encryption, new[] { "aes256-ctr", "aes192-ctr", "aes128-ctr", "3des-ctr", "twofish256-ctr", "twofish192-ctr", "twofish128-ctr", "blowfish-ctr", "arcfour256", "arcfour128", "arcfour" },
											 new Enum[] { SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.AES, SshEncryptionAlgorithm.TripleDES, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Twofish, SshEncryptionAlgorithm.Blowfish, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4 },
					                         preferredEncryption, arcfour);
				else
					encryptionAlgsClientToServer = Reorder(encryption, new[] { "arcfour256", "arcfour128", "arcfour" },
					                         new Enum[] { SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4, SshEncryptionAlgorithm.RC4 },
					                         preferredEncryption, arcfour);
			}

			// handle the SHA-1/SHA-2 thing
			if (!hasSha2)
			{
				// only SHA-1 is supported
				if (!CryptoHelper.UseFipsAlgorithmsOnly)
					this.macAlgsClientToServer = Reorder(parameters.MacAlgorithms, 
					                       new[] { "hmac-sha1", "hmac-md5", "hmac-sha1-96", "hmac-md5-96" },
					                       new Enum[] { SshMacAlgorithm.SHA1, SshMacAlgorithm.MD5, SshMacAlgorithm.SHA1, SshMacAlgorithm.MD5 });
				else
					this.macAlgsClientToServer = Reorder(parameters.MacAlgorithms, 
					                       new[] { "hmac-sha1", "hmac-sha1-96" },
					                       new Enum[] { SshMacAlgorithm.SHA1, SshMacAlgorithm.SHA1 });
			}
			else
			{
				// also SHA-2 is supported
				if (!CryptoHelper.UseFipsAlgorithmsOnly)
					this.macAlgsClientToServer = Reorder(parameters.MacAlgorithms, 
					                       new[] { "hmac-sha2-256", "hmac-sha2-512", "hmac-sha1", "hmac-md5", "hmac-sha1-96", "hmac-md5-96" },
					                       new Enum[] { SshMacAlgorithm.SHA256, SshMacAlgorithm.SHA512, SshMacAlgorithm.SHA1, SshMacAlgorithm.MD5, SshMacAlgorithm.SHA1, SshMacAlgorithm.MD5 });
				else
					this.macAlgsClientToServer = Reorder(parameters.MacAlgorithms, 
					                       new[] { "hmac-sha2-256", "hmac-sha2-512", "hmac-sha1", "hmac-sha1-96" },
					                       new Enum[] { SshMacAlgorithm.SHA256, SshMacAlgorithm.SHA512, SshMacAlgorithm.SHA1, SshMacAlgorithm.SHA1 });
			}

			// compression
			this.compAlgsClientToServer = parameters.Compression ? new[] { "zlib", "zlib@openssh.com", "none" } : new[] { "none", "zlib", "zlib@openssh.com" };

			// languages and empty are zero-length, and firstPacketFollows keeps its default false,
			// so an offer built here always sends false for that flag.
			this.empty = new string[0];

			// The server-to-client fields alias the client-to-server arrays, so both directions
			// offer the same choices. Compression only decides whether zlib or none comes first.
			// Because the client's order wins in Negotiate, none is picked when Compression is off
			// and the server lists it.
			this.compAlgsServerToClient = this.compAlgsClientToServer;
			this.macAlgsServerToClient = this.macAlgsClientToServer;
			this.encryptionAlgsServerToClient = this.encryptionAlgsClientToServer;
			this.languages = this.empty;
		}
		
		/// <summary>
		/// Parses a received init message. Fields are taken one after another from a single
		/// SshDataReader, so the order here must match TC exactly. Unlike the composing
		/// constructor, each direction keeps its own list as the peer sent it.
		/// </summary>
		public KexInitMessage(byte[] data, int offset, int length, Encoding encoding)
		{
			SshDataReader packet = new SshDataReader(data, offset, length, encoding);

			// packet type
			int packetType = packet.Q();
			if (packetType != (int)SshMessageType.KexInit)
				throw new SshException(SshDisconnectReason.ProtocolError, String.Format(System.Globalization.CultureInfo.InvariantCulture, "Unexpected packet {0}.", packetType));

			// cookie
			this.cookie = packet.V(16);

			// algorithms
			this.kexAlgorithms = packet.AB();
			this.serverHostKeyAlgorithms = packet.AB();
			this.encryptionAlgsClientToServer = packet.AB();
			this.encryptionAlgsServerToClient = packet.AB();
			this.macAlgsClientToServer = packet.AB();
			this.macAlgsServerToClient = packet.AB();
			this.compAlgsClientToServer = packet.AB();
			this.compAlgsServerToClient = packet.AB();

			// unused & discardable
			this.languages = packet.AB();
			this.empty = packet.AB();
			this.firstPacketFollows = packet.R();

			// reserved
			packet.T();
		}

		public bool AD
		{
			get { return this.firstPacketFollows; }
		}

		/// <summary>
		/// Reports whether both messages rank the same key exchange and host key algorithm first.
		/// An empty list on either side gives false, which also keeps the index-zero comparisons in
		/// range.
		/// </summary>
		public bool BD(KexInitMessage server)
		{
			if (this.kexAlgorithms.Length == 0 || server.kexAlgorithms.Length == 0)
				return false;
			
			if (this.serverHostKeyAlgorithms.Length == 0 || server.serverHostKeyAlgorithms.Length == 0)
				return false;
			
			// check whether the first choices match
			if (this.kexAlgorithms[0] != server.kexAlgorithms[0])
				return false;
			if (this.serverHostKeyAlgorithms[0] != server.serverHostKeyAlgorithms[0])
				return false;

			return true;
		}

		/// <summary>
		/// For each client entry in turn the whole server list is scanned, so the first client
		/// entry the server lists anywhere wins, whatever the server's order. Example: client {a,
		/// b} and server {b, a} yield a. Comparison is ordinal string equality, and null means
		/// there is no common entry, as when either list is empty.
		/// </summary>
		private static string Negotiate(string[] client, string[] server)
		{
			for (int i = 0; i < client.Length; i++)
				for (int j = 0; j < server.Length; j++)
					if (client[i] == server[j])
						return server[j];

			return null;
		}

		/// <summary>
		/// Negotiate the key exchange algorithm and the hash algorithm for the key exchange.
		/// </summary>
		/// <returns>The negotiated key exchange protocol.</returns>
		public SshKeyExchange DD(KexInitMessage server, out SshKeyExchangeAlgorithm keyExchange, out SshHostKeyAlgorithm hostKeyAlgorithm, out IHashTransform hashTransform)
		{
			// The client's order decides the winner (RFC 4253 section 7.1).
			string algorithm = Negotiate(this.kexAlgorithms, server.kexAlgorithms);
			// If either negotiation returns null, every out value is set to None or null and the
			// method returns null.
			string hostKey = Negotiate(this.serverHostKeyAlgorithms, server.serverHostKeyAlgorithms);
			if (algorithm == null || hostKey == null)
			{
				keyExchange = SshKeyExchangeAlgorithm.None;
				hostKeyAlgorithm = SshHostKeyAlgorithm.None;
				hashTransform = null;
				return null;
			}

			// Only ssh-rsa and ssh-dss map to a host key type; any other agreed name throws
			// NotSupportedException after a debug assertion.
			switch (hostKey)
			{
				case "ssh-rsa":
					hostKeyAlgorithm = SshHostKeyAlgorithm.RSA;
					break;
				case "ssh-dss":
					hostKeyAlgorithm = SshHostKeyAlgorithm.DSS;
					break;
				default:
					Debug.Assert(false);
					throw new NotSupportedException();
			}
		
			// which hash method should be used with this key exchange mode
			HashingAlgorithmId hashMethod = HashingAlgorithmId.SHA1;
			// keySizeInBits stays 0 for both group-exchange modes, and that zero selects
			// SshGroupExchangeKeyExchange below. The fixed-group modes set 2 or 14 and get
			// SshDiffieHellmanGroupKeyExchange with that value.
			int keySizeInBits = 0;

			switch (algorithm)
			{
				case "diffie-hellman-group1-sha1":
					keyExchange = SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1;
					keySizeInBits = 2;
					break;
					
				case "diffie-hellman-group14-sha1":
					keyExchange = SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1;
					keySizeInBits = 14;
					break;
					
				case "diffie-hellman-group-exchange-sha1":
					keyExchange = SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1;
					break;

				case "diffie-hellman-group-exchange-sha256":
					keyExchange = SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA256;
					hashMethod = HashingAlgorithmId.SHA256;
					break;
					
				// An unknown key-exchange name returns null with hashTransform null, although
				// hostKeyAlgorithm has already been set.
				default:
					Debug.Assert(false, algorithm);
					keyExchange = SshKeyExchangeAlgorithm.None;
					hashTransform = null;
					return null;
			}

			// The transform reaches the caller through the out parameter in every successful case,
			// but only the group-exchange object is built with it.
			hashTransform = new HashingAlgorithm(hashMethod).CreateTransform();

			if (keySizeInBits == 0) 
				return new SshGroupExchangeKeyExchange(hostKey, hashTransform);

			return new SshDiffieHellmanGroupKeyExchange(keySizeInBits, hostKey);
		}

		/// <summary>
		/// Negotiate the encryption method for data sent from client to server.
		/// </summary>
		public SshCipherInfo ED(KexInitMessage server)
		{
			// Client-to-server cipher; the second SshCipherInfo argument is true here and false in
			// FD. Null is returned when M of the built info is null.
			SshCipherInfo transform = new SshCipherInfo(Negotiate(this.encryptionAlgsClientToServer, server.encryptionAlgsClientToServer), true);
			return transform.M == null ? null : transform;
		}

		public SshCipherInfo FD(KexInitMessage server)
		{
			SshCipherInfo transform = new SshCipherInfo(Negotiate(this.encryptionAlgsServerToClient, server.encryptionAlgsServerToClient), false);
			return transform.M == null ? null : transform;
		}

		/// <summary>
		/// GD and HD each negotiate one direction, then ParseMac turns the agreed name into its
		/// parameters. An unknown or missing name yields null.
		/// </summary>
		public SshMacInfo GD(KexInitMessage server)
		{
			var algorithm = Negotiate(this.macAlgsClientToServer, server.macAlgsClientToServer);
			return ParseMac(algorithm);
		}

		public SshMacInfo HD(KexInitMessage server)
		{
			var algorithm = Negotiate(this.macAlgsServerToClient, server.macAlgsServerToClient);
			return ParseMac(algorithm);
		}

		/// <summary>
		/// Only a zlib name comes back. An agreed none, an unknown name and no match all give null,
		/// so null covers both no compression and no agreement.
		/// </summary>
		public string JD(KexInitMessage server)
		{
			var algorithm = Negotiate(this.compAlgsClientToServer, server.compAlgsClientToServer);
			return ParseZlib(algorithm);
		}

		public string KD(KexInitMessage server)
		{
			var algorithm = Negotiate(this.compAlgsServerToClient, server.compAlgsServerToClient);
			return ParseZlib(algorithm);
		}

		private static string ParseZlib(string algorithm)
		{
			switch (algorithm)
			{
				case "zlib":
				case "zlib@openssh.com":
					return algorithm;

				default:
					// either none or garbage
					return null;
			}
		}

		/// <summary>
		/// The first number is each hash's full digest size in bytes (16, 20, 32 or 64). The -96
		/// variants use 12, that is 96 bits, as the second number, while the others repeat the
		/// digest size.
		/// </summary>
		private static SshMacInfo ParseMac(string algorithm)
		{
			switch (algorithm)
			{
				case "hmac-md5":
					return new SshMacInfo(algorithm, HashingAlgorithmId.MD5, SshMacAlgorithm.MD5, 16, 16);
				case "hmac-md5-96":
					return new SshMacInfo(algorithm, HashingAlgorithmId.MD5, SshMacAlgorithm.MD5, 16, 12);
				case "hmac-sha1":
					return new SshMacInfo(algorithm, HashingAlgorithmId.SHA1, SshMacAlgorithm.SHA1, 20, 20);
				case "hmac-sha1-96":
					return new SshMacInfo(algorithm, HashingAlgorithmId.SHA1, SshMacAlgorithm.SHA1, 20, 12);
				case "hmac-sha2-256":
					return new SshMacInfo(algorithm, HashingAlgorithmId.SHA256, SshMacAlgorithm.SHA256, 32, 32);
				case "hmac-sha2-512":
					return new SshMacInfo(algorithm, HashingAlgorithmId.SHA512, SshMacAlgorithm.SHA512, 64, 64);
				default:
					// unsupported or none
					return null;
			}
		}


		/// <summary>
		/// Field order is the type byte, the cookie, ten name-lists, the first-packet flag and a
		/// zero reserved uint. The parsing constructor reads the fields in this same order.
		/// </summary>
		public override void TC(SshMessageBuffer buf)
		{
			TC(buf, (byte)SshMessageType.KexInit);
			TC(buf, this.cookie, true);
			TC(buf, this.kexAlgorithms);
			TC(buf, this.serverHostKeyAlgorithms);
			TC(buf, this.encryptionAlgsClientToServer);
			TC(buf, this.encryptionAlgsServerToClient);
			TC(buf, this.macAlgsClientToServer);
			TC(buf, this.macAlgsServerToClient);
			TC(buf, this.compAlgsClientToServer);
			TC(buf, this.compAlgsServerToClient);
			TC(buf, this.languages);
			TC(buf, this.empty);
			TC(buf, this.firstPacketFollows);
			TC(buf, (uint)0);
		}

		/// <summary>
		/// Returns an ordered subset of allValues, where allFlags[i] pairs with allValues[i]. A
		/// name survives only if its flag ANDed with preferred, both converted to Int64, is
		/// nonzero. Without reorder, names follow allValues order and exclude drops the listed
		/// ones. With reorder, its order is used, unknown names and repeats are skipped, and
		/// exclude is ignored.
		/// </summary>
		private static string[] Reorder(Enum preferred, string[] allValues, Enum[] allFlags, string[] reorder = null, string[] exclude = null)
		{
			if (allValues.Length != allFlags.Length)
				throw new ArgumentException(String.Format("Array length mismatch ({0}).", String.Join(",", allValues)));

			// A null reorder is replaced by allValues itself, and the loop tells the modes apart
			// by reference. Passing allValues as reorder therefore also selects the default mode.
			if (reorder == null)
				reorder = allValues;

			var result = new List<string>();

			for (int i = 0; i < reorder.Length; i++)
			{
				int offset;
				string algorithm;

				// push the preferred to the front...
				if (reorder == allValues)
				{
					offset = i;
					algorithm = allValues[offset];
					if (exclude != null && Array.IndexOf(exclude, algorithm) >= 0)
						continue;
				}
				else
				{
					// ... or reorder according to the list
					algorithm = reorder[i];
					// Example: reorder {x, aes128-cbc, aes128-cbc} skips x and adds aes128-cbc
					// once if its flag is enabled. The repeat is skipped.
					offset = Array.IndexOf(allValues, algorithm);
					if (offset < 0)
						continue;

					// avoid duplicity in the list
					if (result.Contains(algorithm))
						continue;
				}

				// add if set
				if ((Convert.ToInt64(allFlags[offset], System.Globalization.CultureInfo.InvariantCulture) & Convert.ToInt64(preferred, System.Globalization.CultureInfo.InvariantCulture)) != 0)
					result.Add(algorithm);
			}

			return result.ToArray();
		}

		/// <summary>
		/// None of these fields changes after construction; in a composed message the
		/// server-to-client lists are the same arrays as the client-to-server ones.
		/// </summary>
		byte[] cookie;

		string[] kexAlgorithms;
		string[] serverHostKeyAlgorithms;
		string[] encryptionAlgsClientToServer, encryptionAlgsServerToClient;
		string[] macAlgsClientToServer, macAlgsServerToClient;
		string[] compAlgsClientToServer, compAlgsServerToClient;
		string[] languages;
		string[] empty;

		bool firstPacketFollows;
	}
}
