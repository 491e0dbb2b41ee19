namespace BLuELinkageBase.Common
{
    /// <summary>
    /// API戻り値ステータス
    /// </summary>
    public enum ResultStatus
    {
        /// <summary>正常</summary>
        Success = 0,
        /// <summary>警告</summary>
        Failure = 1,
        /// <summary>異常</summary>
        Fatal = 2,
    }
}
