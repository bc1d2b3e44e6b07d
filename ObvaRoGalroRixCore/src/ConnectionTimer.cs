using NLog;

namespace ObvaRo.GalroRix.Core
{
	/// <summary>
	/// Counts down the time a device connection may stay unused. A timeout of 0 never runs out.
	/// </summary>
	public class ConnectionTimer
	{
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		private readonly string name;
		private readonly int timeoutSeconds;
		private readonly Timer timer;
		private DateTime? deadline;

		/// <summary>
		/// Raised when the countdown runs out.
		/// </summary>
		public event TimerCallback OnConnectionTimeout;

		public ConnectionTimer(string name, int timeoutSeconds)
		{
			this.name = name;
			this.timeoutSeconds = timeoutSeconds;
			timer = new Timer(TimedOut);
		}

		/// <summary>
		/// Whole seconds left, 0 when the timer is not running.
		/// </summary>
		public int RemainingTime
		{
			get
			{
				lock (timer)
				{
					return deadline == null ? 0 : Math.Max(0, (int)Math.Ceiling((deadline.Value - DateTime.UtcNow).TotalSeconds));
				}
			}
		}

		/// <summary>
		/// Restarts the countdown from the full timeout.
		/// </summary>
		public void Reset()
		{
			if (timeoutSeconds <= 0)
			{
				return;
			}
			lock (timer)
			{
				deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
				timer.Change(timeoutSeconds * 1000, Timeout.Infinite);
			}
		}

		public void Stop()
		{
			lock (timer)
			{
				deadline = null;
				timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		private void TimedOut(object state)
		{
			lock (timer)
			{
				deadline = null;
			}
			logger.Debug("Connection to {0} unused for {1}s.", name, timeoutSeconds);
			OnConnectionTimeout?.Invoke(state);
		}
	}
}
