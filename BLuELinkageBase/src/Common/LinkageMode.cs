namespace BLuELinkageBase.Common
{
    /// <summary>
    /// 連携データ取得許可
    /// </summary>
    public enum LinkageMode
    {
        /// <summary>ACD→APプッシュ情報取得許可</summary>
        Push = 0,
        /// <summary>AP→ACDリクエスト情報取得許可</summary>
        Request = 1,
    }
}
