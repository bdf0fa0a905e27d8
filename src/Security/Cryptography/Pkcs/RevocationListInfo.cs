using System;

using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
	/// <summary>
	/// Contains basic information about the <see cref="X509Crl"/> object.
	/// </summary>
	public class RevocationListInfo
	{
		private DateTime thisUpdate;
		private DateTime nextUpdate;

		/// <summary>
		/// Creates a new instance of the <see cref="RevocationListInfo"/> with the default start and end-time for this CRL.
		/// </summary>
		public RevocationListInfo()
		{
			//the current time without seconds
			DateTime now = DateTime.Now;
			// Seconds and sub-second ticks are dropped, so 10:42:37.5 becomes 10:42:00 and
			// NextUpdate then defaults to exactly 7 days later at 10:42:00.
			this.thisUpdate = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

			//the CRL is valid for 7 days
			this.nextUpdate = this.thisUpdate.AddDays(7);
		}

		/// <summary>
		/// Specifies the issue time for the current CRL.
		/// </summary>
		public DateTime ThisUpdate
		{
			get
			{
				return this.thisUpdate;
			}
			set
			{
				//check the minimal time of UTC
				if (value.ToUniversalTime().Year < 1970)
				{
					// Only the UTC year is checked, so a local time late on 31 December 1969 can
					// pass or fail depending on the machine's offset.
					throw new ArgumentException("Invalid date.", "value");
				}

				this.thisUpdate = value;
			}
		}

		/// <summary>
		/// Specifies the expiration time for the next CRL.
		/// </summary>
		public DateTime NextUpdate
		{
			get
			{
				return this.nextUpdate;
			}
			set
			{
				//check the minimal time of UTC
				if (value.ToUniversalTime().Year < 1970)
				{
					throw new ArgumentException("Invalid date.", "value");
				}

				this.nextUpdate = value;
			}
		}
	}
}
