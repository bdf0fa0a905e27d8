using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;

namespace Rebex
{
	/// <summary>
	/// Wraps synchronous method calls into asynchronous interface (<a href="http://msdn.microsoft.com/en-us/library/ms228963.aspx">Asynchronous Programming Design Pattern</a>).
	/// </summary>
	internal class AsyncMethodCall : IAsyncResult, IDisposable
	{
		private readonly object _instance;
		private readonly string _methodName;
		private readonly System.Reflection.MethodInfo _method;
		private readonly object[] _arguments;
		private readonly AsyncCallback _callback;
		private readonly object _asyncState;
		private Thread _helperThread;
		private ManualResetEvent _ready = new System.Threading.ManualResetEvent(false);
		private object _returnValue;
		private Exception _exception;
		private int _completed;
		private int _ended;

		/// <summary>
		/// An asynchronous method call wrapper constructor.
		/// </summary>
		/// <param name="methodName">A method name. Only for exception messages.</param>
		/// <param name="method">A delegate to be invoked with the given arguments.</param>
		/// <param name="callback">The callback to be called upon completion of method.</param>
		/// <param name="asyncState">A user supplied object that distinguishes asynchronous call from others.</param>
		/// <param name="arguments">Method call parameters.</param>
		public AsyncMethodCall(string methodName, Delegate method, AsyncCallback callback, object asyncState, params object[] arguments)
		{
			_methodName = methodName;
			// The delegate's own Invoke method is the target and the delegate is its instance, so
			// calling through reflection invokes the delegate.
			_method = method.GetType().GetMethod("Invoke");
			_instance = method;
			_callback = callback;
			_asyncState = asyncState;
			_arguments = arguments;
		}

		/// <summary>
		/// An asynchronous method call wrapper constructor.
		/// </summary>
		/// <param name="instance">A target instance.</param>
		/// <param name="method">A target method for given instance and arguments.</param>
		/// <param name="callback">The callback to be called upon completion of method.</param>
		/// <param name="asyncState">A user supplied object that distinguishes asynchronous call from others.</param>
		/// <param name="arguments">Method call parameters.</param>
		/// <exception cref="NotSupportedException"> if the number of arguments doesn't match the method's parameters</exception>
		public AsyncMethodCall(object instance, System.Reflection.MethodInfo method, AsyncCallback callback, object asyncState, params object[] arguments)
		{
			_methodName = method.Name;
			_method = method;
			_instance = instance;
			_callback = callback;
			_asyncState = asyncState;
			_arguments = arguments;
			// Only the number of arguments is checked here; a type mismatch surfaces when the
			// method is invoked.
			if (_method.GetParameters().Length != _arguments.Length)
			{
				throw new NotSupportedException(String.Format(System.Globalization.CultureInfo.InvariantCulture,
					"Unable to asynchronously call non-existent method {0}.", _methodName));
			}
		}

		/// <summary>
		/// A user-supplied object that distinguishes an asynchronous operation from other asynchronous operations being performed on a class.
		/// </summary>
		/// <value>
		/// An Object that contains or references information about the asynchronous operation.
		/// </value>
		public object AsyncState { get { return _asyncState; } }

		/// <summary>
		/// A means of blocking method execution until the method is complete.
		/// </summary>
		/// <value>
		/// The <c>AsyncWaitHandle</c> is the means of blocking method execution until the method is complete.
		/// </value>
		public WaitHandle AsyncWaitHandle { get { return _ready; } }

		/// <summary>
		/// A value that specifies whether asynchronous operation has been performed synchronously.
		/// </summary>
		/// <value>
		/// Always <c>false</c> since the operation takes always place in a separate thread.
		/// </value>
		public bool CompletedSynchronously { get { return false; } }

		/// <summary>
		/// The value that indicates whether an asynchronous operation has completed.
		/// </summary>
		/// <value>
		/// <c>true</c> if an asynchronous operation has been completed, otherwise <c>false</c>.
		/// </value>
		public bool IsCompleted { get { return (Interlocked.CompareExchange(ref _completed, 0, 0) != 0); } }

		/// <summary>
		/// An asynchronous operation execution thread.
		/// </summary>
		/// <value>
		/// A <c>Thread</c> instance that represents asynchronous operation
		/// execution thread.
		/// </value>
		public Thread ExecutionThread { get { return (_helperThread); } }

		/// <summary>
		/// The value that indicates whether this instance has been disposed.
		/// </summary>
		/// <value>
		/// If the wait handle has been released, the property value is <c>true</c>. Otherwise it's <c>false</c>.
		/// </value>
		public bool Abandoned { get { return (_ready == null); } }

		internal string MethodName
		{
			get { return _methodName; }
		}

		/// <summary>
		/// Launches an asynchronous method call wrapped in this class.
		/// </summary>
		public void Begin()
		{
			// We use private thread pool for asynchronous operations.
			// The thread pool is implemented below as a static class with private members.
			// The thread is kept alive for 30 seconds in case there is another asynchronous operation to follow.
			_helperThread = ThreadPool.SetupThread(ExecuteInternal);
		}

		/// <summary>
		/// Waits until the asynchronous operation is finished.
		/// </summary>
		/// <param name="methodInfo">Method info</param>
		/// <param name="instance">A target instance.</param>
		/// <returns>wrapped method return value</returns>
		public object End(object instance, System.Reflection.MethodInfo methodInfo)
		{
			// The instance is compared by reference, and only the name and return type of the
			// method are compared.
			if (_method.Name != methodInfo.Name || _method.ReturnType != methodInfo.ReturnType || _instance != instance)
			{
				throw new ArgumentException(String.Format(System.Globalization.CultureInfo.InvariantCulture,
					"The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", methodInfo.Name));
			}
			return (End());
		}

		/// <summary>
		/// Waits until the asynchronous operation is finished.
		/// </summary>
		/// <param name="unused">Another parameters that are usually supplied by user.</param>
		/// <returns>wrapped method return value</returns>
		public object End(object unused)
		{
			return (End());
		}

		/// <summary>
		/// Waits until the asynchronous operation is finished.
		/// </summary>
		/// <returns>wrapped method return value, or the exception raised by the method</returns>
		public object End()
		{
			// The exchange lets exactly one caller through; any later call to End throws, even
			// from another thread.
			if (Interlocked.Exchange(ref _ended, 1) != 0)
			{
				throw new InvalidOperationException(String.Format(System.Globalization.CultureInfo.InvariantCulture,
					"End{0} can only be called once for each asynchronous operation.", _methodName));
			}

			// The handle is null once Dispose has run.
			if (_ready != null)
			{
				_ready.WaitOne();
				_ready.Close();
			}

			if (_exception != null)
			{
				// The method's exception is returned rather than thrown, so callers must check the
				// type of the result.
				return (_exception);
			}
			return (_returnValue);
		}

		/// <summary>
		/// Releases all unmanaged resources used by this <c>AsyncMethodCall</c>.
		/// </summary>
		/// <param name="disposing">If <c>true</c> - disposing, else finalizing.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!Abandoned)
				{
					_ready.Close();
					_ready = null;
				}
			}
		}

		// executes the specified method in a separate thread and collects result again
		private void ExecuteInternal()
		{
			try
			{
				_returnValue = _method.Invoke(_instance, _arguments);
			}
			catch (Exception ex)
			{
				// Reflection wraps exceptions thrown by the target in TargetInvocationException.
				// Unwrapping hands the caller the original exception.
				if (ex is System.Reflection.TargetInvocationException && null != ex.InnerException)
				{
					_exception = ex.InnerException;
				}
				else
				{
					_exception = ex;
				}
			}
			finally
			{
				// The completed flag is set before the handle is signalled, so a thread woken by
				// AsyncWaitHandle sees IsCompleted as true. The callback runs after Set, so it can
				// call End without blocking.
				Interlocked.Exchange(ref _completed, 1);
				ManualResetEvent ready = _ready;
				if (ready != null)
				{
					try
					{
						ready.Set();
					}
					catch (ObjectDisposedException)
					{
						// The caller closed the handle before the method finished.
					}
				}
				if (_callback != null)
				{
					// The callback runs on the helper thread, before the slot is cleared for
					// reuse.
					_callback(this);
				}
			}
		}

		/// <summary>
		/// Releases all unmanaged resources used by this <c>AsyncMethodCall</c>.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		// internal asynchronous thread pool
		private static class ThreadPool
		{
			static readonly object _sync = new object();
			static readonly System.Collections.Generic.List<Slot> _slots = new System.Collections.Generic.List<Slot>();

			public static Thread SetupThread(ThreadStart method)
			{
				lock (_sync)
				{
					// A slot is idle while its Method is null. Method is cleared only after the
					// previous call has returned.
					Slot slot = FindFreeSlot();
					if (slot == null)
					{
						slot = new Slot();
						_slots.Add(slot);
						// The new thread is started while _sync is held. Its FindThreadSlot call
						// blocks until Method and Signal are set below, so it always finds its
						// slot with work ready.
						slot.Thread.Start();
					}
					// Method and Signal are set together under the lock that the worker uses to
					// read Method, so a request is never seen half-assigned.
					slot.Method = method;
					slot.Signal.Set();
					return (slot.Thread);
				}
			}

			static Slot FindThreadSlot(Thread thread)
			{
				lock (_sync)
				{
					for (int i = 0; i < _slots.Count; i++)
					{
						Slot slot = _slots[i];
						if (slot.Thread == Thread.CurrentThread)
						{
							return (slot);
						}
					}
					return null;
				}
			}

			static Slot FindFreeSlot()
			{
				lock (_sync)
				{
					for (int i = 0; i < _slots.Count; i++)
					{
						Slot slot = _slots[i];
						if (slot.Method == null)
						{
							return (slot);
						}
					}
					return null;
				}
			}

			static void HelperThreadMethod()
			{
				Slot slot = FindThreadSlot(Thread.CurrentThread);
				// A thread with no slot in the list has nothing to serve and ends at once.
				if (slot == null)
					return; // do not do anything

				for (; ; )
				{
					// waits for method call request
					bool signalled = slot.Signal.WaitOne(30 * 1000, false);
					ThreadStart method;
					// -- start of critical section -- 
					lock (_sync)
					{
						// if no method was assigned, kill the thread (it was waiting for too long)
						method = slot.Method;
						if (method == null)
						{
							// The slot is removed under the same lock FindFreeSlot uses, so no
							// request can be assigned to a thread that is exiting.
							slot.Signal.Close();
							_slots.Remove(slot);
							return;
						}
					}
					// -- end of critical section -- 

					// calls it
					method();

					// -- start of critical section -- 
					lock (_sync)
					{
						// clear the slot
						slot.Method = null;
						// The signal is reset together with clearing Method under the lock.
						// Otherwise a request set by SetupThread in between could be wiped out.
						slot.Signal.Reset();
					}
					// -- end of critical section -- 
				}
			}

			private class Slot : IDisposable
			{
				public readonly Thread Thread;
				public ThreadStart Method;
				public readonly ManualResetEvent Signal;

				public Slot()
				{
					this.Thread = new Thread(ThreadPool.HelperThreadMethod);
					this.Signal = new System.Threading.ManualResetEvent(false);
					// Background threads let the process exit while idle runners are still waiting
					// for work.
					this.Thread.IsBackground = true;
					this.Thread.Name = "Asynchronous method runner";
				}

				public void Dispose()
				{
					if (Signal != null)
					{
						Signal.Close();
					}
					GC.SuppressFinalize(this);
				}
			}
		}
	}
}
#region RebexBuild

namespace Rebex
{
	/// <summary>
	/// Provides helper methods for string to type and type to string conversions.
	/// </summary>
	internal static class StringHelper
	{
		public static int LastIndexOf(string str, char value)
		{
			if (str == null)
				throw new ArgumentNullException("str", "String cannot be null.");
			return str.LastIndexOf(value);
		}

		public static int LastIndexOfAny(string str, params char[] anyOf)
		{
			if (str == null)
				throw new ArgumentNullException("str", "String cannot be null.");
			return str.LastIndexOfAny(anyOf);
		}

		public static int IndexOfAny(string str, params char[] anyOf)
		{
			if (str == null)
				throw new ArgumentNullException("str", "String cannot be null.");
			return str.IndexOfAny(anyOf);
		}

		public static bool Contains(string str, string value)
		{
			if (str == null)
				throw new ArgumentNullException("str", "String cannot be null.");
			return str.Contains(value);
		}

		public static string Replace(string str, string oldValue, string newValue)
		{
			if (str == null)
				throw new ArgumentNullException("str", "String cannot be null.");
			return str.Replace(oldValue, newValue);
		}

		private static bool MatchesAt(string str, int index, string value)
		{
			// The length check comes first so the loop never indexes past the end of str.
			if (index + value.Length > str.Length)
				return false;
			for (int i = 0; i < value.Length; i++)
			{
				if (str[index + i] != value[i])
					return false;
			}
			return true;
		}

		// 
		// CONVERSION FROM STRING TO X
		//

		/// <summary>
		/// Converts a base-16 string with one separator character between bytes into array of bytes.
		/// </summary>
		public static byte[] SeparatedHexToBytes(string data)
		{
			if (data == null)
				throw new ArgumentNullException("data", "String cannot be null.");
			if (data.Length == 0)
				return new byte[0];

			// One separator follows every byte except the last. For example, "0A-1B-2C" has length
			// 8, which gives 8/3+1 = 3 bytes read at offsets 0, 3 and 6. The separator character
			// itself is never checked, and a trailing separator makes the last Substring run past
			// the end and throw.
			byte[] result = new byte[data.Length / 3 + 1];

			for (int i = 0, j = 0; i < result.Length; i++, j += 3)
				result[i] = Convert.ToByte(data.Substring(j, 2), 16);

			return result;
		}

		/// <summary>
		/// Converts a base-16 string into array of bytes.
		/// </summary>
		public static byte[] HexToBytes(string data)
		{
			if (data == null)
				throw new ArgumentNullException("data", "String cannot be null.");
			if (data.Length == 0)
				return new byte[0];

			// With an odd length the last character is ignored. For example, "ABC" gives one byte.
			byte[] result = new byte[data.Length / 2];

			for (int i = 0, j = 0; i < result.Length; i++, j += 2)
				result[i] = Convert.ToByte(data.Substring(j, 2), 16);

			return result;
		}

		/// <summary>
		/// Converts a <see cref="string"/> to an <see cref="int"/>.
		/// </summary>
		/// <param name="str">A string containing a number to convert.</param>
		/// <param name="val">A value to update with the result.</param>
		/// <returns><c>true</c> if the input was successfully converted; otherwise, <c>false</c>.</returns>
		public static bool TryParseInt32(string str, out int val)
		{
			// Parsing uses the current culture.
			return int.TryParse(str, out val);
		}

		/// <summary>
		/// Converts a <see cref="string"/> to an <see cref="long"/>.
		/// </summary>
		/// <param name="str">A string containing a number to convert.</param>
		/// <param name="val">A value to update with the result.</param>
		/// <returns><c>true</c> if the input was successfully converted; otherwise, <c>false</c>.</returns>
		public static bool TryParseInt64(string str, out long val)
		{
			return long.TryParse(str, out val);
		}

		/// <summary>
		/// Converts a <see cref="string"/> to an <see cref="DateTime"/>.
		/// </summary>
		/// <param name="str">A string containing a date to convert.</param>
		/// <param name="val">A value to update with the result.</param>
		/// <returns><c>true</c> if the input was successfully converted; otherwise, <c>false</c>.</returns>
		public static bool TryParseDateTime(string str, out DateTime val)
		{
			// Parsing uses the current culture, so the accepted formats depend on the machine
			// settings.
			return DateTime.TryParse(str, out val);
		}

		/// <summary>
		/// Converts hexadecimal number to <c>byte</c>.
		/// </summary>
		/// <param name="str">Hexadecimal number to convert.</param>
		/// <param name="val">Resulting value.</param>
		/// <returns><c>true</c> if conversion was successfull, <c>false</c> if it wasn't.</returns>
		public static bool TryParseHexByte(string str, out byte val)
		{
			for (int j = 0; j < str.Length; j++)
			{
				char c = str[j];
				// Upper- and lower-case hex digits are both accepted. On rejection val is set to
				// 0.
				if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
				{
					val = 0;
					return false;
				}
			}
			if (str.Length == 0)
			{
				val = 0;
				return false;
			}
			try
			{
				val = Convert.ToByte(str, 16);
			}
			catch (OverflowException)
			{
				val = 0;
				return false;
			}
			return true;
		}
	}
}
#endregion
#region RebexTools

namespace Rebex.Net
{
	/// <summary>
	/// Arguments for the ListItemReceived event.
	/// </summary>
	[Serializable]
	public class ListItemReceivedEventArgs : EventArgs
	{
		private readonly string _rawLine;
		private readonly Rebex.IO.FileSystemItem _item;
		private bool _aborted;
		private bool _ignored;

		/// <summary>
		/// Creates a new instance of <c>ListItemReceivedEventArgs</c> class with the specified raw line and file or directory info.
		/// </summary>
		public ListItemReceivedEventArgs(string rawLine, Rebex.IO.FileSystemItem item)
		{
			_rawLine = rawLine;
			_item = item;
		}

		/// <summary>
		/// Gets the raw line of received listing.
		/// </summary>
		public string RawLine
		{
			get { return _rawLine; }
		}

		/// <summary>
		/// Gets the file or directory info that was parsed from raw line.
		/// </summary>
		public Rebex.IO.FileSystemItem Item
		{
			get { return _item; }
		}

		/// <summary>
		/// Ignores processing of the current item.
		/// </summary>
		public void Ignore()
		{
			// The flag is read by derived classes through the protected Ignored property.
			_ignored = true;
		}

		/// <summary>
		/// Aborts processing of the remaining listing.
		/// </summary>
		public void Abort()
		{
			// The flag is read by derived classes through the protected Aborted property.
			_aborted = true;
		}

		/// <summary>
		/// Gets the value that indicates whether processing of the current item should be ignored.
		/// </summary>
		/// <returns>
		/// <c>true</c> if parsing of the current item should be ignored, otherwise <c>false</c>.
		/// </returns>
		protected bool Ignored
		{
			get { return _ignored; }
		}

		/// <summary>
		/// Returns the value that indicates whether processing of the remaining listing should be aborted.
		/// </summary>
		/// <returns>
		/// Returns <c>true</c> if parsing of the remaining listing should be aborted, otherwise <c>false</c>.
		/// </returns>
		protected bool Aborted
		{
			get { return _aborted; }
		}
	}
}
#endregion

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Provides adding counter algorithm (describe in FIPS 800-38A and usually used for CTR based algorithms) to underlying transform.
	/// </summary>
	internal class CounterModeTransform : System.Security.Cryptography.ICryptoTransform, System.IDisposable
	{
		private readonly int _counterSize;

		private readonly System.Security.Cryptography.ICryptoTransform _transform;

		private readonly byte[] _counter;

		private readonly byte[] _buffer;

		public CounterModeTransform(System.Security.Cryptography.ICryptoTransform transform, byte[] counter)
		{
			// The caller's counter array is kept and incremented in place, so it advances as data
			// is transformed.
			this._counterSize = counter.Length;
			this._counter = counter;
			this._transform = transform;
			// The buffer is the largest multiple of the counter size not above 4096. For example,
			// a 16-byte counter gives 4096 and a 12-byte counter gives 4092.
			this._buffer = new byte[4096 / this._counterSize * this._counterSize];
		}

		public bool CanReuseTransform
		{
			get { return _transform.CanReuseTransform; }
		}

		public bool CanTransformMultipleBlocks
		{
			get { return _transform.CanTransformMultipleBlocks; }
		}

		public int InputBlockSize
		{
			get { return _transform.InputBlockSize; }
		}

		public int OutputBlockSize
		{
			get { return _transform.OutputBlockSize; }
		}

		public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
		{
			int inputCountOld = inputCount;

			while (inputCount > 0)
			{
				int blockSize = Math.Min(_buffer.Length, inputCount);
				int countryBufferOffset = 0;
				for (int i = blockSize; i > 0; i -= this._counterSize)
				{
					Array.Copy(_counter, 0, _buffer, countryBufferOffset, this._counterSize);
					countryBufferOffset += this._counterSize;

					// This is a big-endian increment: the last byte goes up, and carries move left
					// while bytes wrap to zero. For example, 00 FF becomes 01 00, and an all-FF
					// counter wraps to all zeros.
					int jCounter = this._counterSize;
					while (true)
					{
						if (jCounter == 0)
							break;
						if (++_counter[--jCounter] != 0)
							break;
					}
				}

				// The counter blocks are encrypted in place to form the keystream for this chunk.
				_transform.TransformBlock(_buffer, 0, blockSize, _buffer, 0);

				// Encryption and decryption are the same XOR with the keystream. Each input byte
				// is read before the output byte at the same step is written.
				for (int i = 0; i < blockSize; i++)
					outputBuffer[outputOffset++] = (byte)(inputBuffer[inputOffset++] ^ _buffer[i]);
				inputCount -= blockSize;
			}

			// The full input is always consumed, so the return value equals the original
			// inputCount.
			return inputCountOld;
		}

		public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
		{
			// Only TransformBlock can be used on this transform.
			throw new System.NotSupportedException();
		}

		/// <summary>
		/// Disposes resources used by this <c>CounterModeTransform</c>.
		/// </summary>
		public void Dispose()
		{
			if (_transform != null)
				_transform.Dispose();
		}
	}

	/// <summary>
	/// Encapsulates information about an SSH2 MAC.
	/// </summary>
	internal class SshMacInfo
	{
		private string _id;

		private Rebex.Security.Cryptography.HashingAlgorithmId _algorithm;
		private Rebex.Net.SshMacAlgorithm _mac;
		private int _keySize;
		private int _hashSize;
		private byte[] _key;

		/// <summary>
		/// Initializes an instance of the <c>SshMacInfo</c> class specifing details about itself.
		/// </summary>
		/// <param name="id">A SSH MAC ID string that is used in key negotiation phase. See the <see cref="Id"/> property.</param>
		/// <param name="algorithm">The hash algorithm used for the computation. See the <see cref="Algorithm"/> property.</param>
		/// <param name="mac">The SSH MAC algorithm ID. See the <see cref="Mac"/> property.</param>
		/// <param name="keySize">The key size in bytes. See the <see cref="KeySize"/> property.</param>
		/// <param name="hashSize">The size of the hash. See the <see cref="HashSize"/> property.</param>
		public SshMacInfo(string id, Rebex.Security.Cryptography.HashingAlgorithmId algorithm, Rebex.Net.SshMacAlgorithm mac, int keySize, int hashSize)
		{
			this.Id = id;
			this.Algorithm = algorithm;
			this.Mac = mac;
			this.KeySize = keySize;
			this.HashSize = hashSize;
		}

		/// <summary>
		/// Gets the textual identifier of the SSH2 MAC in US-ASCII encoding.
		/// </summary>
		/// <value>Text string identifying the SSH2 MAC (MAC IDs are described in RFC 4253). </value>
		public string Id { get { return _id; } private set { _id = value; } }

		/// <summary>
		/// Gets the hash algorithm used for the computation.
		/// </summary>
		/// <value>
		/// A value from the <see cref="Rebex.Security.Cryptography.HashingAlgorithmId"/> enumeration.
		/// See <see cref="Rebex.Security.Cryptography.HashingAlgorithmId.SHA1"/>.
		/// </value>
		public Rebex.Security.Cryptography.HashingAlgorithmId Algorithm { get { return _algorithm; } private set { _algorithm = value; } }

		/// <summary>
		/// Gets the SSH MAC algorithm ID.
		/// </summary>
		/// <value>A value from the <see cref="Rebex.Net.SshMacAlgorithm"/> enumeration.</value>
		public Rebex.Net.SshMacAlgorithm Mac { get { return _mac; } private set { _mac = value; } }

		/// <summary>
		/// Gets the MAC key size in bytes.
		/// </summary>
		/// <value>Size of a key in bytes.</value>
		public int KeySize { get { return _keySize; } private set { _keySize = value; } }

		/// <summary>
		/// Gets the hash size in bytes.
		/// </summary>
		/// <value>Size of the hash in bytes.</value>
		public int HashSize { get { return _hashSize; } private set { _hashSize = value; } }

		/// <summary>
		///  Gets or sets the key used in MAC computation.
		/// </summary>
		/// <value>Key used for the computation.</value>
		public byte[] Key { get { return _key; } set { _key = value; } }

		/// <summary>
		/// Gets an instance of the <see cref="IHashTransform"/> class serving
		/// to compute HMAC using the current hash algorithm, key, and key and hash size combination.
		/// </summary>
		/// <returns>Instance of the <see cref="IHashTransform"/> class.</returns>
		public IHashTransform CreateTransform()
		{
			Rebex.Security.Cryptography.HashingAlgorithm hasher = new Rebex.Security.Cryptography.HashingAlgorithm(Algorithm);
			hasher.KeyMode = Rebex.Security.Cryptography.HashingAlgorithmKeyMode.HMAC;
			hasher.SetKey(Key);
			IHashTransform t = hasher.CreateTransform();
			// Both sizes are in bytes. When they differ, only the first HashSize bytes of the HMAC
			// are kept; for example, key size 20 and hash size 12 give a 12-byte MAC.
			if (KeySize != HashSize)
				t = new TruncatedHashTransform(t, HashSize);
			return t;
		}

		// trims the HMAC result to HashSize bytes
		private class TruncatedHashTransform : IHashTransform, IDisposable
		{
			readonly IHashTransform _inner;
			readonly int _hashSize;

			public TruncatedHashTransform(IHashTransform inner, int hashSize)
			{
				this._inner = inner;
				this._hashSize = hashSize;
			}

			/// <summary>
			/// IHashTransform reports the hash size in bits, while _hashSize is in bytes.
			/// </summary>
			int IHashTransform.HashSize { get { return _hashSize * 8; } }

			void IHashTransform.Process(byte[] buffer, int offset, int count)
			{
				this._inner.Process(buffer, offset, count);
			}

			byte[] IHashTransform.GetHash()
			{
				byte[] hash = _inner.GetHash();
				byte[] b = new byte[_hashSize];
				// The leading bytes of the full HMAC are kept.
				Array.Copy(hash, 0, b, 0, _hashSize);
				return b;
			}

			void IHashTransform.Reset()
			{
				_inner.Reset();
			}

			void IDisposable.Dispose()
			{
				_inner.Dispose();
			}
		}
	}
}


namespace Rebex.Net
{
	/// <summary>
	/// The base class for exceptions raised by NetworkSession classes.
	/// </summary>
	/// <remarks>
	/// The <c>NetworkSessionException</c> is a base class for exceptions
	/// raised by classes based on network session (such as
	/// <see cref="Ftp.FtpSession"/>). See the documentation for the particular exceptions.
	/// </remarks>
	/// <seealso cref="NetworkSessionExceptionStatus"/>
	public abstract class NetworkSessionException : Exception
	{
		/// <summary>Initializes a new instance of the <c>NetworkSessionException</c> class with a specified error message.</summary>
		/// <param name="message">The message that describes the error.</param>
		public NetworkSessionException(string message)
			: this(message, null)
		{
		}

		/// <summary>Initializes a new instance of the <c>NetworkSessionException</c> class with a specified error message and inner exception.</summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public NetworkSessionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <c>NetworkSessionException</c> class with serialized data.
		/// </summary>
		/// <param name="info">The object that holds the serialized object data. </param><param name="context">The contextual information about the source or destination.</param>
		/// <exception cref="T:System.ArgumentNullException">The <paramref name="info"/> parameter is null.</exception>
		/// <exception cref="T:System.Runtime.Serialization.SerializationException">The class name is null or <see cref="P:System.Exception.HResult"/> is zero (0). </exception>
		protected NetworkSessionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Gets the extended error status of this exception.
		/// </summary>
		/// <returns>
		/// A <see cref="NetworkSessionExceptionStatus"/> enumeration value that describes the error.
		/// </returns>
		public NetworkSessionExceptionStatus Status
		{
			get
			{
				// The values live in Exception.Data, which Exception serializes itself. This is
				// why the serialization constructor only needs to call the base constructor.
				object status = Data["Status"];
				if (status is NetworkSessionExceptionStatus)
					return (NetworkSessionExceptionStatus)status;
				// A missing or differently typed entry reads as UnclassifiableError.
				return NetworkSessionExceptionStatus.UnclassifiableError;
			}
			protected set
			{
				Data["Status"] = value;
			}
		}

		/// <summary>
		/// Gets the protocol-specific exception status code.
		/// </summary>
		/// <value>
		/// A protocol-specific exception status code or <c>null</c> if not available.
		/// </value>
		/// <remarks>
		/// <para>
		/// This property is applicable only when the <see cref="Status"/> property
		/// is set to <see cref="NetworkSessionExceptionStatus.ProtocolError"/>.
		/// See the documentation for the particular exception class for the decription.
		/// </para>
		/// </remarks>
		/// <seealso cref="ProtocolMessage"/>
		public string ProtocolCode
		{
			// The as cast yields null when the entry is absent.
			get { return Data["ProtocolCode"] as string; }
			protected set { Data["ProtocolCode"] = value; }
		}

		/// <summary>
		/// Gets the protocol-specific error message.
		/// </summary>
		/// <value>
		/// A protocol error message or <c>null</c> if the exception was not caused by a protocol-level problem.
		/// </value>
		/// <remarks>
		/// This property is applicable only when the <see cref="Status"/> property
		/// is set to <see cref="NetworkSessionExceptionStatus.ProtocolError"/>,
		/// otherwise this property is always set to <c>null</c>.
		/// See the documentation for the particular exception class for the decription.
		/// </remarks>
		public string ProtocolMessage
		{
			get { return Data["ProtocolMessage"] as string; }
			protected set { Data["ProtocolMessage"] = value; }
		}
	}
}


#region RebexBuild

namespace Rebex.IO
{
	/// <summary>
	/// Provides <c>MemoryStream</c> with indexer returning byte on concrete position. The <c>MemoryStream</c> can already has this indexer, but only
	/// in .NET Compact Framework.
	/// </summary>
	internal class IndexedMemoryStream : System.IO.MemoryStream
	{
		/// <summary>
		/// Initializes a new instance emulating <see cref="System.IO.MemoryStream"/> class.
		/// </summary>
		public IndexedMemoryStream()
		{
		}

		/// <summary>
		/// Initializes a new instance emulating the <see cref="System.IO.MemoryStream"/> with the specified capacity.
		/// </summary>
		/// <param name="capacity">The amount of space reserved for the stream.</param>
		/// <exception cref="System.ArgumentException">
		/// <para>
		/// <c>capacity</c> is negative.
		/// </para>
		/// </exception>
		/// <remarks>
		/// <para>
		/// The <see cref="System.IO.MemoryStream.Capacity"/> property of a new instance
		/// is set to the value of the <c>capacity</c> parameter. You can
		/// increase and decrease the capacity of an instance by setting the 
		/// <see cref="System.IO.MemoryStream.Capacity"/> property.
		/// </para>
		/// </remarks>
		public IndexedMemoryStream(int capacity)
			: base(capacity)
		{
		}

		/// <summary>
		/// Gets byte on the specific position (emulates indexer in .NET Compact Framework <c>MemoryStream</c> class).
		/// </summary>
		/// <param name="position">The position to look byte at.</param>
		/// <returns>Return the byte corresponding to position parameter.</returns>
		public byte this[int position]
		{
			// This reads straight from the array behind the stream. Both constructors give a
			// stream whose buffer GetBuffer may expose.
			get { return GetBuffer()[position]; }
		}

		/// <summary>
		/// Removes the first position bytes from the underlying MemoryStream.
		/// </summary>
		/// <param name="position">The position from which to remove bytes.</param>
		/// <exception cref="System.ArgumentException">
		/// <para>
		/// <c>position</c> is negative, or greather than current length.
		/// </para>
		/// </exception>
		public void RemoveStart(int position)
		{
			if (position < 0)
				throw new ArgumentException();
			if (position > Length)
				throw new ArgumentException();

			// Computes length
			int number = (int)Length - position;
			if (number == 0)
			{
				// When position equals Length, everything is removed.
				SetLength(0);
				return;
			}

			// shifts the data
			byte[] buffer = GetBuffer();
			// Array.Copy handles the overlapping source and destination correctly.
			Array.Copy(buffer, position, buffer, 0, number);

			// setting new length
			SetLength(number);
		}

		/// <summary>
		/// Gets byte array from the underlying stream, on the specific position.
		/// </summary>
		/// <param name="position">The position to start getting data from.</param>
		/// <param name="count">The number of bytes to be copied to array.</param>
		/// <returns>Return array of bytes copied from the underlying MemoryStream.</returns>
		public byte[] GetRange(int position, int count)
		{
			// Only the upper bound is checked here.
			if (position + count > Length)
				throw new ArgumentException();

			byte[] buffer = GetBuffer();
			byte[] arrayBuffer = new byte[count];

			Array.Copy(buffer, position, arrayBuffer, 0, count);

			return arrayBuffer;
		}

		/// <summary>
		/// Delete (sets length to zero) all data in underlying MemoryStream.
		/// </summary>
		public void Clear()
		{
			// SetLength(0) also moves Position back to 0, so the next write starts at the
			// beginning.
			SetLength(0);
		}
	}
}
#endregion
#region RebexTools

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Expands a secret into a stream of bytes by chained HMAC computations over a seed.
	/// </summary>
	internal class HmacKeyExpansion : System.Security.Cryptography.DeriveBytes
	{
		private byte[] _chain;
		private byte[] _seed;
		private byte[] _input;
		private IHashTransform _hmac;
		private Rebex.IO.IndexedMemoryStream _output = new Rebex.IO.IndexedMemoryStream();

		/// <summary>
		/// Constructs a new instance of the HMAC key expansion.
		/// </summary>
		/// <param name="hashAlgorithm">Hash algorithm used for the HMAC.</param>
		/// <param name="subKey">The secret used as the HMAC key.</param>
		/// <param name="salt">The seed hashed together with the chained values.</param>
		public HmacKeyExpansion(HashingAlgorithmId hashAlgorithm, byte[] subKey, byte[] salt)
		{
			this._seed = salt;

			HashingAlgorithm ha = new HashingAlgorithm(hashAlgorithm);
			ha.KeyMode = HashingAlgorithmKeyMode.HMAC;
			ha.SetKey(subKey);

			this._hmac = ha.CreateTransform();

			// The buffer holds one HMAC output (HashSize is in bits) followed by the salt. For
			// example, a 20-byte hash and a 77-byte salt give 97 bytes.
			this._input = new byte[_hmac.HashSize / 8 + salt.Length];

			Reset();
		}

		/// <summary>
		/// Reset the stream of bytes.
		/// </summary>
		public override void Reset()
		{
			_output.Clear();
			// The chain starts as the seed itself. Each round replaces it with the HMAC of the
			// previous chain value, so the stream restarts from the beginning after Reset.
			_chain = _seed;
		}

		/// <summary>
		/// Returns the next bytes of the expanded key.
		/// </summary>
		/// <param name="count">Number of byte in result.</param>
		/// <returns>The key extended to the expected size.</returns>
		public override byte[] GetBytes(int count)
		{
			// Whole HMAC outputs are appended until enough bytes are buffered, and the surplus is
			// kept for the next call. For example, with a 20-byte hash, GetBytes(30) runs two
			// rounds, returns 30 bytes and keeps 10.
			while (_output.Length < count)
			{
				_hmac.Process(_chain, 0, _chain.Length);
				_chain = _hmac.GetHash();
				// The transform is reset after each GetHash, so the next Process starts a fresh
				// HMAC with the same key.
				_hmac.Reset();

				// Each output block is the HMAC of the new chain value followed by the seed.
				// _input was sized for exactly this.
				Array.Copy(_chain, 0, _input, 0, _chain.Length);
				Array.Copy(_seed, 0, _input, _chain.Length, _seed.Length);

				_hmac.Process(_input, 0, _input.Length);
				byte[] hash = _hmac.GetHash();
				_hmac.Reset();

				_output.Write(hash, 0, hash.Length);
			}

			byte[] result = _output.GetRange(0, count);

			// The unread surplus moves to the front. SetLength clamps Position to the new length,
			// so the next Write still appends after it.
			_output.RemoveStart(count);

			return result;
		}

		public void ClearState()
		{
			// After this the instance can no longer produce bytes, because GetBytes and Reset rely
			// on these arrays.
			_chain = null;
			_seed = null;
			_input = null;
		}
	}
}
#endregion
#region RebexTools

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Derives key material from a secret, a label and a seed. With algorithm id zero the two halves of the secret
	/// are expanded separately and the results are XORed.
	/// </summary>
	internal class PrfKeyDerivation : System.Security.Cryptography.DeriveBytes
	{
		/// <summary>
		/// Used only for the first half of the secret when the algorithm id is zero; the second
		/// half always uses SHA1.
		/// </summary>
		private const HashingAlgorithmId FirstHalfAlgorithm = (HashingAlgorithmId)65542;

		private HashingAlgorithmId _algorithm;
		private HmacKeyExpansion _expansion;
		private HmacKeyExpansion _firstHalfExpansion;
		private HmacKeyExpansion _secondHalfExpansion;

		/// <summary>
		/// Constructs a new instance with algorithm and all parameters.
		/// </summary>
		/// <param name="algorithm">Hash algorithm id, or zero for the combined expansion.</param>
		/// <param name="secret">The secret.</param>
		/// <param name="label">Label string, encoded as ASCII.</param>
		/// <param name="seed">Seed appended to the label.</param>
		public PrfKeyDerivation(HashingAlgorithmId algorithm, byte[] secret, string label, byte[] seed)
		{
			// The label is encoded as ASCII before being joined with the seed.
			Initialize(algorithm, secret, EncodingTools.ASCII.GetBytes(label), seed);
		}

		/// <summary>
		/// Constructs a new instance with algorithm and all parameters as byte arrays.
		/// </summary>
		/// <param name="algorithm">Hash algorithm id, or zero for the combined expansion.</param>
		/// <param name="secret">The secret.</param>
		/// <param name="label">Label bytes.</param>
		/// <param name="seed">Seed appended to the label.</param>
		public PrfKeyDerivation(HashingAlgorithmId algorithm, byte[] secret, byte[] label, byte[] seed)
		{
			Initialize(algorithm, secret, label, seed);
		}

		/// <summary>
		/// Resets generator to initial state.
		/// </summary>
		public override void Reset()
		{
			// Only the fields that Initialize set for this algorithm value are non-null, so Reset
			// and GetBytes must branch on the same test.
			if ((int)this._algorithm == 0)
			{
				this._firstHalfExpansion.Reset();
				this._secondHalfExpansion.Reset();
				return;
			}
			this._expansion.Reset();
		}

		/// <summary>
		/// Derives a new key of length <code>cb</code> and updates stream internally so next call of this function generates another key.
		/// </summary>
		/// <param name="cb">Expected key length in bytes.</param>
		/// <returns>The derived key.</returns>
		public override byte[] GetBytes(int cb)
		{
			if ((int)this._algorithm != 0)
			{
				return this._expansion.GetBytes(cb);
			}
			// Both expansions advance by cb bytes on every call, so their streams stay aligned.
			// Each call's output is the byte-wise XOR of equally positioned bytes.
			byte[] array = this._firstHalfExpansion.GetBytes(cb);
			byte[] array2 = this._secondHalfExpansion.GetBytes(cb);
			byte[] array3 = new byte[cb];
			for (int i = 0; i < cb; i++)
			{
				array3[i] = (byte)(array[i] ^ array2[i]);
			}
			return array3;
		}

		private void Initialize(HashingAlgorithmId algorithm, byte[] secret, byte[] label, byte[] seed)
		{
			this._algorithm = algorithm;
			// The expansion seed is the label followed by the seed. For example, a 13-byte label
			// and a 64-byte seed give 77 bytes.
			byte[] array = new byte[label.Length + seed.Length];
			Array.Copy(label, 0, array, 0, label.Length);
			Array.Copy(seed, 0, array, label.Length, seed.Length);
			if ((int)this._algorithm != 0)
			{
				this._expansion = new HmacKeyExpansion(algorithm, secret, array);
				return;
			}
			// Each half takes the rounded-up half of the secret, so for an odd length the middle
			// byte goes into both halves. For example, a 5-byte secret gives num 3, with bytes
			// 0..2 in the first half and bytes 2..4 in the second.
			int num = (secret.Length + 1) / 2;
			byte[] array2 = new byte[num];
			byte[] array3 = new byte[num];
			Array.Copy(secret, 0, array2, 0, num);
			Array.Copy(secret, secret.Length - num, array3, 0, num);
			this._firstHalfExpansion = new HmacKeyExpansion(FirstHalfAlgorithm, array2, array);
			this._secondHalfExpansion = new HmacKeyExpansion(HashingAlgorithmId.SHA1, array3, array);
		}

		public void ClearState()
		{
		}
	}
}
#endregion
