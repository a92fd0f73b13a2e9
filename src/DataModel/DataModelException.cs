/*
 * Exception for data model errors, carrying a message and optionally the exception that caused it.
 */
using System;

namespace Connect.Core.DataModel
{
    public class DataModelException : Exception
    {
        public DataModelException(string message)
            : base(message)
        {
        }

        public DataModelException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
