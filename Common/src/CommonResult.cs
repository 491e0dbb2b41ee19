/*
 * Pairs a returned value with an optional error code, built through the non-generic Create helper.
 */
namespace Common
{
    public class CommonResult<T>
    {
        public T Result { get; }

        public string ErrorCode { get; }

        internal CommonResult(T result, string errorCode)
        {
            Result = result;
            ErrorCode = errorCode;
        }
    }

    public static class CommonResult
    {
        /// <summary>
        /// The error code stays null when omitted.
        /// </summary>
        public static CommonResult<T> Create<T>(T result, string errorCode = null)
        {
            return new CommonResult<T>(result, errorCode);
        }
    }
}
