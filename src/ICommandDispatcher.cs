/*
 * Declares the channel between host and device for requests, responses and notifications. A
 * transport and a message parser are plugged in through properties, and the channel is opened,
 * used and closed. Requests are sent and answered, and notifications are read from a queue that
 * can be cleared, as can the response queue. Timeouts, recovery time and debug logging are set as
 * properties.
 */
namespace Connect.Core
{
    using System;
    using Connect.Core.IO.Protocol;
    using Connect.Core.IO.Transport;

    public interface ICommandDispatcher
    {
        event EventHandler<EventArgs> ConnectionClosed;

        event EventHandler<CommandDispatcherErrorEventArgs> CommandDispatcherError;

        event EventHandler<NotificationReceivedEventArgs> NotificationReceived;

        event EventHandler<RawDataReceivedEventArgs> RawDataReceived;
        
        EProtocolFormat ProtocolFormat { get; set; }

        bool LimitDebugMessageSize { get; set; }

        ushort MaxDebugMessageSize { get; set; }

        EProtocolLogtype ProtocolLogtype { get; set; }

        TimeSpan CommunicationTimeout { get; set; }

        TimeSpan ErrorRecoveryTime { get; set; }

        DateTime LastIncomingTimestamp { get; }

        IMessageParser Parser { get; set; }

        ITransport Transport { get; set; }

        string Name { get; set; }

        void Open();

        /// <summary>
        /// Declared on the interface itself rather than through IDisposable, so a using statement
        /// works only if the implementer also implements IDisposable.
        /// </summary>
        void Dispose();

        void Close();

        void Reset();

        void BreakRequestOperation(ProtocolMessage response);

        /// <summary>
        /// Blocks until a response arrives; the overload without a timeout falls back to
        /// CommunicationTimeout.
        /// </summary>
        ProtocolMessage SendRequest(ProtocolMessage req);

        ProtocolMessage SendRequest(ProtocolMessage req, int timeout);

        void SendMessage(ProtocolMessage msg);

        string RequestString(ProtocolMessage msg);

        ProtocolMessage ReceiveNotification();

        ProtocolMessage ReceiveNotification(int milliseconds);

        void ClearNotificationQueue();

        void ClearResponseQueue();
    }
}
