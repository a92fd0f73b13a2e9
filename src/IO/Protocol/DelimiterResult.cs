/*
 * Holds one outcome of scanning bytes, with a constructor overload per outcome: not complete, not
 * complete at an offset, complete with offset and length, error carrying replacement bytes, and
 * complete with an ignore flag. The bool argument only confirms which outcome is meant, and
 * passing the other value throws ArgumentException. Properties have private setters, so a result
 * cannot change once built.
 */
using System;

namespace Connect.Core.IO.Protocol
{
    /// <summary>
    /// This is basically a enum capsuled as a Type
    /// </summary>
    public class DelimiterResult
    {
        /// <summary>
        /// True only when built through the constructor taking a byte array, which also leaves
        /// IsComplete false.
        /// </summary>
        public bool IsError { get; private set; }
        public bool IsComplete { get; private set; }
        public int StartOffset { get; private set; }
        public int Length { get; private set; }
        /// <summary>
        /// Set only by the last constructor; every other overload leaves it at the default false.
        /// </summary>
        public bool Ignore { get; private set; }
        public byte[] NewData { get; private set; }

        public DelimiterResult(bool isComplete)
        {
            if (isComplete)
            {
                throw new ArgumentException("For this constructor only false is allowed.", "isComplete");
            }

            IsComplete = false;
            IsError = false;
            StartOffset = 0;
            Length = 0;
            NewData = null;
        }

        public DelimiterResult(bool isComplete, int start)
        {
            if (isComplete)
            {
                throw new ArgumentException("For this constructor only false is allowed.", "isComplete");
            }

            IsComplete = false;
            IsError = false;
            StartOffset = start;
            Length = 0;
            NewData = null;
        }

        public DelimiterResult(bool isComplete, int start, int len)
        {
            if (!isComplete)
            {
                throw new ArgumentException("For this constructor only true is allowed.", "isComplete");
            }

            IsComplete = true;
            IsError = false;
            StartOffset = start;
            Length = len;
            NewData = null;
        }

        public DelimiterResult(bool isComplete, int start, byte[] newData)
        {
            if (isComplete)
            {
                throw new ArgumentException("For this constructor only false is allowed.", "isComplete");
            }

            IsError = true;
            IsComplete = false;
            StartOffset = start;
            Length = 0;
            // Clone copies the array, so later changes to the caller's buffer do not reach
            // NewData; a null newData throws NullReferenceException here.
            NewData = (byte[])newData.Clone();
        }

        public DelimiterResult(bool isComplete, int start, int len, bool ignore)
        {
            if (!isComplete)
            {
                throw new ArgumentException("For this constructor only true is allowed.", "isComplete");
            }

            IsComplete = true;
            IsError = false;
            StartOffset = start;
            Length = len;
            Ignore = ignore;
            NewData = null;
        }
    }
}
