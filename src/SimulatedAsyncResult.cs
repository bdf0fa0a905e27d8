using System;
using System.Reflection;
using System.Threading;
using System.Globalization;

namespace Rebex
{
	/// <summary>
	/// Allows in-class Begin/End style asynchronous method calls.
	/// </summary>
	internal class SimulatedAsyncResult : IAsyncResult, IDisposable
	{
		// Fields passed into constructor and returned by properties
		private readonly Object _instance;
		private readonly String _methodName;
		private readonly MethodInfo _method;
		private readonly Object[] _methodArgs;
		private readonly AsyncCallback _callback;
		private readonly Object _state;

		private ManualResetEvent _asyncWaitHandle = new ManualResetEvent(false);
		private Thread _asyncThread;

		// These fields must be thread-safe
		private Int32 _completed = 0;		// Set to 1 when operation is complete
		private Object _returnValue = null;	// Holds return value
		private Exception _exceptionReturned = null;	// Holds exception if method threw one
		private Int32 _autoEnded = 0;		// Set to 1 once EndXxx has been called
		// Constructor
		/// <summary>
		/// Create a new instance of SimulatedAsyncResult for an in-class Begin/End style method.
		/// </summary>
		/// <param name="methodName">Name of the method used in begin and end.</param>
		/// <param name="method">Delegate for the method to call.</param>
		/// <param name="callback">Asynchronous callback to be called upon method invokation completion.</param>
		/// <param name="state">User-defined state object.</param>
		/// <param name="methodArguments">Arguments to pass to the method.</param>
		public SimulatedAsyncResult(String methodName, Delegate method,
			AsyncCallback callback, object state, params Object[] methodArguments)
		{
			_methodName = methodName;
			// The delegate is called through its own Invoke method with the delegate as the
			// target. This constructor does not check the argument count.
			_method = method.GetType().GetMethod("Invoke");

			_instance = method;

			_callback = callback;
			_state = state;

			_methodArgs = methodArguments;
		}

		/// <summary>
		/// Create a new instance of SimulatedAsyncResult for an in-class Begin/End style method.
		/// </summary>
		/// <param name="instance">Object instance of ethe method to call. Use "null" for static method calls.</param>
		/// <param name="method">Method to call.</param>
		/// <param name="callback">Asynchronous callback to be called upon method invokation completion.</param>
		/// <param name="state">User-defined state object.</param>
		/// <param name="methodArguments">Arguments to pass to the method.</param>
		public SimulatedAsyncResult(Object instance, MethodInfo method,
			AsyncCallback callback, object state, params Object[] methodArguments)
		{
			_methodName = method.Name;
			_method = method;

			_instance = instance;

			_callback = callback;
			_state = state;

			_methodArgs = methodArguments;

			// Only the argument count is checked here. Argument types are checked when Invoke
			// runs.
			if (_method.GetParameters().Length != _methodArgs.Length)
			{
				throw new NotSupportedException(
					String.Format(CultureInfo.InvariantCulture,
					              "Unable to asynchronously call non-existent method {0}.",
					              _methodName));
			}
		}

		/// <summary>
		/// Starts method invocation.
		/// </summary>
		public void Start()
		{
			// The returned thread belongs to the pool and may later run other queued methods, so
			// it identifies this call only while the call is running.
			_asyncThread = ThreadRunnerPool.Run(InvokeMethod);
		}

		#region IAsyncResult Members
		/// <summary>
		/// User-defined state object passed to the method.
		/// </summary>
		public Object AsyncState
		{
			get { return _state; }
		}
		
		/// <summary>
		/// A System.Threading.WaitHandle that is used to wait for an asynchronous operation to complete.
		/// </summary>
		public WaitHandle AsyncWaitHandle
		{
			get { return _asyncWaitHandle; }
		}

		/// <summary>
		/// A boolean value indicating whether the asynchronous operation completed synchronously. Always false!
		/// </summary>
		public bool CompletedSynchronously
		{
			get { return false; }
		}

		/// <summary>
		/// A boolean value indicating whether the asynchronous operation has completed.
		/// </summary>
		public bool IsCompleted
		{
			get { return (Interlocked.CompareExchange(ref _completed, 0, 0) != 0); }
		}

		/// <summary>
		/// Pooled thread that runs the method.
		/// </summary>
		public Thread AsyncThread
		{
			get { return _asyncThread; }
		}

		/// <summary>
		/// A boolean value indicating whether the async handle was closed by the caller.
		/// </summary>
		public bool IsClosed
		{
			get { return (_asyncWaitHandle == null); }
		}

		internal String Name
		{
		get {			return _methodName;		}
		}
		#endregion

		/// <summary>
		/// Waits for the method to complete and returns its return value, or the exception it threw.
		/// </summary>
		public Object End(Object instance, MethodInfo method)
		{
			// The instance is compared by reference. For the delegate constructor, the stored
			// instance is the delegate itself.
			if (_method.Name != method.Name || _method.ReturnType != method.ReturnType
			    || _instance != instance)
			{
				throw new ArgumentException(
					String.Format(CultureInfo.InvariantCulture,	"The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", method.Name));
			}   
			return End();
		}
		
		/// <summary>
		/// Waits for the method to complete and returns its return value, or the exception it threw.
		/// </summary>
		public Object End(Object instance)
		{
			return End();
		}
		
		/// <summary>
		/// Waits for the method to complete and returns its return value, or the exception it threw.
		/// </summary>
		public Object End()
		{
			// Exchange ensures only one End call gets past this point, even when calls race. Any
			// later call throws.
			if (Interlocked.Exchange(ref _autoEnded, 1) != 0)
			{
				throw new InvalidOperationException(
					String.Format(CultureInfo.InvariantCulture,"End{0} can only be called once for each asynchronous operation.", _methodName));
			}

			if (_asyncWaitHandle != null)
			{
				// This blocks until InvokeMethod sets the event in its finally block.
				_asyncWaitHandle.WaitOne();
				_asyncWaitHandle.Close();
			}
			
			// The exception is returned, not thrown, so callers must check whether the result is
			// an Exception.
			if (_exceptionReturned != null)
				return _exceptionReturned;

			return _returnValue;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!IsClosed)
				{
					_asyncWaitHandle.Close();
					_asyncWaitHandle = null;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		// Do the actual work of calling the method
		private void InvokeMethod()
		{
			try
			{
				_returnValue = _method.Invoke(_instance, _methodArgs);
			}
			catch (Exception e)
			{
				// Unwrapping the reflection wrapper gives the caller the method's own exception.
				if (e is TargetInvocationException && e.InnerException != null)
					_exceptionReturned = e.InnerException;
				else
					_exceptionReturned = e;
			}
			finally
			{
				// Let work method know the work is done
				Interlocked.Exchange(ref _completed, 1);
				// The event is set before the callback runs, so a callback that calls End does not
				// block.
				ManualResetEvent handle = _asyncWaitHandle;
				if (handle != null)
				{
					try
					{
						handle.Set();
					}
					catch (ObjectDisposedException)
					{
						// The caller closed the handle before the method finished.
					}
				}

				// The callback runs on the pooled thread, which stays busy until the callback
				// returns.
				if (_callback != null)
					_callback(this);
			}
		}

		// helper class to run methods in pooled threads
		static class ThreadRunnerPool
		{
			static readonly object m_lock = new object();
			static readonly System.Collections.Generic.List<Runner> s_threads = new System.Collections.Generic.List<Runner>();

			// runs a routine in a thread contained in the thread pool and returns the thread object
			public static Thread Run(ThreadStart d)
			{
				lock (m_lock)
				{
					Runner runner = FindIdleRunner();

					if (runner == null)
					{
						 // The runner is added to the list before Start so that FindRunner on the
						 // new thread can find it. If it were missing, RunnerLoop would return at
						 // once.
						 runner = new Runner();
						s_threads.Add(runner);
						runner.thread.Start();
					}

					// The routine is stored before signalling. The event is manual-reset, so the
					// signal is kept even if the runner is not waiting yet.
					runner.routine = d;
					runner.are.Set();
					return runner.thread;
				}
			}

			// tries to find the runner associated with the given thread
			private static Runner FindRunner(Thread t)
			{
				Runner ret = null;
				lock (m_lock)
				{
					for (int a = 0; a < s_threads.Count; ++a)
					{
						Runner r = s_threads[a];
						if (r.thread == Thread.CurrentThread)
						{
							ret = r;
							break;
						}
					}
				}
				return ret;
			}

			// tries to find the first unused runner in the thread pool
			private static Runner FindIdleRunner()
			{
				Runner ret = null;
				lock (m_lock)
				{
					for (int a = 0; a < s_threads.Count; ++a)
					{
						Runner r = s_threads[a];
						if (r.routine == null)
						{
							ret = r;
							break;
						}
					}
				}
				return ret;
			}

			// a class for a runner, a thread with a wait event
			private class Runner : IDisposable
			{
				public readonly Thread thread;
				public ThreadStart routine;
				public readonly ManualResetEvent are;

				public Runner()
				{
					thread = new Thread(ThreadRunnerPool.RunnerLoop);
					are = new ManualResetEvent(false);
					// Background threads do not keep the process alive.
					thread.IsBackground = true;
					thread.Name = "Asynchronous method runner";
				}

				public void Dispose()
				{
					if (are != null)
						are.Close();
					GC.SuppressFinalize(this);
				}
			}

			private static void RunnerLoop()
			{
				Runner runner = ThreadRunnerPool.FindRunner(Thread.CurrentThread);
				if (runner == null)
					return;

				while(true)
				{
					// An idle runner waits up to 30 seconds (30 * 1000 ms) for work before
					// exiting.
					bool signalled = runner.are.WaitOne(30 * 1000, false);
					ThreadStart routine;
					lock (m_lock)
					{
						routine = runner.routine;
						// Run assigns routines under the same lock, so a runner is either given
						// work before this check or removed before FindIdleRunner can pick it.
						if (routine == null)
						{
							runner.are.Close();
							s_threads.Remove(runner);
							break;
						}
					}

					routine();
					lock(m_lock)
					{
						// A null routine marks the runner as idle. Clearing it and resetting the
						// event under the lock keeps Run from handing over work in between.
						runner.routine = null;
						runner.are.Reset();
					}
				}
			}
		}
	}
}
