using System;
using System.Globalization;
using System.Threading;
using Rebex.Threading;

namespace Rebex
{
	/// <summary>
	/// Runs one call of an owner's method on a worker thread for the Begin/End and Task patterns.
	/// The executor receives the owner, the method's enum value and the arguments and returns the
	/// call's result.
	/// </summary>
	internal class InvokerAsyncResult : IAsyncResult
	{
		public delegate object Executor(object owner, Enum method, object[] arguments);

		private readonly bool _bypassChecks;
		private readonly Executor _executor;
		private readonly object _owner;
		private readonly Enum _method;
		private readonly TaskEx _state;
		private readonly AsyncCallback _callback;
		private readonly object _asyncState;
		private readonly object[] _arguments;

		private readonly ManualResetEvent _done = new ManualResetEvent(false);
		private int _completed;
		private int _ended;
		private object _result;
		private Exception _exception;

		/// <param name="bypassChecks">True when the library ends the call itself (the Task path),
		/// so the End checks for owner, method and a second End are skipped.</param>
		public InvokerAsyncResult(bool bypassChecks, Executor executor, object owner, Enum method, TaskEx state, AsyncCallback callback, object asyncState, object[] arguments)
		{
			if (executor == null)
				throw new ArgumentNullException("executor");
			_bypassChecks = bypassChecks;
			_executor = executor;
			_owner = owner;
			_method = method;
			_state = state;
			_callback = callback;
			_asyncState = asyncState;
			_arguments = arguments;
		}

		/// <summary>
		/// Queues the call to a worker thread.
		/// </summary>
		public void Schedule()
		{
			ThreadPool.QueueUserWorkItem(Run);
		}

		private void Run(object unused)
		{
			try
			{
				_result = _executor(_owner, _method, _arguments);
			}
			catch (Exception ex)
			{
				_exception = ex;
			}
			Interlocked.Exchange(ref _completed, 1);
			// The event is set before the callback runs, so a callback that ends the call does not
			// block.
			_done.Set();
			if (_callback != null)
				_callback(this);
		}

		/// <summary>
		/// Checks that the result was returned by the Begin method of this owner for one of the
		/// expected methods, then waits for the call to finish.
		/// </summary>
		public static InvokerAsyncResult Extract(IAsyncResult asyncResult, object owner, string methodName, params Enum[] methods)
		{
			if (asyncResult == null)
				throw new ArgumentNullException("asyncResult");

			InvokerAsyncResult result = asyncResult as InvokerAsyncResult;
			if (result == null || (!result._bypassChecks && (result._owner != owner || Array.IndexOf(methods, result._method) < 0)))
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", methodName), "asyncResult");

			if (Interlocked.Exchange(ref result._ended, 1) != 0 && !result._bypassChecks)
				throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "End{0} was already called for this operation.", methodName));

			result._done.WaitOne();
			return result;
		}

		/// <summary>
		/// The exception the call threw, or null.
		/// </summary>
		public Exception Exception
		{
			get { return _exception; }
		}

		/// <summary>
		/// The value the call returned.
		/// </summary>
		public object Result
		{
			get { return _result; }
		}

		/// <summary>
		/// The call's context passed at construction, or null.
		/// </summary>
		public TaskEx State
		{
			get { return _state; }
		}

		public object AsyncState
		{
			get { return _asyncState; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get { return _done; }
		}

		public bool CompletedSynchronously
		{
			get { return false; }
		}

		public bool IsCompleted
		{
			get { return Interlocked.CompareExchange(ref _completed, 0, 0) != 0; }
		}
	}
}
