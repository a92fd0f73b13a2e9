/*
 * Sends messages over a transport and collects what the device returns. Open replaces any earlier
 * session, opens the transport, empties both queues and starts a background receive thread. That
 * thread appends each read to a pending buffer, and Dispatch cuts complete frames off it with the
 * parser, queuing notifications (also raising NotificationReceived) apart from responses.
 * SendRequest lets one caller at a time clear old responses, write, and wait on the response queue
 * until the timeout or until the session ends. Close marks the session as closing, cancels it,
 * closes the transport and joins the thread.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using Connect.Core.IO.Protocol;
using Connect.Core.IO.Transport;
using Connect.Tools;
using Connect.Tools.Logging;

namespace Connect.Core
{
    /// <summary>
    /// Request/response engine over a transport. Open starts one receive loop, which frames the
    /// received bytes with the parser and puts notifications and responses into their own queues.
    /// </summary>
    public class CommandDispatcher : ICommandDispatcher
    {
        private ILog _logger = LogManager.GetLogger(typeof(CommandDispatcher));
        /// <summary>
        /// Held across write and wait, so two SendRequest calls never wait on the queue at once and
        /// take each other's response.
        /// </summary>
        private readonly object _requestLock = new object();
        /// <summary>
        /// Gets every parsed message that is not a notification, plus those passed to
        /// BreakRequestOperation; SendRequest takes the first one, whatever it answers.
        /// </summary>
        private BlockingCollection<ProtocolMessage> _responses = new BlockingCollection<ProtocolMessage>();
        private BlockingCollection<ProtocolMessage> _notifications = new BlockingCollection<ProtocolMessage>();
        private Session _session;

        public CommandDispatcher(TimeSpan communicationTimeout)
        {
            CommunicationTimeout = communicationTimeout;
            MaxDebugMessageSize = 200;
        }

        public event EventHandler<EventArgs> ConnectionClosed;

        public event EventHandler<CommandDispatcherErrorEventArgs> CommandDispatcherError;

        public event EventHandler<NotificationReceivedEventArgs> NotificationReceived;

        public event EventHandler<RawDataReceivedEventArgs> RawDataReceived;

        public EProtocolFormat ProtocolFormat { get; set; }

        public bool LimitDebugMessageSize { get; set; }

        public ushort MaxDebugMessageSize { get; set; }

        public EProtocolLogtype ProtocolLogtype { get; set; }

        public TimeSpan CommunicationTimeout { get; set; }

        public TimeSpan ErrorRecoveryTime { get; set; }

        public DateTime LastIncomingTimestamp { get; private set; }

        public IMessageParser Parser { get; set; }

        public ITransport Transport { get; set; }

        public string Name { get; set; }

        public void Open()
        {
            // Closing first keeps a reopened dispatcher from running two receive loops on one
            // transport.
            Close();
            Transport.Open();
            // Emptied after the transport opens, so nothing queued in the previous session is
            // taken as an answer.
            Reset();
            // Each loop gets its own Session, so a loop that ends after a reopen cancels and
            // reports only for the session it belonged to.
            var session = new Session();
            _session = session;
            session.Thread = new Thread(() => ReceiveLoop(session)) { IsBackground = true, Name = "CommandDispatcher " + Name };
            session.Thread.Start();
        }

        public void Dispose()
        {
            Close();
        }

        public void Close()
        {
            var session = _session;
            if (session == null)
                return;
            // Nulled first, so a second Close, even from a handler on the receive thread, returns
            // at once.
            _session = null;
            // Set before the transport is closed, so the read that then ends or throws in the loop
            // raises neither ConnectionClosed nor CommandDispatcherError.
            session.Closing = true;
            // Wakes a SendRequest waiting on the response queue, which then throws a
            // TransportException.
            session.Ended.Cancel();
            try
            {
                Transport.Close();
            }
            catch (TransportException ex)
            {
                _logger.Debug("Closing the transport failed.", ex);
            }
            // Close may run in a handler on the receive thread itself, where joining would wait
            // forever.
            if (Thread.CurrentThread != session.Thread)
                session.Thread.Join();
        }

        /// <summary>Empties both queues.</summary>
        public void Reset()
        {
            ClearResponseQueue();
            ClearNotificationQueue();
        }

        /// <summary>Hands a waiting request this response.</summary>
        public void BreakRequestOperation(ProtocolMessage response)
        {
            // Without a waiting request the message stays queued until the next SendRequest clears
            // it.
            _responses.Add(response);
        }

        public ProtocolMessage SendRequest(ProtocolMessage req)
        {
            return SendRequest(req, (int)CommunicationTimeout.TotalMilliseconds);
        }

        /// <summary>Writes the request and waits up to timeout ms for the next response.</summary>
        public ProtocolMessage SendRequest(ProtocolMessage req, int timeout)
        {
            lock (_requestLock)
            {
                var session = OpenSession();
                // A late answer to an earlier request must not be taken for this one's.
                ClearResponseQueue();
                Write(req);
                ProtocolMessage response;
                try
                {
                    // TryTake returns false when the time runs out and throws
                    // OperationCanceledException once Close or a lost connection cancels the
                    // session. With timeout 3000 and no answer the message ends "within 3000 ms."
                    if (_responses.TryTake(out response, timeout, session.Ended.Token))
                        return response;
                }
                catch (OperationCanceledException)
                {
                    throw new TransportException("The connection was lost while waiting for the response to " + RequestString(req) + ".");
                }
                throw new TransportException("No response to " + RequestString(req) + " within " + timeout + " ms.");
            }
        }

        /// <summary>
        /// Writes without the lock and without waiting; an answer to it stays in the response queue
        /// until the next SendRequest clears it.
        /// </summary>
        public void SendMessage(ProtocolMessage msg)
        {
            OpenSession();
            Write(msg);
        }

        /// <summary>The message as ASCII text or hex, cut to MaxDebugMessageSize when LimitDebugMessageSize is set.</summary>
        public string RequestString(ProtocolMessage msg)
        {
            var bytes = Parser.Serialize(msg);
            var text = ProtocolFormat == EProtocolFormat.ASCII
                ? Encoding.ASCII.GetString(bytes).TrimEnd('\r', '\n')
                : BinTools.GetHexString(bytes);
            // With the limit 200, a 250-character text becomes its first 200 characters plus
            // "...".
            if (LimitDebugMessageSize && text.Length > MaxDebugMessageSize)
                text = text.Substring(0, MaxDebugMessageSize) + "...";
            return text;
        }

        public ProtocolMessage ReceiveNotification()
        {
            return ReceiveNotification((int)CommunicationTimeout.TotalMilliseconds);
        }

        /// <summary>The next queued notification, or null when none comes within the time.</summary>
        public ProtocolMessage ReceiveNotification(int milliseconds)
        {
            ProtocolMessage notification;
            return _notifications.TryTake(out notification, milliseconds) ? notification : null;
        }

        public void ClearNotificationQueue()
        {
            ProtocolMessage ignored;
            // TryTake without a timeout returns false at once on an empty queue, which ends the
            // loop.
            while (_notifications.TryTake(out ignored))
            {
            }
        }

        public void ClearResponseQueue()
        {
            ProtocolMessage ignored;
            while (_responses.TryTake(out ignored))
            {
            }
        }

        private Session OpenSession()
        {
            var session = _session;
            // Ended is cancelled by Close and by the receive loop when the connection ends or
            // fails, so sending stops after either.
            if (session == null || session.Ended.IsCancellationRequested)
                throw new TransportException("The command dispatcher " + Name + " is not open.");
            return session;
        }

        private void Write(ProtocolMessage msg)
        {
            if (ProtocolLogtype == EProtocolLogtype.All)
                _logger.Debug(Name + " sends " + RequestString(msg));
            Transport.Write(Parser.Serialize(msg));
        }

        private void ReceiveLoop(Session session)
        {
            var chunk = new byte[4096];
            var pending = new byte[0];
            try
            {
                int count;
                // A read of 0 bytes ends the loop as a closed connection.
                while ((count = Transport.Read(chunk, 0, chunk.Length)) > 0)
                {
                    LastIncomingTimestamp = DateTime.Now;
                    EventsHelper.SyncEvent(this, RawDataReceived, new RawDataReceivedEventArgs(Environment.TickCount));
                    // Bytes of a frame split across reads stay in pending: a 10-byte frame read as
                    // 6 then 4 bytes is dispatched after the second read.
                    pending = pending.Concat(chunk.Take(count)).ToArray();
                    pending = Dispatch(pending);
                }
                // Only an end not started by Close cancels the session and is reported.
                if (!session.Closing)
                {
                    session.Ended.Cancel();
                    EventsHelper.SyncEvent(this, ConnectionClosed, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading, framing, parsing or queuing ends the loop; it is
                // reported only when Close did not cause it.
                if (!session.Closing)
                {
                    session.Ended.Cancel();
                    EventsHelper.SyncEvent(this, CommandDispatcherError, new CommandDispatcherErrorEventArgs(ex));
                }
            }
        }

        /// <summary>Takes every complete frame off the front of pending and returns what is left.</summary>
        private byte[] Dispatch(byte[] pending)
        {
            while (pending.Length > 0)
            {
                var result = Parser.FindMessage(pending, pending.Length);
                if (result.IsError)
                {
                    // The parser hands back the bytes to go on with.
                    var progressed = result.NewData.Length < pending.Length;
                    pending = result.NewData;
                    if (progressed)
                        continue;
                    return pending;
                }
                // Bytes before StartOffset are dropped and the partial frame kept: 8 pending with
                // StartOffset 3 leaves 5.
                if (!result.IsComplete)
                    return pending.Skip(result.StartOffset).ToArray();

                // With 30 bytes pending, StartOffset 2 and Length 10, the frame is bytes 2 to 11
                // and 18 bytes stay pending.
                var frame = pending.Skip(result.StartOffset).Take(result.Length).ToArray();
                pending = pending.Skip(result.StartOffset + result.Length).ToArray();
                // Ignored frames are consumed but never parsed or queued.
                if (result.Ignore)
                    continue;

                var message = Parser.Parse(frame);
                if (ProtocolLogtype == EProtocolLogtype.All)
                    _logger.Debug(Name + " received " + RequestString(message));
                if (Parser.IsNotification(message))
                {
                    _notifications.Add(message);
                    EventsHelper.SyncEvent(this, NotificationReceived, new NotificationReceivedEventArgs(message));
                }
                else
                {
                    _responses.Add(message);
                }
            }
            return pending;
        }

        /// <summary>
        /// Shared by Close on the caller's thread and by the receive loop; Closing is volatile so
        /// the loop sees the flag that Close sets.
        /// </summary>
        private class Session
        {
            public volatile bool Closing;
            public readonly CancellationTokenSource Ended = new CancellationTokenSource();
            public Thread Thread;
        }
    }
}
