namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// An ASN.1 OBJECT IDENTIFIER in its dotted form, such as "2.5.4.3".
	/// </summary>
	public class ObjectIdentifier
	{
		private readonly string _value;

		public ObjectIdentifier(string oid)
		{
			if (oid == null)
				throw new System.ArgumentNullException("oid");

			_value = oid;
		}

		public ObjectIdentifier(ObjectIdentifier oid)
			: this(oid.Value)
		{
		}

		/// <summary>
		/// Gets the dotted form.
		/// </summary>
		public string Value
		{
			get { return _value; }
		}

		public static explicit operator ObjectIdentifier(string oid)
		{
			return new ObjectIdentifier(oid);
		}
	}
}
