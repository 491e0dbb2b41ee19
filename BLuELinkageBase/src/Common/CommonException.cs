using BLuELinkageBase.Common.Logging;
using System;

namespace BLuELinkageBase.Common
{
    /// <summary>
    /// 共通例外クラス
    /// </summary>
    class CommonException : Exception
    {
        /// <summary>
        /// エラーコード
        /// </summary>
        internal string ErrorCode { get; private set; } = string.Empty;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        internal CommonException() : base()
        {
        }
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="message">メッセージ</param>
        /// <param name="errorCode">エラーコード</param>
        internal CommonException(string message, string errorCode = "") : base(message)
        {
            // An omitted code stays an empty string rather than null, so readers of ErrorCode can
            // compare it without a null check.
            ErrorCode = errorCode;
        }
    }
}
