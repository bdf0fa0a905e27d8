namespace Rebex.Threading
{
	/// <summary>
	/// Travels with an asynchronous call. It holds the caller's state and, while the call runs,
	/// the dispatcher that raises the call's events on the caller's synchronization context.
	/// </summary>
	internal class TaskEx
	{
		private readonly object _state;
		private AsyncDispatcher _scheduler;

		public TaskEx(object state)
		{
			_state = state;
		}

		public object State
		{
			get { return _state; }
		}

		public AsyncDispatcher Scheduler
		{
			get { return _scheduler; }
			set { _scheduler = value; }
		}
	}
}
