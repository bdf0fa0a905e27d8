/*
 * Tracks one asynchronous operation as an IAsyncResult. The worker stores the outcome with
 * SetResult or SetException, then calls Complete, which marks the operation done, signals the wait
 * handle and runs the callback. The caller collects the outcome once through End, and can wait
 * either on the handle or with the polling Wait methods.
 */
using System;
using System.Threading;

namespace Rebex.Net {

	using Rebex.Helpers;

	internal class AsyncOperation : IAsyncResult {
		private object                       owner;
		private object                       state;
		private object                       result;
		private Exception                    exception;
		private AsyncCallback                callback;
		private string                       methodName;
		private bool                         completed;
		private bool                         ended;
		private ManualResetEvent             waitHandle = new ManualResetEvent(false);

		public AsyncOperation(object owner, string methodName,
			 AsyncCallback callback, object 
			state) {
			
			this.owner	= owner;
			this.callback	= callback;
			this.state	= state;
			this.methodName	= methodName;
		}

		/// <summary>
		/// Polls IsCompleted about every millisecond; a timeout of zero or less waits without
		/// limit, and the unchecked TickCount difference stays correct when the counter wraps
		/// around.
		/// </summary>
		public static bool Wait(IAsyncResult asyncResult, int timeout) {
			int	start = Environment.TickCount;

			while (!asyncResult.IsCompleted) {
				if (timeout > 0)
					if (Environment.TickCount - start > timeout)
						return false;

				// wait some time:
				Thread.Sleep(1);
			}

			// success:
			return true;
		}

		public bool Wait(int timeout) {
			return AsyncOperation.Wait(this, timeout);
		}

		// properties

		public object AsyncState {
			get {
				return this.state;
			}
		}

		public WaitHandle AsyncWaitHandle {
			get {
				return this.waitHandle;
			}
		}

		public bool CompletedSynchronously {
			get {
				return false;
			}
		}

		public bool IsCompleted {
			get {
				return this.completed;
			}
		}

		public object Owner {
			get {
				return this.owner;
			}
		}
		
		public AsyncCallback Callback {
			get {
				return this.callback;
			}
		}

		public string MethodName {
			get {
				return this.methodName;
			}
		}

		/// <summary>
		/// Store the outcome before calling this, since the callback runs on the thread calling
		/// Complete and may call End at once.
		/// </summary>
		public void Complete() {
			this.completed = true;

			this.waitHandle.Set();
			
			if (this.callback != null)
				this.callback(this);
		}

		/// <summary>
		/// A second call throws even if the first one rethrew the stored exception.
		/// </summary>
		public object End(string name) {
			if (this.ended)
				throw new InvalidOperationException(string.Format("End{0} can only be called once for each asynchronous operation.", name));

			this.ended	= true;

			if (this.exception != null)
				throw this.exception;

			return this.result;
		}

		public void SetResult(object value) {
			this.result = value;

			this.exception = null;
		}

		public void SetException(Exception error) {
			this.result = null;

			this.exception = error;
		}
	}
}
