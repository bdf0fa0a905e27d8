using System;

namespace Rebex.Net
{
	/// <summary>
	/// Parameter object for creating secure channels.
	/// </summary>
	public class SshParameters
	{
		private SshMacAlgorithm encryption_integrity = SshMacAlgorithm.Any;
		private SshEncryptionAlgorithm encryption_algorithm
		  = SshEncryptionAlgorithm.Any;
		private string[] encryption_algorithm_ids;
		private SshKeyExchangeAlgorithm key_exchange
		  = SshKeyExchangeAlgorithm.Any;
		private SshHostKeyAlgorithm host_key
		  = SshHostKeyAlgorithm.Any;
		private SshHostKeyAlgorithm host_key_preferred
		  = SshHostKeyAlgorithm.DSS;
		private bool compression = false;
		private SshEncryptionMode encryption_mode = SshEncryptionMode.Any;
		private SshAuthenticationMethod authentication
		  = SshAuthenticationMethod.Any;
		private bool immutable = false;

		/// <summary>
		/// Makes a copy of the current instance of the
		/// <see cref="SshParameters"/> object.
		/// </summary>
		/// <returns></returns>
		/// <remarks>
		/// This method is provided primarily for customizing the instance
		/// of the <see cref="SshParameters"/> object.
		/// The copy is never locked, even if the original is.
		/// </remarks>
		public SshParameters Clone()
		{
			// The new instance starts unlocked and the flag is not copied, so a clone of a locked
			// object can always be edited.
			SshParameters copy = new SshParameters();

			copy.encryption_integrity = this.encryption_integrity;
			copy.encryption_algorithm = this.encryption_algorithm;
			// The ID array is shared with the copy rather than duplicated. This works only because
			// no member changes the array in place: the setter stores its own clone and the getter
			// hands out a clone.
			copy.encryption_algorithm_ids = this.encryption_algorithm_ids;
			copy.key_exchange = this.key_exchange;
			copy.host_key = this.host_key;
			copy.host_key_preferred = this.host_key_preferred;
			copy.compression = this.compression;
			copy.encryption_mode = this.encryption_mode;
			copy.authentication = this.authentication;

			return copy;
		}

		/// <summary>
		/// Returns a locked copy and leaves this instance editable. A session keeps the copy, so
		/// later edits to the caller's object cannot change the settings that session uses.
		/// </summary>
		internal SshParameters Immutable()
		{
			SshParameters copy = this.Clone();
			copy.immutable = true;
			return copy;
		}

		/// <summary>
		/// Every guarded setter calls this before it validates the value. A locked object therefore
		/// throws InvalidOperationException even when the value would also fail validation.
		/// </summary>
		private void valid_for_change()
		{
			if (immutable)
			{
				throw new InvalidOperationException(
				  "Cannot change parameters that are being used for a session.");
			}
		}

		internal bool IsImmutable 
		{
			get
			{
				return immutable;
			}
		}

		/// <summary>
		/// MAC algorithms to use for integrity protection
		/// (detection of malicious tampering with data in transit).
		/// </summary>
		/// <exception cref="System.ArgumentException">
		/// An empty value is assigned to the property.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// This object is being used by an active SSH session, therefore
		/// its contents cannot be modified. To modify values, a copy
		/// of this object must be used.
		/// </exception>
		public SshMacAlgorithm MacAlgorithms
		{
			get
			{
				return encryption_integrity;
			}
			set
			{
				// check immutability
				valid_for_change();

				// check validity
				if (value == SshMacAlgorithm.None)
				{
					throw new ArgumentException(
					  "Missing algorithm.",
					  "value");
				}

				// store the value
				encryption_integrity = value;
			}
		}

		/// <summary>
		/// Encryption algorithms to use for privacy protection
		/// (preventing eavesdropping of data in transit).
		/// </summary>
		/// <exception cref="System.ArgumentException">
		/// An empty value is assigned to the property.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// This object is being used by an active SSH session, therefore
		/// its contents cannot be modified. To modify values, a copy
		/// of this object must be used.
		/// </exception>
		public SshEncryptionAlgorithm EncryptionAlgorithms
		{
			get
			{
				return encryption_algorithm;
			}
			set
			{
				// check immutability
				valid_for_change();

				// check validity
				if (value == SshEncryptionAlgorithm.None)
				{
					throw new ArgumentException(
					  "Missing algorithm.",
					  "value");
				}

				// store the value
				encryption_algorithm = value;
			}
		}

		/// <summary>
		/// Retrieves a copy of the list of allowed encryption algorithm IDs.
		/// Returns null when the list is unset.
		/// </summary>
		/// <returns></returns>
		public string[] GetEncryptionAlgorithms()
		{
			if (encryption_algorithm_ids == null)
				return null;
			// Hands out a copy, so callers cannot change the stored list, including one held by a
			// locked object.
			return (string[])encryption_algorithm_ids.Clone();
		}

		/// <summary>
		/// Sets the list of encryption algorithm IDs to allow.
		/// A null or empty list unsets it.
		/// </summary>
		/// <param name="algorithmIds"></param>
		public void SetEncryptionAlgorithms(params string[] algorithmIds)
		{
			// check immutability
			valid_for_change();

			// A null list and an empty list both clear the setting. The getter then returns null
			// and never an empty array.
			if (algorithmIds == null || algorithmIds.Length == 0)
			{
				encryption_algorithm_ids = null;
				return;
			}

			// Stores a private copy, so later changes to the caller's array do not reach this
			// object.
			encryption_algorithm_ids = (string[])algorithmIds.Clone();
		}

		/// <summary>
		/// Encryption algorithm modes to use for data transfer.
		/// </summary>
		/// <exception cref="System.ArgumentException">
		/// An empty value is assigned to the property.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// This object is being used by an active SSH session, therefore
		/// its contents cannot be modified. To modify values, a copy
		/// of this object must be used.
		/// </exception>
		public SshEncryptionMode EncryptionModes
		{
			get
			{
				return encryption_mode;
			}
			set
			{
				// check immutability
				valid_for_change();

				// check validity
				if (value == SshEncryptionMode.None)
				{
					throw new ArgumentException(
					  "Missing algorithm.",
					  "value");
				}

				// store the value
				encryption_mode = value;
			}
		}

		/// <summary>
		/// Methods that are allowed for user authentication.
		/// </summary>
		/// <exception cref="System.ArgumentException">
		/// An empty value is assigned to the property.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// This object is being used by an active SSH session, therefore
		/// its contents cannot be modified. To modify values, a copy
		/// of this object must be used.
		/// </exception>
		public SshAuthenticationMethod AuthenticationMethods
		{
			get
			{
				return authentication;
			}
			set
			{
				// check immutability
				valid_for_change();

				// check validity
				if (value == SshAuthenticationMethod.None)
				{
					throw new ArgumentException(
					  "Missing algorithm.",
					  "value");
				}

				// store the value
				authentication = value;
			}
		}

		/// <summary>
		/// Algorithms used to exchange secret encryption keys.
		/// </summary>
		/// <exception cref="System.ArgumentException">
		/// An empty value is assigned to the property.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// This object is being used by an active SSH session, therefore
		/// its contents cannot be modified. To modify values, a copy
		/// of this object must be used.
		/// </exception>
		public SshKeyExchangeAlgorithm KeyExchangeAlgorithms
		{
			get
			{
				return key_exchange;
			}
			set
			{
				// check immutability
				valid_for_change();

				// check validity
				if (value == SshKeyExchangeAlgorithm.None)
				{
					throw new ArgumentException(
					  "Missing algorithm.",
					  "value");
				}

				// store the value
				key_exchange = value;
			}
		}

		/// <summary>
		/// Algorithms used to sign the keys in key exchange step.
		/// </summary>
		/// <exception cref="System.ArgumentException">
		/// An empty value is assigned to the property.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// This object is being used by an active SSH session, therefore
		/// its contents cannot be modified. To modify values, a copy
		/// of this object must be used.
		/// </exception>
		public SshHostKeyAlgorithm HostKeyAlgorithms
		{
			get
			{
				return host_key;
			}
			set
			{
				// check immutability
				valid_for_change();

				// check validity
				if (value == SshHostKeyAlgorithm.None)
				{
					throw new ArgumentException(
					  "Missing algorithm.",
					  "value");
				}

				// store the value
				host_key = value;
			}
		}

		/// <summary>
		/// Preferred algorithm to be used for signing the keys in
		/// the underlaying key exchange procedure.
		/// </summary>
		/// <exception cref="System.ArgumentException">
		/// An empty value or a value other than RSA or DSS is assigned
		/// to the property.
		/// </exception>
		/// <exception cref="System.InvalidOperationException">
		/// This object is being used by an active SSH session, therefore
		/// its contents cannot be modified. To modify values, a copy
		/// of this object must be used.
		/// </exception>
		public SshHostKeyAlgorithm PreferredHostKeyAlgorithm
		{
			get
			{
				return host_key_preferred;
			}
			set
			{
				// check immutability
				valid_for_change();

				// store the value
				switch (value)
				{
					case SshHostKeyAlgorithm.None:
						throw new ArgumentException(
						  "Missing algorithm.",
						  "value");
					case SshHostKeyAlgorithm.DSS:
					case SshHostKeyAlgorithm.RSA:
						host_key_preferred = value;
						break;
					default:
						throw new ArgumentException(
						  "Either RSA or DSS has to be specified.",
						  "value");
				}
			}
		}

		/// <summary>
		/// Gets or sets use of compression.
		/// </summary>
		public bool Compression
		{
			get
			{
				return compression;
			}
			// This setter neither checks the lock nor validates the value.
			set
			{
				// store the value
				compression = value;
			}
		}
	}
}
