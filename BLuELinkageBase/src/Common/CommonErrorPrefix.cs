namespace BLuELinkageBase.Common
{
    /// <summary>
    /// エラーコード接頭辞
    /// </summary>
    internal enum CommonErrorPrefix
    {
        /// <summary>システムエラー</summary>
        System = 0,
        /// <summary>アプリケーションエラー</summary>
        App = 1,
    }
}
