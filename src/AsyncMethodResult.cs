using System;
using System.Collections.Generic;
using System.Threading;
using System.Globalization;
using System.Reflection;

namespace Rebex
{
	/// <summary>
	/// Runs a method asynchronously on a pooled background thread.
	/// </summary>
	class AsyncMethodResult : IAsyncResult, IDisposable
	{
		readonly object target;
		readonly string methodName;
		readonly MethodInfo method;
		readonly object[] args;
		readonly AsyncCallback callback;
		readonly object state;
		Thread thread;
		object result;
		Exception error;
		int completed;
		int ended;
		ManualResetEvent waitHandle = new ManualResetEvent(false);

		// ----------------------------------------------------------------------
		// Constructors
		// ----------------------------------------------------------------------
		public AsyncMethodResult(string methodName, Delegate methodDelegate, AsyncCallback userCallback, object userObject, params object[] args)
		{
			this.methodName = methodName;
			// Invoking the delegate's own Invoke method with the delegate as target lets both
			// constructors share the same reflection call path.
			method = methodDelegate.GetType().GetMethod("Invoke");
			target = methodDelegate;
			callback = userCallback;
			state = userObject;
			this.args = args;
		}

		public AsyncMethodResult(object owner, MethodInfo minfo, AsyncCallback userCallback, object userObject, params object[] args)
		{
			methodName = minfo.Name;
			method = minfo;
			target = owner;
			callback = userCallback;
			state = userObject;
			this.args = args;

			// A parameter count mismatch is reported as an unsupported call rather than left to
			// fail later on the worker thread.
			if (method.GetParameters().Length != this.args.Length)
				throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Unable to asynchronously call non-existent method {0}.", methodName));
		}

		// ----------------------------------------------------------------------
		// Properties
		// ----------------------------------------------------------------------
		public object AsyncState
		{
			get { return state; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get { return waitHandle; }
		}

		public bool CompletedSynchronously
		{
			get { return false; }
		}

		public bool IsCompleted
		{
			// CompareExchange with equal values is used as an atomic read of the completion flag.
			get { return Interlocked.CompareExchange(ref completed, 0, 0) != 0; }
		}

		public Thread Thread
		{
			get { return thread; }
		}

		public bool IsDisposed
		{
			get { return waitHandle == null; }
		}

		internal string MethodName
		{
			get { return methodName; }
		}

		// ----------------------------------------------------------------------
		// Public methods
		// ----------------------------------------------------------------------
		public void Start()
		{
			// The returned thread may be a reused pool worker, so it identifies only the thread
			// running this call, not one owned by it.
			thread = RunnerPool.Run(BeginInvokeImp);
		}

		/// <summary>
		/// Waits for the delegate being called to complete.
		/// </summary>
		public object Await(object invokeTarget, MethodInfo methodInfo)
		{
			// Rejects a result passed to the wrong End method: name, return type and target must
			// all match the Begin call.
			if (method.Name != methodInfo.Name || method.ReturnType != methodInfo.ReturnType || !ReferenceEquals(target, invokeTarget))
				throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "The IAsyncResult object supplied to End{0} was not returned from the corresponding Begin{0} method on this class.", methodInfo.Name));
			return Await();
		}

		/// <summary>
		/// Waits for the delegate being called to complete.
		/// </summary>
		public object Await(object invokeTarget)
		{
			return Await();
		}

		/// <summary>
		/// Waits for the delegate being called to complete.
		/// </summary>
		public object Await()
		{
			// The exchange makes a second End call fail even when two threads race, so the result
			// is handed out only once.
			if (Interlocked.Exchange(ref ended, 1) != 0)
				throw new InvalidOperationException(String.Format(CultureInfo.InvariantCulture, "End{0} can only be called once for each asynchronous operation.", methodName));

			// Wait for the WaitHandle to be signaled.
			if (waitHandle != null)
			{
				// The handle is closed after the wait, so a later Dispose call only clears the
				// field; IsDisposed stays false here because the field is not nulled.
				waitHandle.WaitOne();
				waitHandle.Close();
			}

			// Operation failed, return the exception.
			if (error != null)
			{
				// A failure is returned as the exception object rather than thrown, so callers
				// must check the type of the returned value.
				return error;
			}

			// No error, thus the return value is valid.
			return result;
		}

		// ----------------------------------------------------------------------
		// Protected methods
		// ----------------------------------------------------------------------
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Clean up managed resources.
				if (!IsDisposed)
				{
					waitHandle.Close();
					waitHandle = null;
				}
			}
			// Clean up unmanaged resources (nothing so far).
		}

		// ----------------------------------------------------------------------
		// Private methods
		// ----------------------------------------------------------------------
		void BeginInvokeImp()
		{
			try
			{
				result = method.Invoke(target, args);
			}
			catch (Exception ex)
			{
				// Reflection wraps exceptions thrown by the target; unwrapping returns the
				// exception the method itself raised.
				if (ex is TargetInvocationException && (ex.InnerException != null))
					error = ex.InnerException;
				else
					error = ex;
			}
			finally
			{
				// Signal waiting thread about completion.
				Interlocked.Exchange(ref completed, 1);
				// The completed flag is set before the handle is signaled so a woken waiter always
				// sees IsCompleted true.
				waitHandle.Set();

				// Call the optional callback.
				if (callback != null)
					callback(this);
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			// Clean up resources.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		/// <summary>
		/// Maintains pool of threads ready to run asynchronous delagates.
		/// </summary>
		private static class RunnerPool
		{
			/// <summary>
			/// Lock object for synchronization.
			/// </summary>
			static readonly object SyncRoot = new object();

			/// <summary>
			/// List of worker threads.
			/// </summary>
			static readonly List<WorkerInfo> Workers = new List<WorkerInfo>();

			/// <summary>
			/// Creates new background thread or queue new task for exiting thread.
			/// </summary>
			/// <param name="runner">Method to run by the thread.</param>
			/// <returns>Newly created or finished thread.</returns>
			public static Thread Run(ThreadStart runner)
			{
				lock (SyncRoot)
				{
					// An idle worker is one whose Runner is null; reuse avoids creating a thread
					// per call.
					WorkerInfo wit = FindIdleWorker();
					if (wit == null)
					{
						wit = new WorkerInfo();
						Workers.Add(wit);
						// The worker is added to the list before starting so that WorkerLoop can
						// find its own entry.
						wit.WorkerThread.Start();
					}

					wit.Runner = runner;
					// Runner is assigned before Set so the woken worker never reads a null runner
					// for this signal.
					wit.Signal.Set();
					return wit.WorkerThread;
				}
			}

			static WorkerInfo FindWorker(Thread thread)
			{
				WorkerInfo ret = null;
				lock (SyncRoot)
				{
					foreach (WorkerInfo wit in Workers)
						if (wit.WorkerThread == Thread.CurrentThread)
						{
							ret = wit;
							break;
						}
				}

				return ret;
			}

			/// <summary>
			/// Returns thread idling and waiting for new task.
			/// </summary>
			/// <returns>Waiting thread or null if there none.</returns>
			static WorkerInfo FindIdleWorker()
			{
				WorkerInfo ret = null;
				lock (SyncRoot)
				{
					foreach (WorkerInfo wit in Workers)
						if (wit.Runner == null)
						{
							ret = wit;
							break;
						}
				}
				return ret;
			}

			static void WorkerLoop()
			{
				// A thread that finds no entry for itself exits at once; FindWorker compares
				// against the current thread, not the argument.
				WorkerInfo wit = FindWorker(Thread.CurrentThread);
				if (wit == null)
					return;
				while (true)
				{
					// Idle workers wait 30 seconds (30 * 1000 ms); if no runner arrives in that
					// time the thread retires below.
					wit.Signal.WaitOne(30 * 1000, false);
					ThreadStart runner;

					// Synchronized signaling.
					lock (SyncRoot)
					{
						// Get code to run.
						runner = wit.Runner;
						// Checking Runner under the lock closes the race with Run, which assigns
						// work under the same lock.
						if (runner == null)
						{
							// No work arrived in time, retire the thread.
							wit.Signal.Close();
							Workers.Remove(wit);
							break;
						}
					}

					// Run the asynchronous delagate.
					runner();

					// Being called only when the thread is
					// ready to run another delegate again.
					lock (SyncRoot)
					{
						// Clearing Runner marks the worker idle for FindIdleWorker; Reset makes
						// the next wait block until new work is signaled.
						wit.Runner = null;
						wit.Signal.Reset();
					}
				}
			}
			#region Nested type: ThreadInfo

			/// <summary>
			/// Used to hold internal information about each worker thread.
			/// </summary>
			class WorkerInfo : IDisposable
			{
				/// <summary>
				/// Reference to the thread.
				/// </summary>
				public readonly Thread WorkerThread;
				/// <summary>
				/// The code to run.
				/// </summary>
				public ThreadStart Runner;
				/// <summary>
				/// Synchronizes starting this thread.
				/// </summary>
				public readonly ManualResetEvent Signal;

				/// <summary>
				/// Constructor.
				/// </summary>
				public WorkerInfo()
				{
					WorkerThread = new Thread(WorkerLoop);
					Signal = new ManualResetEvent(false);
					WorkerThread.IsBackground = true;
					WorkerThread.Name = "Asynchronous method runner";
				}

				#region IDisposable Members

				public void Dispose()
				{
					if (Signal != null) Signal.Close();
					GC.SuppressFinalize(this);
				}

				#endregion
			}

			#endregion
		}
	}
}
