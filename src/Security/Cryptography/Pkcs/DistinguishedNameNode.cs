using Rebex.Security.Certificates;

namespace Rebex.Security.Cryptography.Pkcs
{
    internal class DistinguishedNameNode : Asn1RawNode
    {
        private DistinguishedName distinguishedName;

        public DistinguishedNameNode() { }
        /// <summary>
        /// The base is built from the name's encoding, so the raw bytes and the DistinguishedName
        /// match from the start.
        /// </summary>
        public DistinguishedNameNode(DistinguishedName distinguishedName) : base(distinguishedName.ToArray()) { this.distinguishedName = distinguishedName; }

        public DistinguishedName L { get { return this.distinguishedName; } }
        public override void XH()
        {
            base.XH();
            // After parsing, the name is rebuilt from the raw bytes, so L works for parsed
            // instances as well as constructed ones.
            this.distinguishedName = new DistinguishedName(base.Value);
        }
    }
}
