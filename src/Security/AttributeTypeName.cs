/*
 * O is the only way to build an instance, as the constructor is private: it looks the dotted OID
 * up in a fixed table and stores the name it finds, which FriendlyName returns unchanged.
 */
using System.Collections.Generic;

namespace Rebex.Security {
    /// <summary>
    /// The short name of a distinguished name attribute type, such as CN; "OID." and the dotted
    /// form for a type without one.
    /// </summary>
    class AttributeTypeName {
        /// <summary>
        /// Keys match by exact ordinal comparison, so an OID with extra spaces or leading zeros
        /// misses and takes the fallback.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
            { "2.5.4.3", "CN" },
            { "2.5.4.4", "SN" },
            { "2.5.4.5", "SERIALNUMBER" },
            { "2.5.4.6", "C" },
            { "2.5.4.7", "L" },
            { "2.5.4.8", "S" },
            { "2.5.4.9", "STREET" },
            { "2.5.4.10", "O" },
            { "2.5.4.11", "OU" },
            { "2.5.4.12", "T" },
            { "2.5.4.42", "G" },
            { "2.5.4.43", "I" },
            { "1.2.840.113549.1.9.1", "E" },
            { "0.9.2342.19200300.100.1.1", "UID" },
            { "0.9.2342.19200300.100.1.25", "DC" },
        };
        string friendlyName;
        AttributeTypeName() {
        }
        public static AttributeTypeName O(string oid) {
            AttributeTypeName result = new AttributeTypeName();
            if (!Names.TryGetValue(oid, out result.friendlyName)) {
                result.friendlyName = "OID." + oid;
            }
            return result;
        }
        public string FriendlyName {
            get {
                return this.friendlyName;
            }
        }
    }
}
