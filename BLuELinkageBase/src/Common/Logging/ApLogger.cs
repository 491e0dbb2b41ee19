/*
 * Turns a log ID and optional format arguments into a prefixed message, then hands it to a log4net
 * logger at a level chosen by the ID's first letter. GetInstance creates one shared instance on
 * first use. Initialize must run with an existing config file before anything is written;
 * otherwise _Logger stays null and every Output call does nothing. The _Messages table gives each
 * ID an AP kind code and a message template, while the level comes from the enum name. A new LogId
 * therefore needs both a table entry and a name starting with D, I, W, E or F.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using log4net;
using log4net.Config;

namespace BLuELinkageBase.Common.Logging
{
    /// <summary>
    /// ログの出力を行うクラスのファサードクラス
    /// </summary>
    internal class ApLogger
    {

        /// <summary>
        /// インスタンス取得メソッド
        /// </summary>
        /// <returns>ApLoggerのインスタンス</returns>
        public static ApLogger GetInstance()
        {
            // インスタンス未生成の場合は生成、生成済の場合は生成済インスタンスを返す
            if(_ApLogger == null)
            {
                // Created only on the first request, and later calls return this same object. One
                // Initialize call therefore configures logging for every caller.
                _ApLogger = new ApLogger();
            }

            // 初期化済のインスタンスを返す
            return _ApLogger;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private ApLogger()
        {
        }

        /// <summary>
        /// ログを出力します
        /// </summary>
        /// <remarks>ログID・引数からログの構築と出力を行う</remarks>
        /// <param name="logId">ログID</param>
        /// <param name="args">引数</param>
        public void Output(LogId logId,
            object[] args = null,
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0,
            [CallerMemberName] string member = "")
        {
            // ログメッセージ
            string buildMessage;

            // ログIDからAP種類とAPログの出力に関わる情報を取得
            string apKbnSting = string.Empty;
            // Index 0 of the table entry selects the prefix, and an ID missing from _Messages
            // throws KeyNotFoundException here. An empty code matches no case and leaves the
            // prefix empty.
            switch(_Messages[logId][0])
            {
                // For example, I3001 has "C", so its text starts "LinkBase APCtrl 名前付きパイプ送信",
                // while D3002 has "" and starts "LinkBase コマンド開始".
                case "A":
                    apKbnSting = " AP";
                    break;
                case "C":
                    apKbnSting = " APCtrl";
                    break;
            }

            // ログIDから取得した情報を基にログを構築
            buildMessage = string.Format("{0}{1} {2}",
                "LinkBase",
                apKbnSting,
                _Messages[logId][1]);

            // 引数の指定がある場合整形する
            if(args != null)
            {
                // This is the second formatting pass. The template went in as an argument above,
                // so its placeholders survive until here. With args {"Start"}, D3002 becomes
                // "LinkBase コマンド開始 コマンド名[Start]". With null args the braces stay literal, and
                // fewer args than placeholders throw FormatException.
                buildMessage = string.Format(buildMessage, args);
            }


            // ログ出力
            switch(logId.ToString().Substring(0,1))
            {
                // The level is read from the enum name's first letter, not from the table, and a
                // letter with no case writes nothing. The null-conditional skips output when
                // Initialize found no config file.
                case "D":
                    _Logger?.Debug(buildMessage);
                    break;
                case "I":
                    _Logger?.Info(buildMessage);
                    break;
                case "W":
                    _Logger?.Warn(buildMessage);
                    break;
                case "E":
                    // Errors and fatals also get the caller location from the caller-info
                    // attributes, for example "File[PipeReader.cs] Member[Read] Line[50]".
                    // Path.GetFileName drops the directory from the full caller path.
                    _Logger?.Error(string.Format("{0} File[{1}] Member[{2}] Line[{3}]", buildMessage, Path.GetFileName(file), member, line));
                    break;
                case "F":
                    _Logger?.Fatal(string.Format("{0} File[{1}] Member[{2}] Line[{3}]", buildMessage, Path.GetFileName(file), member, line));
                    break;
            }
        }

        /// <summary>
        /// VSコンソール出力用のログを構築します
        /// </summary>
        /// <remarks>ログID・引数からログの構築を行う</remarks>
        /// <param name="logId">ログID</param>
        /// <param name="args">引数</param>
        public void OutputVSConsole(LogId logId,
            object[] args = null,
            [CallerFilePath] string file = "",
            [CallerLineNumber] int line = 0,
            [CallerMemberName] string member = "")
        {
            // ログメッセージ
            string buildMessage;

            // ログIDからAP種類とAPログの出力に関わる情報を取得
            string apKbnSting = string.Empty;
            // Uses the same prefix and template lookup as Output, so the same IDs and argument
            // rules apply.
            switch (_Messages[logId][0])
            {
                case "A":
                    apKbnSting = " AP";
                    break;
                case "C":
                    apKbnSting = " APCtrl";
                    break;
            }

            // ログIDから取得した情報を基にログを構築
            buildMessage = string.Format("{0}{1} {2}",
                "LinkBase",
                apKbnSting,
                _Messages[logId][1]);

            // 引数の指定がある場合整形する
            if (args != null)
            {
                buildMessage = string.Format(buildMessage, args);
            }
        }

        /// <summary>
        /// ロガーを初期化します
        /// </summary>
        /// <remarks>指定したロガー設定ファイルを読み込む</remarks>
        /// <param name="configPath">ロガー設定ファイルパス</param>
        public void Initialize(string configPath)
        {
            // ロガー構成用ディレクトリ名出力用に取得
            var dirInfo = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            // The variable holds the name of the folder holding this assembly (for C:\App\bin it
            // is "bin") and is set only while the config is read. There is no catch, so a failing
            // read propagates to the caller, but the finally always clears the variable.
            try
            {
                // ロガー設定ファイルが存在する場合
                if (File.Exists(configPath))
                {
                    // 環境変数設定
                    Environment.SetEnvironmentVariable(ENV_KEY, dirInfo.Name, EnvironmentVariableTarget.Process);

                    // Log4Netのロガーを取得
                    _Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

                    // ロガー設定ファイルを読込み
                    using (var sr = new StreamReader(configPath))
                    {
                        // 設定読込
                        XmlConfigurator.Configure(sr.BaseStream);
                    }
                }
            }
            finally
            {
                // 環境変数設定
                Environment.SetEnvironmentVariable(ENV_KEY, null);
            }
        }

        /// <summary>
        /// ログ環境変数名
        /// </summary>
        /// <remarks>ロガー設定ファイルの保存先ディレクトリ変更に使用する。</remarks>
        private const string ENV_KEY = "BLUE_LOG_DIR";

        /// <summary>
        /// ログ設定
        /// </summary>
        /// <remarks>ログIDとログの出力メッセージに記載する情報を対応付で保持している。</remarks>
        static readonly Dictionary<LogId, string[]> _Messages = new Dictionary<LogId, string[]>() {
            { LogId.D3001, new string[]{"", "{0}"} },

            // デバッグ
            { LogId.D3002, new string[]{"", "コマンド開始 コマンド名[{0}]"} },
            { LogId.D3003, new string[]{"", "コマンド終了 コマンド名[{0}]"} },
            { LogId.D3004, new string[]{"", "名前付きパイプ受信 Name[{0}]"} },
            { LogId.D3005, new string[]{"", "連携成功"} },
            { LogId.D3006, new string[]{"", "連携中止成功"} },
            { LogId.D3007, new string[]{"", "測定値取得#{0} Model[{1}] SerialNo[{2}] UniqueNo[{3}] Label[{4}] Value[{5}] AuxUnit[{6}] Unit[{7}] Function[{8}] Timestamp[{9}] {10}"} },

            // エラー
            { LogId.E3001, new string[]{"", "システムエラー {0} Message[{1}]"} },
            { LogId.E3002, new string[]{"", "名前付きパイプ受信タイムアウト Name[{0}] Timeout[{1}]"} },
            { LogId.E3003, new string[]{"", "連携失敗 {0}"} },
            { LogId.E3004, new string[]{"", "連携中止失敗 {0}"} },
            { LogId.E3005, new string[]{"", "測定値取得失敗 {0}"} },
            { LogId.E3008, new string[]{"", "APコントローラ未起動 {0}"} },
            { LogId.E3009, new string[]{"", "引数不正 {0} Parameter[{1}] Value[{2}]"} },

            // インフォメーション
            { LogId.I3001, new string[]{"C", "名前付きパイプ送信 Name[{0}]"} },
        };

        /// <summary>
        /// Stays null until the first GetInstance call, then holds the shared instance.
        /// </summary>
        static ApLogger _ApLogger = null;                   // Aplogger
        /// <summary>
        /// Set only when Initialize finds the config file, and null before that.
        /// </summary>
        private ILog _Logger;                               // Logger instance
    }
}
