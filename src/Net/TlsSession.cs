/*
 * Keeps TLS session data (master secret, client random, read and write state, protocol) in a
 * static hashtable keyed by a session id string, so a later handshake can find it again. GetSid
 * turns raw id bytes into that key. Add stores a full session, AddPresence stores an empty
 * placeholder, and Lookup fetches an entry and touches it. Clean prunes entries under the cache
 * lock by idle time and age.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace Rebex.Net
{
	public class TlsSession
	{
		private string sessionid;
		private int createdTick, lastUsedTick;
		/// <summary>
		/// Counts Touch calls, capped at int.MaxValue, and is exposed as KnownToExist; zero means
		/// the session was never looked up after it was stored.
		/// </summary>
		private int usedCounter;
		private byte[] masterSecret, clientRandom;
		private CertificateMessage readState;
		private CertificateMessage writeState;
		private Int32 protocol;
		internal TlsSession(string sessionid, byte[] masterSecret, byte[] clientRandom,
			CertificateMessage writeState, CertificateMessage readState, Int32 protocol)
		{
			this.sessionid = sessionid;
			// Ticks are Environment.TickCount milliseconds, and both start equal, so a fresh entry
			// counts as just used.
			this.createdTick = this.lastUsedTick = Environment.TickCount;
			this.masterSecret = masterSecret;
			this.clientRandom = clientRandom;
			this.writeState = writeState;
			this.readState = readState;
			this.protocol = protocol;
			this.usedCounter = 0;
		}
		internal string SessionId
		{
			get
			{
				return this.sessionid;
			}
		}
		internal int CreatedTick
		{
			get
			{
				return this.createdTick;
			}
		}
		internal int LastUsedTick
		{
			get
			{
				return this.lastUsedTick;
			}
		}
		internal void Touch()
		{
			if (this.usedCounter < int.MaxValue)
				this.usedCounter++;
			this.lastUsedTick = Environment.TickCount;
		}
		private static Hashtable cache = new Hashtable();
		private static int lastClean = Environment.TickCount;
		internal static object CacheSync
		{
			get { return cache.SyncRoot; }
		}
		internal static bool Contains(string sessionId)
		{
			lock (cache.SyncRoot)
				return cache.ContainsKey(sessionId);
		}
		internal static void Add(string sessionId, TlsSession session)
		{
			lock (cache.SyncRoot)
			{
				TlsSession current = cache[sessionId] as TlsSession;
				// Only an entry with a non-null SessionId blocks the add, so a placeholder from
				// AddPresence, whose id is null, can be replaced by a full session.
				if (current != null && current.SessionId != null)
					throw new ArgumentException("This session was already added into session cache.");
				cache[sessionId] = session;
			}
		}
		internal static void AddPresence(string sessionId)
		{
			lock (cache.SyncRoot)
			{
				// Hashtable.Add throws ArgumentException when the key already exists, unlike the
				// indexer used in Add.
				cache.Add(sessionId,
					new TlsSession(null, null, null, null, null, 0));
			}
		}
		internal static TlsSession Lookup(string sessionId)
		{
			TlsSession session = cache[sessionId] as TlsSession;
			// A hit raises usedCounter above zero, which moves the entry under Clean's longer
			// retention rules.
			if (session != null)
				session.Touch();
			return session;
		}
		internal static string GetSid(byte[] value)
		{
			if (value == null || value.Length == 0)
				return null;

			// The padding is stripped from the key, so bytes {1, 2} encode as "AQI=" and become
			// "AQI".
			return Convert.ToBase64String(value, 0, value.Length).TrimEnd('=');
		}
		internal static void Clean()
		{
			lock (cache.SyncRoot)
			{
				int now = Environment.TickCount;
				int difference = now - lastClean;
				// Cleaning runs only when at least a minute has passed since lastClean and the
				// cache holds 100 or more entries.
				if (difference < 1 * 60 * 1000)
					return;

				if (cache.Count < 100)
					return;

				ArrayList cleanlist = new ArrayList();
				foreach (DictionaryEntry entry in cache)
				{
					TlsSession session = (TlsSession)entry.Value;
					int usedAgo = now - session.LastUsedTick;

					// An entry that was never looked up is dropped after more than 5 minutes idle.
					if (session.KnownToExist == 0)
					{
						// short cache validity for resumable sessions
						if (usedAgo > 5 * 60 * 1000)
							cleanlist.Add(entry.Key);
						continue;
					}

					// strict cache validity for sessions which peer is probably able to resume
					if (usedAgo > 30 * 60 * 1000)
					{
						cleanlist.Add(entry.Key);
						continue;
					}

					int createdAgo = now - session.CreatedTick;
					// An entry that was looked up survives up to 30 minutes idle, but is still
					// dropped once it is older than 24 hours.
					if (createdAgo > 24 * 60 * 60 * 1000)
						cleanlist.Add(entry.Key);
				}

				// Keys are collected first and removed afterwards because changing a Hashtable
				// while enumerating it throws.
				string[] idlist = (string[])cleanlist.ToArray(typeof(string));
				for (int i = 0; i < idlist.Length; i++)
					cache.Remove(idlist[i]);
			}
		}

		internal byte[] MasterSecret
		{
			get { return this.masterSecret; }
		}
		internal byte[] ClientRandom
		{
			get { return this.clientRandom; }
		}
		internal CertificateMessage ReadState
		{
			get { return this.readState; }
		}
		internal CertificateMessage WriteState
		{
			get { return this.writeState; }
		}
		internal Int32 Protocol
		{
            get { return protocol; }
		}
		internal int KnownToExist
		{
			get { return this.usedCounter; }
		}
	}
}
