namespace Rebex {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security;

    /// <summary>
    /// A helper class for serialization of exception data. Stores values of arbitrary serializable types under lookup keys.
    /// </summary>
    [Serializable]
    internal class SafeSerializer {
        /// <summary>
        /// Provides storage for serialized data. Two implementations are given, one based on ISerializable and wrapping a MemoryStream and another one using
        /// an actual Exception with custom serialization via ISafeSerializationData.
        /// </summary>
        private IStorage _storage;

        /// <summary>
        /// Not serialized; L supplies the owner again after deserialization.
        /// </summary>
        [NonSerialized]
        private EB _owner;

        /// <summary>
        /// A MemoryStream wrapping the serialized data. Set only while the stored values are being written.
        /// </summary>
        [NonSerialized]
        private MemoryStream _stream;

        /// <summary>
        /// Stored values by their lookup keys.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, object> _items;

        [NonSerialized]
        private BinaryFormatter _formatter;

        public SafeSerializer(EB owner) {
            this._owner = owner;
            // O.GB selects the MemoryStream-based storage; otherwise the Exception-based storage
            // is used.
            if (O.GB) {
                this._storage = CreateStorage();
            } else {
                this._storage = new PseudoExceptionStorage(this);
            }

            // Storage must exist before Initialize, because both feed WriteItems during
            // serialization.
            this.Initialize();
        }

        private IStorage CreateStorage() {
            return new SimpleStorage(this);
        }

        private void WriteItems() {
            // Q writes into this stream, so owner.SH must run only while it is set. After reset, Q
            // has no stream to write to.
            _stream = _storage.Data;
            // Clears keys left from an earlier serialization so rewriting them does not hit "Key
            // already exists".
            this.ClearItems();
            this._owner.SH(this);
            _stream = null;
        }

        /// <summary>
        /// Called on a deserialized instance, whose non-serialized fields are null, so Attach and
        /// Initialize must come before reading.
        /// </summary>
        public SafeSerializer L(EB owner) {
            _storage.Attach(this);
            this._owner = owner;
            this.Initialize();

            MemoryStream stream = _storage.Data;
            stream.Position = 0;

            this.ReadItems(stream);
            // TH reads the values through R, so it must run after ReadItems and before ClearItems.
            this._owner.TH(this);

            // Empties the stream and dictionary once TH has read them. The returned fresh instance
            // with new storage serves the owner's next serialization.
            stream.SetLength(0L);
            this.ClearItems();

            return new SafeSerializer(owner);
        }

        private void Initialize() {
            _items = new Dictionary<string, object>();
            _formatter = new BinaryFormatter();
        }

        private void ClearItems() {
            _items.Clear();
        }

        private void ReadItems(Stream stream) {
            while (stream.Position < stream.Length) {
                // Reads key/value pairs in the order Q wrote them. A duplicate key makes
                // Dictionary.Add throw, and a truncated pair makes Deserialize throw.
                string key = (string)_formatter.Deserialize(stream);
                object value = _formatter.Deserialize(stream);
                _items.Add(key, value);
            }
        }

        /// <summary>
        /// Puts a serializable object into an internal serialization dictionary, with a provided lookup key. Multiple writes with the same key
        /// are not allowed. Can throw if a non-serializable item is about to be added or a key already exists.
        /// </summary>
        /// <param name="key">Key used to retrieve the serializable object.</param>
        /// <param name="value">A serializable value to store under the given key; can be null.</param>
        public void Q(string key, object value) {
            // Keys live only for one WriteItems pass, since WriteItems clears them first.
            if (_items.ContainsKey(key)) {
                throw new InvalidOperationException("Key already exists.");
            }

            // Null is written as a NullObject marker; R turns it back into null.
            if (value == null) {
                value = new NullObject();
            }

            // Records only the key for the duplicate check; the value goes to the stream alone.
            // Key is written before value to match ReadItems.
            _items.Add(key, null);
            _formatter.Serialize(this._stream, key);
            _formatter.Serialize(this._stream, value);
        }

        /// <summary>
        /// Returns the value stored under the given key. The returned value is null if the value was put with null.
        /// </summary>
        /// <param name="key">Key used to retrieve the serializable object.</param>
        /// <param name="type">Type of the object stored under a given key, to perform a simple safety check upon deserialization.</param>
        /// <returns>The stored value.</returns>
        public object R(string key, Type type) {
            // A missing key throws KeyNotFoundException.
            object value = _items[key];

            if (value is NullObject) {
                value = null;
            }

            // A stored null passes the check for any type; subclasses of type also pass.
            if (value != null) {
                if (!type.IsAssignableFrom(value.GetType())) {
                    throw new InvalidOperationException("Unexpected type.");
                }
            }

            return value;
        }

        /// <summary>
        /// Provides serialization storage via ISerializable and a MemoryStream.
        /// </summary>
        [Serializable]
        private class SimpleStorage : IStorage, ISerializable {

            private MemoryStream _data;

            [NonSerialized]
            private SafeSerializer _owner;

            public SimpleStorage(SafeSerializer owner) {
                this._owner = owner;
                this._data = new MemoryStream();
            }

            /// <summary>
            /// Deserialization path: _owner stays null until Attach is called from L.
            /// </summary>
            protected SimpleStorage(SerializationInfo info, StreamingContext context) {
                byte[] data = (byte[])info.GetValue("data", typeof(byte[]));
                this._data = new MemoryStream(data);
            }

            void IStorage.Attach(SafeSerializer owner) {
                this._owner = owner;
            }

            MemoryStream IStorage.Data {
                get {
                    return this._data;
                }
            }

            [SecurityCritical]
            void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
                // Fills _data through the owner before it is copied out.
                this._owner.WriteItems();

                byte[] data = this._data.ToArray();
                // A fresh stream makes a later serialization start empty instead of appending to
                // this data.
                this._data = new MemoryStream();

                info.AddValue("data", data);
            }
        }

        /// <summary>
        /// An Exception-based storage with custom serialization via ISafeSerializationData. The data object is added to the serialized state
        /// and replaced every time the exception is serialized.
        /// </summary>
        [Serializable]
        private class PseudoExceptionStorage : Exception, IStorage {

            [NonSerialized]
            private SerializationData _data;

            [NonSerialized]
            private SafeSerializer _owner;

            /// <summary>
            /// Simulates an exception by using custom serialization via ISafeSerializationData.
            /// </summary>
            /// <param name="owner">A SafeSerializer driving the (de)serialization.</param>
            public PseudoExceptionStorage(SafeSerializer owner)
                : base("") {
                // The base message is fixed; only the attached serialization state carries data.
                this._owner = owner;
                this._data = new SerializationData();

                // The handler runs whenever this exception is serialized and adds the current data
                // to its state.
                this.SerializeObjectState += new EventHandler<System.Runtime.Serialization.SafeSerializationEventArgs>(this.OnSerializeObjectState);
            }

            /// <summary>
            /// Writes down all stored objects, then adds the serialized data to the exception's serialized state.
            /// Raised via the SerializeObjectState event.
            /// </summary>
            private void OnSerializeObjectState(object sender, System.Runtime.Serialization.SafeSerializationEventArgs e) {
                this._owner.WriteItems();
                e.AddSerializedState(this._data);

                // Replaced so the next serialization starts from an empty stream.
                this._data = new SerializationData();
            }

            public void Attach(SafeSerializer owner) {
                this._owner = owner;
            }

            public MemoryStream Data {
                get {
                    return this._data._stream;
                }
            }

            [Serializable]
            private class SerializationData : ISafeSerializationData {
                public MemoryStream _stream;

                public SerializationData() {
                    this._stream = new MemoryStream();
                }

                /// <summary>
                /// _data is non-serialized, so the deserialized state object is reattached here;
                /// _owner remains null until Attach.
                /// </summary>
                void ISafeSerializationData.CompleteDeserialization(object deserialized) {
                    ((PseudoExceptionStorage)deserialized)._data = this;
                }
            }
        }

        [Serializable]
        private class NullObject {
            public NullObject() { }
        }

        private interface IStorage {
            void Attach(SafeSerializer owner);
            MemoryStream Data {
                get;
            }
        }
    }
}
