// Stand-in for the maker's helper library (Connect.Tools): a timer whose callbacks never overlap.
using System;
using System.Threading;

namespace Connect.Tools
{
    public class SequentialTask : IDisposable
    {
        private readonly Action _callback;
        private readonly object _runLock = new object();
        private readonly Timer _timer;
        private volatile bool _disposed;

        /// <summary>dueTime and period in ms; -1 (Timeout.Infinite) for dueTime keeps the task stopped.</summary>
        public SequentialTask(Action callback, int dueTime, int period)
        {
            _callback = callback;
            _timer = new Timer(Run, null, dueTime, period);
        }

        public string Name { get; set; }

        public void Change(int dueTime, int period)
        {
            if (_disposed)
                return;
            try
            {
                _timer.Change(dueTime, period);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _timer.Dispose();
        }

        private void Run(object state)
        {
            // A tick that comes while the previous callback still runs is skipped.
            if (!Monitor.TryEnter(_runLock))
                return;
            try
            {
                if (!_disposed)
                    _callback();
            }
            finally
            {
                Monitor.Exit(_runLock);
            }
        }
    }
}
