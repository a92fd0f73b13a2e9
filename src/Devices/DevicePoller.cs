using System;
using System.Threading;
using System.Threading.Tasks;
using Connect.Tools;
using Connect.Tools.Logging;

namespace Connect.Core.Devices
{
	/// <summary>
	/// Device poller performing a poll worker repeatedly in the background while started.
	/// </summary>
	public class DevicePoller
	{
		/// <summary>
		/// Stop waits at most 200 ms for a running worker call to finish before giving up.
		/// </summary>
		private const int _waitWorkerFinishedTimeout = 200;

		/// <summary>
		/// Initializes a new instance of the <see cref="DevicePoller"/> class.
		/// </summary>
		/// <param name="pollWorker">The poll worker to be performed; Events.Action.</param>
		/// <param name="pollInterval">The interval of a poll.</param>
		public DevicePoller(Action pollWorker, TimeSpan pollInterval)
		{
			// Read before each wait, so a change applies after the next worker call. It is cast to
			// int milliseconds, so a negative value makes Task.Delay throw.
			PollInterval = pollInterval;
			_pollWorker = pollWorker;
			// The loop starts here but blocks on _workEvent, so the worker first runs after Start.
			Task.Factory.StartNew(Poller, TaskCreationOptions.LongRunning);
		}

		/// <summary>
		/// Gets or sets the poll interval.
		/// </summary>
		/// <value>The poll interval.</value>
		public TimeSpan PollInterval { get; set; }

		/// <summary>
		/// Gets or sets the poll name which is used for concrete device poller logging purposes.
		/// </summary>
		/// <value>The name.</value>
		public string Name { get; set; }

		/// <summary>
		/// Starts this poll.
		/// </summary>
		public void Start()
		{
			_workEvent.Set();
		}

		/// <summary>
		/// Stops this poll.
		/// </summary>
		public void Stop()
		{
			// Resetting only blocks the next round. A worker call that has already started runs to
			// its end.
			_workEvent.Reset();
			if (!_workDoneEvent.WaitOne(_waitWorkerFinishedTimeout))
			{
				_logger.Debug("Stopping failed for poller " + Name);
				return;
			}
			_logger.Debug("Poller "+Name+" stopped.");
		}

		/// <summary>
		/// Ends the background polling loop.
		/// </summary>
		public void Dispose()
		{
			// Wakes a stopped loop, which then ends without calling the worker again.
			_exitPoller = true;
			_workEvent.Set();
		}

		private ILog _logger = LogManager.GetLogger(typeof(DevicePoller));

		private Action _pollWorker;
		private volatile bool _exitPoller = false;
		private ManualResetEvent _workEvent = new ManualResetEvent(false);
		/// <summary>
		/// Starts signalled so that a Stop before any run returns at once.
		/// </summary>
		private ManualResetEvent _workDoneEvent = new ManualResetEvent(true);

		private void Poller()
		{
			while (!_exitPoller)
			{
				try
				{
					_workEvent.WaitOne();
					if (_exitPoller)
					{
						break;
					}
					_workDoneEvent.Reset();
					// A Stop that came after the wait above has already seen the done signal, so
					// this round is skipped.
					if (!_workEvent.WaitOne(0))
					{
						_workDoneEvent.Set();
						continue;
					}
					if (_pollWorker != null)
					{
						_pollWorker();
					}
					_workDoneEvent.Set();
					// The delay follows the worker, so the time from one start to the next is the
					// worker's run time plus PollInterval.
					Task.Delay((int) PollInterval.TotalMilliseconds).Wait();
				}
				catch (Exception ex)
				{
					// Set again on failure so that Stop is not left waiting for a worker that has
					// already thrown.
					_workDoneEvent.Set();
					_logger.Debug("Exception during poll worker:", ex);
					Task.Delay((int) PollInterval.TotalMilliseconds).Wait();
				}
			}
		}
	}
}
