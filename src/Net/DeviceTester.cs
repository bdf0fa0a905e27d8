/*
 * Supplies the SSH client's supporting types. These are event arguments for messages, server key
 * fingerprints, authentication prompts and extended data, plus fingerprint hashing, channel exit
 * status, pending global requests, forwarding handles, and two Diffie-Hellman key exchange
 * strategies. Both key exchanges build an exchange hash by feeding length-prefixed big-endian
 * fields, in a fixed order, into a hash transform. They then check the server's signature over
 * that hash and confirm the host key algorithm matches the expected one. The prompt collection
 * carries the handler's answers back as a plain string array.
 */
using Rebex.Security.Certificates;
using System;
using HashingAlgorithmId = Rebex.Security.Cryptography.HashingAlgorithmId;

namespace Rebex.Net
{
    /// <summary>
    /// Carries one text message to event handlers; the value is fixed at construction.
    /// </summary>
    [Serializable]
    public class SshMessageEventArgs : EventArgs
    {
        readonly string _message;
        public SshMessageEventArgs(string message)
        {
            this._message = message;
        }
        public string Message
        {
	        get 
	        { 
		        return _message;
	        }
        }
    }

    /// <summary>
    /// Lets a handler inspect the server's fingerprint and approve it through Accept, which starts
    /// as false.
    /// </summary>
    [Serializable]
    public class SshFingerprintEventArgs : EventArgs
    {
        readonly SshFingerprint _fingerprint;
        readonly SshPublicKey _serverKey;
        bool _accept;
        /// <summary>
        /// Built from a fingerprint alone, so ServerKey stays null.
        /// </summary>
        public SshFingerprintEventArgs(SshFingerprint fingerprint)
        {
            this._fingerprint = fingerprint;
        }
        /// <summary>
        /// Fingerprint is read from the key itself, so both properties describe the same key.
        /// </summary>
        public SshFingerprintEventArgs(SshPublicKey serverKey)
        {
            this._serverKey = serverKey;
            this._fingerprint = serverKey.Fingerprint;
        }
        public SshFingerprint Fingerprint
        {
	        get 
	        { 
		        return _fingerprint;
            }
        }
        public SshPublicKey ServerKey
        {
            get
            {
                return _serverKey;
            }
        }
        public bool Accept
        {
	        get 
	        { 
		        return _accept;
	        }
	        set 
	        { 
		        _accept = value;
	        }
        }
    }
    [Serializable]
    public class SshAuthenticationRequestEventArgs : EventArgs
    {
        readonly string _name, _instructions;
        SshAuthenticationRequestItemCollection _items;
        /// <summary>
        /// Three states: false means continue, true means cancel, and null means ignored; it starts
        /// as false.
        /// </summary>
        bool? _cancel;
        internal SshAuthenticationRequestEventArgs(string name, string instructions, string[] prompt, bool[] echo)
        {
            _cancel = false;
            this._name = name;
            this._instructions = instructions;
            this._items = new SshAuthenticationRequestItemCollection(prompt, echo);
        }
        public string Name
        {
            get
            {
                return _name;
            }
        }
        public string Instructions
        {
            get
            {
                return _instructions;
            }
        }
        public bool Cancel
        {
            // Reads true only after an explicit cancel, so after Ignore this returns false while
            // WasIgnored returns true.
            get { return _cancel == true; }
            // Assigning either value here also clears an earlier Ignore.
            set { _cancel = value; }
        }
        internal bool WasIgnored
        {
            get { return _cancel == null; }
        }
        public void Ignore()
        {
            _cancel = null;
        }
        public SshAuthenticationRequestItemCollection Items
        {
            get
            {
                return _items;
            }
        }
    }

    /// <summary>
    /// Keeps a reference to the given buffer with its offset and count rather than a copy, so the
    /// bytes are read when GetData runs.
    /// </summary>
    [Serializable]
    public class SshExtendedDataReceivedEventArgs : EventArgs
    {
        readonly byte[] _buffer;
        readonly int _offset;
        readonly int _count;
        readonly int _code;
        internal SshExtendedDataReceivedEventArgs(int code, byte[] buffer, int offset, int count)
        {
            this._code = code;
            this._buffer = buffer;
            this._offset = offset;
            this._count = count;
        }
        /// <summary>
        /// Returns a new array of _count bytes starting at _offset; for example, offset 4 and count
        /// 3 copy buffer[4] through buffer[6]. Each call allocates its own copy, so changing the
        /// result leaves the buffer untouched.
        /// </summary>
        public byte[] GetData()
        {
            byte[] buffer = new byte[_count];
            Array.Copy(_buffer, _offset, buffer, 0, _count);
            return buffer;
        }
        public int TypeCode
        {
	        get 
	        { 
		        return _code;
	        }
        }
    }
    /// <summary>
    /// Holds the raw key bytes and hashes them only when asked, so one instance can render the
    /// fingerprint under any supported algorithm.
    /// </summary>
    [Serializable]
    public class SshFingerprint
    {
        readonly byte[] _data;
        private SshFingerprint(byte[] data)
        {
            this._data = data;
        }
        /// <summary>
        /// No hashing happens here; the array is kept by reference, so later changes to it change
        /// every fingerprint produced afterward.
        /// </summary>
        public static SshFingerprint Compute(byte[] key)
        {
            if (key == null)
                throw new ArgumentNullException("key");
            return new SshFingerprint(key);
        }
        /// <summary>
        /// A malformed string surfaces as an ArgumentException naming encodedKey instead of the
        /// decoder's FormatException.
        /// </summary>
        public static SshFingerprint FromBase64String(string encodedKey)
        {
            if (encodedKey == null)
                throw new ArgumentNullException("encodedKey");
            byte[] buffer;
            try
            {
                buffer = Convert.FromBase64String(encodedKey);
            }
            catch(FormatException)
            {
                throw new ArgumentException("Invalid Base-64 encoding.", "encodedKey");
            }
            return new SshFingerprint(buffer);
        }

        #region public methods
        /// <summary>
        /// Uses MD5 when no algorithm is given.
        /// </summary>
        public byte[] ToArray()
        {
            return ToArray(SignatureHashAlgorithm.MD5);
        }
        /// <summary>
        /// Formats the MD5 digest as lowercase hex pairs joined by colons; for example, digest
        /// bytes AB 01 become "ab:01".
        /// </summary>
        public override string ToString()
        {
            byte[] hash = ToArray(SignatureHashAlgorithm.MD5);
            return BitConverter.ToString(hash).ToLower(System.Globalization.CultureInfo.InvariantCulture).Replace('-', ':');
        }

        public byte[] ToArray(SignatureHashAlgorithm algorithm)
        {
            HashingAlgorithmId hai;
            // Maps each supported enum member to the hashing id of the same name.
            switch (algorithm)
            {
                case SignatureHashAlgorithm.MD5:
                    hai = HashingAlgorithmId.MD5;
                    break;
                case SignatureHashAlgorithm.SHA1:
                    hai = HashingAlgorithmId.SHA1;
                    break;
                case SignatureHashAlgorithm.SHA256:
                    hai = HashingAlgorithmId.SHA256;
                    break;
                case SignatureHashAlgorithm.SHA384:
                    hai = HashingAlgorithmId.SHA384;
                    break;
                case SignatureHashAlgorithm.SHA512:
                    hai = HashingAlgorithmId.SHA512;
                    break;
                default:
                    hai = 0;
                    break;
            }
            // A new hashing object is created on every call, so repeated calls share no hash
            // state.
            Rebex.Security.Cryptography.HashingAlgorithm ha = new Rebex.Security.Cryptography.HashingAlgorithm(hai);
            return ha.ComputeHash(_data);
        }
        /// <summary>
        /// Uses the same colon-separated lowercase format as ToString(), but with the chosen
        /// algorithm.
        /// </summary>
        public string ToString(SignatureHashAlgorithm algorithm)
        {
            byte[] hash = this.ToArray(algorithm);
            return BitConverter.ToString(hash).ToLower(System.Globalization.CultureInfo.InvariantCulture).Replace('-', ':');
        }
        #endregion
    }
    /// <summary>
    /// The fields keep their defaults of 0, null and false until the internal setters run.
    /// SetSignal assigns the three signal-related fields together.
    /// </summary>
    public class SshChannelExitStatus
    {
        private int _exitCode;
        private string _signalName;
        private bool _coreDumped;
        private string _errorMessage;

        internal SshChannelExitStatus() {
        }

        /// <summary>
        /// Widens the stored int to long.
        /// </summary>
        public long ExitCode {
            get {
                return (long) this._exitCode;
            }
        }

        public string SignalName {
            get {
                return this._signalName;
            }
        }

        public bool CoreDumped {
            get {
                return this._coreDumped;
            }
        }

        public string ErrorMessage {
            get {
                return this._errorMessage;
            }
        }

        internal void SetExitCode(uint exitCode) {
            this._exitCode = (int) exitCode;
        }

        internal void SetSignal(string signalName, bool coreDumped, string errorMessage) {
            this._signalName = signalName;
            this._coreDumped = coreDumped;
            this._errorMessage = errorMessage;
        }
    }
    /// <summary>
    /// Pairs a global request with its handler and records when it finishes; Result stays null
    /// unless a reply is passed in.
    /// </summary>
    internal class SshPendingRequest
    {
        private readonly GlobalRequestMessage _request;
        private readonly YFB _handler;
        private bool _completed;
        private object[] _result;

        public SshPendingRequest(GlobalRequestMessage request, YFB handler) {
            this._request = request;
            this._handler = handler;
        }

        public bool IsCompleted {
            get {
                return this._completed;
            }
        }

        public object[] Result {
            get {
                return this._result;
            }
        }

        public GlobalRequestMessage Request {
            get {
                return this._request;
            }
        }

        public YFB Handler {
            get {
                return this._handler;
            }
        }

        /// <summary>
        /// Marks the request completed and keeps the reply's DE array as Result.
        /// </summary>
        public void Complete(GlobalRequestReplyMessage response) {
            this._completed = true;
            this._result = response.DE;
        }

        /// <summary>
        /// Marks the request completed with no reply, leaving Result null.
        /// </summary>
        public void Complete() {
            this._completed = true;
        }
    }

    /// <summary>
    /// An immutable address and port pair that only internal code can create.
    /// </summary>
    public class SshForwardingHandle {
        private readonly string _address;
        private readonly int _port;

        internal SshForwardingHandle(string address, int port) {
            this._address = address;
            this._port = port;
        }

        public string Address {
            get {
                return this._address;
            }
        }

        public int Port {
            get {
                return this._port;
            }
        }
    }
    /// <summary>
    /// Holds one prompt and its secrecy flag. The handler fills in Response, and ToResponseArray
    /// reads it back.
    /// </summary>
    [Serializable]
    public class SshAuthenticationRequestItem
    {
        string _prompt;
        string _response;
        bool _isSecret;

        internal SshAuthenticationRequestItem(string prompt, bool isSecret)
        {
            _prompt = prompt;
            _isSecret = isSecret;
        }
        public string Prompt
        {
            get 
            {
                return _prompt;
            }
        }

        public string Response
        {
            get
            {
                return _response;
            }
            set
            {
                _response = value;
            }
        }

        public bool IsSecret
        {
            get
            {
                return _isSecret;
            }
        }
    }
    /// <summary>
    /// Read-only to outside callers; the internal Add writes to the wrapped list through the
    /// protected Items.
    /// </summary>
    [Serializable]
    public class SshAuthenticationRequestItemCollection : 
        System.Collections.ObjectModel.ReadOnlyCollection<SshAuthenticationRequestItem>
    {
        internal SshAuthenticationRequestItemCollection()
            : base(new System.Collections.Generic.List<SshAuthenticationRequestItem>())
        {
        }
        /// <summary>
        /// Rejects null arrays or arrays of unequal length before building any items, then pairs
        /// prompt[i] with echo[i].
        /// </summary>
        internal SshAuthenticationRequestItemCollection(string[] prompt, bool[] echo)
            : this()
        {
            if (prompt == null)
            {
                throw new ArgumentNullException("prompt", "Collection cannot be null.");
            }
            if (echo == null)
            {
                throw new ArgumentNullException("echo", "Collection cannot be null.");
            }
            if (prompt.Length != echo.Length)
            {
                throw new ArgumentException("Prompt and echo arrays must be of same size.");
            }
            for (int i = 0; i < prompt.Length; i++)
            {
                // An item is secret when its echo flag is false; for example, echo {true, false}
                // makes only the second item secret.
                this.Add(new SshAuthenticationRequestItem(prompt[i], !echo[i]));
            }
        }
        internal void Add(SshAuthenticationRequestItem item)
        {
            this.Items.Add(item);
        }
        /// <summary>
        /// Keeps item order and replaces each unset Response with an empty string, so the returned
        /// array never holds null.
        /// </summary>
        internal string[] ToResponseArray()
        {
            string[] responses = new string[this.Count];
            for (int i = 0; i < this.Count; i++)
            {
                if (this[i].Response == null)
                {
                    responses[i] = string.Empty;
                }
                else
                {
                    responses[i] = this[i].Response;
                }
            }

            return responses;
        }
    }

    /// <summary>
    /// Base class for key exchange strategies. Subclasses run the message exchange, use the static
    /// helpers to build the exchange hash, and call VerifyHostKey last.
    /// </summary>
    internal abstract class SshKeyExchange
    {
        /// <summary>
        /// The algorithm id that the server's host key must match in VerifyHostKey.
        /// </summary>
        private readonly string _hostKeyAlgorithm;

        public SshKeyExchange(string hostKeyAlgorithm) {
            this._hostKeyAlgorithm = hostKeyAlgorithm;
        }

        public abstract void Exchange(SshSession session, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out byte[] sharedSecret, out byte[] exchangeHash, out SshPublicKey serverKey);

        /// <summary>
        /// Feeds a 4-byte big-endian length followed by the bytes; for example, five bytes hash as
        /// 00 00 00 05 followed by those five. Reversing the bytes on little-endian hosts gives the
        /// prefix the same byte order on every machine.
        /// </summary>
        protected static void HashBytes(Rebex.Security.Cryptography.IHashTransform transform, byte[] data) {
            byte[] bytes = BitConverter.GetBytes(data.Length);

            if (BitConverter.IsLittleEndian) {
                Array.Reverse((Array) bytes, 0, bytes.Length);
            }

            transform.Process(bytes, 0, bytes.Length);
            transform.Process(data, 0, data.Length);
        }

        /// <summary>
        /// Feeds the value as 4 big-endian bytes with no length prefix; for example, 2048 becomes
        /// 00 00 08 00.
        /// </summary>
        protected static void HashInt(Rebex.Security.Cryptography.IHashTransform transform, int value) {
            byte[] bytes = BitConverter.GetBytes(value);

            if (BitConverter.IsLittleEndian) {
                Array.Reverse((Array) bytes, 0, bytes.Length);
            }

            transform.Process(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Throws SshException when the key's algorithm id differs from the expected one. It then
        /// also throws if the signature over exchangeHash fails to verify with SHA1. The algorithm
        /// check runs first.
        /// </summary>
        protected void VerifyHostKey(byte[] hostKey, byte[] exchangeHash, byte[] signature, out SshPublicKey serverKey) {
            serverKey = new SshPublicKey(hostKey);
            if (serverKey.KeyAlgorithmId != this._hostKeyAlgorithm) {
                throw new SshException(SshDisconnectReason.I, "Host key algorithm mismatch.");
            }

            bool isSignatureVerified = serverKey.VerifySignature(exchangeHash, signature, SignatureHashAlgorithm.SHA1);

            if (!isSignatureVerified) {
                throw new SshException(SshDisconnectReason.I, "Server signature is not valid.");
            }
        }

        /// <summary>
        /// Prepends a zero byte when the first byte has its top bit set, so the big-endian value
        /// reads as non-negative. For example, 80 01 becomes 00 80 01, while 7F 01 is returned as
        /// the same array with no copy.
        /// </summary>
        protected static byte[] ToPositive(byte[] value) {
            if (value[0] < 128) {
                return value;
            }
            byte[] dest = new byte[value.Length + 1];
            value.CopyTo((Array) dest, 1);
            return dest;
        }
    }

    /// <summary>
    /// Asks the server for group parameters, then performs Diffie-Hellman over them. The supplied
    /// hash transform builds the exchange hash and is reset afterward so it can be reused.
    /// </summary>
    internal class SshGroupExchangeKeyExchange : SshKeyExchange
    {
        private readonly Rebex.Security.Cryptography.IHashTransform _hash;

        public SshGroupExchangeKeyExchange(string hostKeyAlgorithm, Rebex.Security.Cryptography.IHashTransform hash) : base(hostKeyAlgorithm) {
            this._hash = hash;
        }

        public override void Exchange(SshSession session, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out byte[] sharedSecret, out byte[] exchangeHash, out SshPublicKey serverKey) {
            // flag selects the older single-size request. It stays true unless the identification
            // contains the first substring and not the second.
            bool flag = true;
            string serverIdentification = session.ServerIdentification;
            if (serverIdentification.IndexOf("OpenSSH_") >= 0 && serverIdentification.IndexOf("OpenSSH_4") < 0)
            {
                flag = false;
            }
            session.JL(LogLevel.Debug, "Group exchange.", new object[0]);
            int bits;
            int minBits;
            int maxBits;
            // The hash includes minBits and maxBits only when the newer request was sent, so these
            // branches and the later hashing conditions must change together. Otherwise the
            // computed hash differs from the server's and signature verification fails.
            if (flag)
            {
                // All three sizes are 1024 here, but only bits is sent and hashed.
                int bits2 = 1024;
                minBits = bits2;
                bits = bits2;
                maxBits = bits2;
                SshMessageBase request = new KexDiffieHellmanGroupExchangeRequestOldMessage(bits);
                session.QY(request, true);
            }
            else
            {
                minBits = 1024;
                bits = 2048;
                maxBits = 4096;
                SshMessageBase request2 = new KexDiffieHellmanGroupExchangeRequestMessage(minBits, bits, maxBits);
                session.QY(request2, true);
            }
            byte[] array = session.ZY(NGB.A);
            KexDiffieHellmanGroupExchangeGroupMessage groupReply = new KexDiffieHellmanGroupExchangeGroupMessage(array, 0, array.Length, EncodingTools.ASCII);
            session.JL(LogLevel.Debug, "Negotiating key.", new object[0]);
            // p and g from the group reply are imported as the key parameters, so the client value
            // is computed in the group the server chose.
            byte[] p = groupReply.SD();
            byte[] g = groupReply.TD();
            using (Rebex.Security.Cryptography.AsymmetricKeyAlgorithm akAlgorithm = new Rebex.Security.Cryptography.AsymmetricKeyAlgorithm())
            {
                Rebex.Security.Cryptography.DiffieHellmanParameters parameters = default(Rebex.Security.Cryptography.DiffieHellmanParameters);
                parameters.G = g;
                parameters.P = p;
                akAlgorithm.ImportKey(parameters);
                // The client value is made non-negative before it is both sent and hashed, so both
                // uses see the same bytes.
                byte[] clientValue = SshKeyExchange.ToPositive(akAlgorithm.Encrypt(new byte[0]));
                KexDiffieHellmanGroupExchangeInitMessage init = new KexDiffieHellmanGroupExchangeInitMessage(clientValue);
                session.QY(init, true);
                array = session.ZY(NGB.A);
                KexDiffieHellmanGroupExchangeReplyMessage reply = new KexDiffieHellmanGroupExchangeReplyMessage(array, 0, array.Length, EncodingTools.ASCII);
                byte[] signature = reply.QD();
                byte[] hostKey = reply.RD();
                byte[] f = reply.PD();
                // The shared secret gets the same sign padding before it is hashed and returned.
                sharedSecret = SshKeyExchange.ToPositive(akAlgorithm.Decrypt(f));
                session.JL(LogLevel.Debug, "Validating signature.", new object[0]);
                // The fields are hashed in a fixed order: both versions, both key-init payloads,
                // host key, requested sizes, p, g, client value, f, then the shared secret.
                // Reordering them changes the exchange hash.
                SshKeyExchange.HashBytes(this._hash, clientVersion);
                SshKeyExchange.HashBytes(this._hash, serverVersion);
                SshKeyExchange.HashBytes(this._hash, clientKexInit);
                SshKeyExchange.HashBytes(this._hash, serverKexInit);
                SshKeyExchange.HashBytes(this._hash, hostKey);
                if (!flag)
                {
                    SshKeyExchange.HashInt(this._hash, minBits);
                }
                SshKeyExchange.HashInt(this._hash, bits);
                if (!flag)
                {
                    SshKeyExchange.HashInt(this._hash, maxBits);
                }
                SshKeyExchange.HashBytes(this._hash, p);
                SshKeyExchange.HashBytes(this._hash, g);
                SshKeyExchange.HashBytes(this._hash, clientValue);
                SshKeyExchange.HashBytes(this._hash, f);
                SshKeyExchange.HashBytes(this._hash, sharedSecret);
                exchangeHash = this._hash.GetHash();
                // Reset clears the shared transform so a later exchange starts from an empty
                // state.
                this._hash.Reset();
                // Runs only after the full hash exists, because the signature is checked against
                // exchangeHash.
                this.VerifyHostKey(hostKey, exchangeHash, signature, out serverKey);
            }
        }
    }
    /// <summary>
    /// Uses a fixed group chosen by number, with a fresh SHA1 transform on every call.
    /// </summary>
    internal class SshDiffieHellmanGroupKeyExchange : SshKeyExchange
    {
        private readonly int _group;

        public SshDiffieHellmanGroupKeyExchange(int group, string hostKeyAlgorithm) : base(hostKeyAlgorithm) {
            this._group = group;
        }

        public override void Exchange(SshSession session, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out byte[] sharedSecret, out byte[] exchangeHash, out SshPublicKey serverKey) {
            int bits;
            // Group 2 uses 1024 bits; 14 and any other number fall back to 2048, so group 5, for
            // example, gets 2048.
            switch (this._group) {
            case 2:
                bits = 1024;
                break;
            case 14:
            default:
                bits = 2048;
                break;
            }
            session.JL(LogLevel.Debug, "Negotiating key.", new object[0]);
            using (Rebex.Security.Cryptography.AsymmetricKeyAlgorithm akAlgorithm = new Rebex.Security.Cryptography.AsymmetricKeyAlgorithm()) {
                // The key is generated for the chosen size, with no parameters taken from the
                // server.
                akAlgorithm.GenerateKey(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.DiffieHellman, bits);
                byte[] array = SshKeyExchange.ToPositive(akAlgorithm.Encrypt(new byte[0]));
                KexDiffieHellmanInitMessage init = new KexDiffieHellmanInitMessage(array);
                session.QY(init, true);
                byte[] array2 = session.ZY(NGB.A);
                KexDiffieHellmanReplyMessage reply = new KexDiffieHellmanReplyMessage(array2, 0, array2.Length, EncodingTools.ASCII);
                byte[] signature = reply.QD();
                byte[] hostKey = reply.RD();
                byte[] f = reply.PD();
                sharedSecret = SshKeyExchange.ToPositive(akAlgorithm.Decrypt(f));
                session.JL(LogLevel.Debug, "Validating signature.", new object[0]);
                // Unlike the group exchange, no sizes, p or g are hashed here; array is the client
                // value that was sent.
                Rebex.Security.Cryptography.IHashTransform hashTransform = new Rebex.Security.Cryptography.HashingAlgorithm(Rebex.Security.Cryptography.HashingAlgorithmId.SHA1).CreateTransform();
                SshKeyExchange.HashBytes(hashTransform, clientVersion);
                SshKeyExchange.HashBytes(hashTransform, serverVersion);
                SshKeyExchange.HashBytes(hashTransform, clientKexInit);
                SshKeyExchange.HashBytes(hashTransform, serverKexInit);
                SshKeyExchange.HashBytes(hashTransform, hostKey);
                SshKeyExchange.HashBytes(hashTransform, array);
                SshKeyExchange.HashBytes(hashTransform, f);
                SshKeyExchange.HashBytes(hashTransform, sharedSecret);
                exchangeHash = hashTransform.GetHash();
                hashTransform.Reset();
                this.VerifyHostKey(hostKey, exchangeHash, signature, out serverKey);
            }
        }
    }
}
