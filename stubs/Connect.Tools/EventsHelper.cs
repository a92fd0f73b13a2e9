// Stand-in for the maker's helper library (Connect.Tools): raising events safely.
using System;
using System.Threading;
using Connect.Tools.Logging;

namespace Connect.Tools
{
    public static class EventsHelper
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(EventsHelper));

        /// <summary>Invokes each subscriber in turn on the caller's thread; a null handler is a no-op.</summary>
        public static void SyncEvent<T>(this object sender, EventHandler<T> handler, T e)
        {
            if (handler == null)
                return;
            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                Invoke(sender, subscriber, e);
            }
        }

        /// <summary>Queues each subscriber on the thread pool; a null handler is a no-op.</summary>
        public static void AsyncEvent<T>(this object sender, EventHandler<T> handler, T e)
        {
            if (handler == null)
                return;
            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                ThreadPool.QueueUserWorkItem(_ => Invoke(sender, subscriber, e));
            }
        }

        private static void Invoke<T>(object sender, EventHandler<T> subscriber, T e)
        {
            try
            {
                subscriber(sender, e);
            }
            catch (Exception ex)
            {
                _logger.Warn("Event subscriber " + subscriber.Method.Name + " failed.", ex);
            }
        }
    }
}
