namespace BLuELinkageBase.Common
{
    /// <summary>
    /// アプリケーションエラーコード
    /// </summary>
    internal enum AppErrorCode
    {
        /// <summary>連携エラー</summary>
        LinkageError = 0x7001,
        /// <summary>応答エラー</summary>
        ResponseError = 0x7002,
        /// <summary>引数エラー</summary>
        ParameterError = 0x7003,
    }
}
