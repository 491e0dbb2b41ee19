/*
 * Carries event data made of a result, an optional error code and a suspension flag, built through
 * the non-generic Create factory because the constructor is internal.
 */
using System;

namespace Common
{
    public class CommonResultEventArgs<T> : EventArgs
    {
        public T Result { get; }

        public string ErrorCode { get; }

        public bool IsSuspended { get; }

        internal CommonResultEventArgs(T result, string errorCode, bool isSuspended)
        {
            Result = result;
            ErrorCode = errorCode;
            IsSuspended = isSuspended;
        }
    }

    public static class CommonResultEventArgs
    {
        /// <summary>
        /// Omitted arguments give a null error code and IsSuspended false.
        /// </summary>
        public static CommonResultEventArgs<T> Create<T>(T result, string errorCode = null, bool isSuspended = false)
        {
            return new CommonResultEventArgs<T>(result, errorCode, isSuspended);
        }
    }
}
