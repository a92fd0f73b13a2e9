/*
 * Carries the notification that the receive loop queued to handlers of NotificationReceived.
 */
using System;

namespace Connect.Core.IO.Protocol
{
    public class NotificationReceivedEventArgs : EventArgs
    {
        public NotificationReceivedEventArgs(ProtocolMessage notification)
        {
            Notification = notification;
        }

        public ProtocolMessage Notification { get; private set; }
    }
}
