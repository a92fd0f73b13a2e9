using System;

namespace Connect.Core.Devices
{
    /// <summary>
    /// Represents errors that are resulting from Activatable classes.
    /// </summary>
    public class ActivatableException : Exception
    {
        /// <summary>
        /// Initializes a new instance of ActivatableException class.
        /// </summary>
        public ActivatableException()
        {
        }

        /// <summary>
        /// Initializes a new instance of ActivatableException class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public ActivatableException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of ActivatableException class.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ActivatableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
