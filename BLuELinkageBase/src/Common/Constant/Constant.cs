namespace BLuELinkageBase.Common.Constant
{
    /// <summary>
    /// 共通定数クラス
    /// </summary>
    public class Constant
    {
        /// <summary>
        /// ログ設定ファイルパス格納用キー
        /// </summary>
        public const string KEY_LOG_CONFIG_PATH = "LogConfigPath";

        /// <summary>
        /// 名前付きパイプの読み込みタイムアウト
        /// </summary>
        internal const int PIPE_READ_TIMEOUT = 5000;

        /// <summary>
        /// APIでApp ID未指定時に出力するITEMタグのAPP ID情報
        /// </summary>
        internal const string APP_ID_DEFAULT = "BLuESample";

        /// <summary>
        /// AP種別
        /// </summary>
        internal const string AP_TYPE_EXL = "EXL";
        /// <summary>
        /// These strings are compared against AP type values, so changing the text breaks that
        /// matching.
        /// </summary>
        internal const string AP_TYPE_ACD = "ACD";
    }
}
