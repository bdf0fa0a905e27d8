using System;
using System.Collections.Generic;
using System.Threading;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Sequential dispatcher making sure that all queued delegates
	/// are running on a single thread.
	/// </summary>
	internal class SequentialDispatcher
	{
		/// <summary>
		/// Doubles as the lock object returned by SyncRoot, so outside code can hold it and block
		/// both enqueueing and dequeueing.
		/// </summary>
		private Queue<SequentialDispatcher.SequentialDelegateProcessor> queue;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Rebex.TerminalEmulation.SequentialDispatcher" /> class.
		/// </summary>
		public SequentialDispatcher()
		{
			this.queue = new Queue<SequentialDispatcher.SequentialDelegateProcessor>();
		}

		/// <summary>
		/// Gets the object used for synchronization.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return this.queue;
			}
		}

		/// <summary>
		/// Processes all queued delegates on the calling thread until the queue is empty.
		/// </summary>
		public void ProcessAll()
		{
			bool flag;
			Queue<SequentialDispatcher.SequentialDelegateProcessor> obj = null;
			for (;;)
			{
				flag = false;
				SequentialDispatcher.SequentialDelegateProcessor nub;
				try
				{
					// Only the dequeue is under the lock; the delegate runs after release so
					// callers can still enqueue while it runs.
					Monitor.Enter(obj = this.queue, ref flag);
					if (this.queue.Count == 0)
					{
						// The loop ends only once the queue is seen empty under the lock; items
						// added afterwards wait for the next ProcessAll.
						break;
					}
					nub = this.queue.Dequeue();
				}
				finally
				{
					if (flag)
					{
						Monitor.Exit(obj);
					}
				}
				// Process sets its event even if the delegate throws, but the exception then
				// leaves ProcessAll and the remaining items stay queued.
				nub.Process();
			}
		}

		public void Invoke(Delegate method, object[] args)
		{
			bool flag = false;
			Queue<SequentialDispatcher.SequentialDelegateProcessor> obj = null;
			SequentialDelegateProcessor zUB;
			try
			{
				Monitor.Enter(obj = this.queue, ref flag);
				zUB = new SequentialDelegateProcessor(method, args);
				this.queue.Enqueue(zUB);
			}
			finally
			{
				if (flag)
				{
					Monitor.Exit(obj);
				}
			}
			// Blocks the caller until some thread runs ProcessAll. If that thread calls Invoke
			// itself before draining, it waits forever.
			zUB.Wait();
		}

		private class SequentialDelegateProcessor
		{
			private readonly ManualResetEvent done;

			private Delegate method;

			private object[] args;

			/// <summary>
			/// Initializes a new instance of the <see cref="T:Rebex.TerminalEmulation.SequentialDispatcher.SequentialDelegateProcessor" /> class.
			/// </summary>
			/// <param name="method">The method.</param>
			/// <param name="args">The args.</param>
			public SequentialDelegateProcessor(Delegate method, object[] args)
			{
				this.Method = method;
				this.Args = args;
				this.done = new ManualResetEvent(false);
			}

			/// <summary>
			/// Gets the method.
			/// </summary>
			/// <value>The method.</value>
			public Delegate Method
			{
				get
				{
					return this.method;
				}
				private set
				{
					this.method = value;
				}
			}

			/// <summary>
			/// Gets the args.
			/// </summary>
			/// <value>The args.</value>
			public object[] Args
			{
				get
				{
					return this.args;
				}
				private set
				{
					this.args = value;
				}
			}

			/// <summary>
			/// Processes the entire thing.
			/// </summary>
			public void Process()
			{
				try
				{
					// Any result is discarded and exceptions are not passed back to the caller
					// waiting in Wait.
					object obj = this.Method.DynamicInvoke(this.Args);
				}
				finally
				{
					// Set in finally so a waiting caller is always released, even when the
					// delegate throws.
					bool flag = this.done.Set();
				}
			}

			/// <summary>
			/// Waits until the entire thing is processed.
			/// </summary>
			public void Wait()
			{
				// No timeout; the event is never disposed here.
				bool flag = this.done.WaitOne();
			}
		}
	}
}
