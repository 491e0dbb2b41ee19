namespace BLuELinkageBase.Common.Logging
{
    /// <summary>
    /// ログID
    /// </summary>
    /// <remarks>ログIDの先頭文字で出力レベルを判定する。</remarks>
    internal enum LogId
    {
        /// <summary>汎用メッセージ</summary>
        D3001,              // デバッグ
        D3002,              // コマンド開始
        D3003,              // コマンド終了
        D3004,              // 名前付きパイプ受信
        D3005,              // 連携成功
        D3006,              // 連携中止成功
        D3007,              // 測定値取得
        E3001,              // システムエラー
        E3002,              // 名前付きパイプ受信タイムアウトエラー
        E3003,              // 連携失敗
        E3004,              // 連携中止失敗
        E3005,              // 測定値取得失敗
        /// <summary>
        /// E3006 and E3007 are not defined; adding a new id requires a matching message entry.
        /// </summary>
        E3008,              // APコントローラ未起動
        E3009,              // 引数不正
        I3001,              // インフォメーション
    }
}
