/*
 * Exception for failed transport operations; the two-argument constructor keeps the underlying
 * error as InnerException.
 */
using System;

namespace Connect.Core.IO.Transport
{
    public class TransportException : Exception
    {
        public TransportException(string message)
            : base(message)
        {
        }

        public TransportException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
