using System;

namespace Connect.Core.Tag
{
    /// <summary>
    ///     This exception will be raised when the data that is used to create an Epc
    ///     instance has an invalid Epc type header or has an invalid length.
    /// </summary>
    public class EpcException : Exception
    {
        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        public EpcException()
        {
        }

        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        public EpcException(string message)
            : base(message)
        {
        }

        /// <summary>
        ///     Creates a new instance.
        /// </summary>
        public EpcException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
