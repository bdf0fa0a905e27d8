/*
 * Decodes a sequence of recipient encrypted keys into a collection indexed by position.
 */
namespace Rebex.Security.Cryptography.Pkcs
{
    internal class RecipientEncryptedKeyCollection : CryptographicCollection, IAsn1Node
    {
        public RecipientEncryptedKeyCollection() : base(Asn1Type.Sequence)
        {
        }

        /// <summary>
        /// Every child, whatever its type or tag, becomes a new RecipientEncryptedKey passed to MK
        /// before it is returned for decoding.
        /// </summary>
        IAsn1Node IAsn1Node.VH(Asn1Type type, bool constructed, int tag)
        {
            RecipientEncryptedKey ret = new RecipientEncryptedKey();
            MK(ret);
            return (ret);
        }


        [System.Runtime.CompilerServices.IndexerName("JK")]
        public RecipientEncryptedKey this[int index]
        {
            get { return ((RecipientEncryptedKey)base[index]); }
        }

    }
}
