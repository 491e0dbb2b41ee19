/*
 * Runs one linkage session with a running BLuEforWindows.exe process owned by the current user,
 * exchanging XML messages over named pipes through ApNamedPipeManager. StartLinkage finds that
 * process through WMI, builds pipe names from both process IDs, registers three handlers on the
 * pipe manager, starts its read task, sends a start_linkage request straight to the pipe and
 * blocks for the reply. On success it switches to a per-process write pipe, starts the write task,
 * stores the ap_no value and raises ChangeLinkage(true). Incoming status and value events are
 * parsed by OnChangeStatus and OnPushValue and raised again as dictionaries or ValueObjectEx
 * lists. In Request mode a data_set_ready event is sent after the start reply and after each
 * handled value event. StopLinkage, Terminate and OnPostProcess end the session by unsubscribing
 * the handlers and stopping the pipe tasks.
 */
using Common;
using BLuELinkageBase.Common;
using BLuELinkageBase.Common.Constant;
using BLuELinkageBase.Common.Logging;
using BLuELinkageBase.Logic;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;
using System.Xml;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BLuELinkageBase.Main
{
    /// <summary>
    /// BLuEの連携を制御するクラス
    /// </summary>
    [Guid("92A48E08-DD51-445E-9DCC-54C93D9394C9"), ComVisible(true)]
    public class ApLinkageManager
    {
        #region 変数

        /// <summary>
        /// 名前付きパイプ管理クラス
        /// </summary>
        private ApNamedPipeManager _NamedPipeManager;

        /// <summary>
        /// パイプ読み取りタイムアウト
        /// </summary>
        private int _PipeReadTimeout = Constant.PIPE_READ_TIMEOUT;

        /// <summary>
        /// BLuEが払いした起動ID
        /// </summary>
        private string _ApId = string.Empty;

        #endregion

        #region プロパティ

        /// <summary>
        /// 上位アプリ名
        /// </summary>
        public string ApName { get; private set; } = string.Empty;

        /// <summary>
        /// 連携モード
        /// </summary>
        public LinkageMode LinkageMode { get; private set; }

        /// <summary>
        /// 連携時のアプリ管理番号
        /// </summary>
        public string LinkageNo { get; private set; } = string.Empty;

        #endregion

        #region イベント

        /// <summary>
        /// BLuEの連携状態が変更されたことを通知する
        /// <para>true: 連携状態 false: 通信規制状態</para>
        /// </summary>
        public event CommonResultEventHandler<bool> ChangeLinkage;

        /// <summary>
        /// BLuEに繋がれている測定器のステータス変更が通知された時に発生する
        /// </summary>
        public event CommonResultEventHandler<List<Dictionary<string, string>>> ChangeStatus;

        /// <summary>
        /// 測定器より測定値が通知されると発生する
        /// </summary>
        public event CommonResultEventHandler<List<ValueObjectEx>> PushValue;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ（コンストラクタを外部に公開させないよう短絡的に実装）
        /// </summary>
        /// <param name="paramDic">初期化ハッシュ</param>
        private ApLinkageManager(Dictionary<string, object> paramDic)
        {
            // The pipe manager exists before Initialize runs, and Initialize's result is thrown
            // away. A bad parameter is therefore only logged, and the instance is still returned
            // with whatever settings were applied before the failure.
            _NamedPipeManager = new ApNamedPipeManager();
            //初期化処理
            Initialize(paramDic);
        }

        /// <summary>
        /// インスタンス生成メソッド
        /// </summary>
        /// <param name="paramDic">初期化ハッシュ</param>
        /// <returns>クラスのインスタンス</returns>
        public static ApLinkageManager Create(Dictionary<string, object> paramDic = null)
        {
            // Passing null (the default) makes Initialize skip every key, so the default read
            // timeout and the logger's current configuration stay in effect.
            return new ApLinkageManager(paramDic);
        }

        /// <summary>
        /// デストラクタ インスタンス破棄時に処理される
        /// </summary>
        ~ApLinkageManager()
        {
        }

        #endregion

        #region パブリックメソッド
        /// <summary>
        /// 連携開始
        /// </summary>
        /// <param name="mode">連携モード</param>
        /// <param name="apName">上位アプリ名</param>
        /// <param name="arg">BLuEが認証するために必要なID[0000_0000形式]</param>
        /// <returns>処理結果[0:成功 0以外:失敗]</returns>
        public CommonResult<ResultStatus> StartLinkage(LinkageMode mode, string apName, string arg = null)
        {
            // ret stays Success unless a failure branch overwrites it. The two parameter checks
            // return early instead, so their failures never reach the closing D3003 debug log.
            CommonResult<ResultStatus> ret = CommonResult.Create(ResultStatus.Success);
            try
            {
                ApLogger.GetInstance().Output(LogId.D3002, new object[] { "StartLinkage" });

                //必須パラメータがNullチェック
                if (string.IsNullOrEmpty(apName))
                {
                    // {1:X} writes the enum's integer value as uppercase hex. For example, a value
                    // of 255 gives "App:0xFF" after the "App" prefix.
                    string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.App.ToString(), (int)AppErrorCode.ParameterError);
                    ApLogger.GetInstance().Output(LogId.E3009, new object[] { errorCode, "アプリ名称", apName });
                    return CommonResult.Create(ResultStatus.Failure, errorCode);
                }

                //オプション引数が未入力だった場合
                if (string.IsNullOrEmpty(arg))
                {
                    // The default ID replaces a null or empty argument and is not passed through
                    // the format check below.
                    arg = Constant.APP_ID_DEFAULT;
                }
                else
                {
                    //オプション引数の形式チェック
                    if (!Regex.IsMatch(arg, "^\\d{4}_\\d{4}$"))
                    {
                        // The pattern accepts exactly four digits, an underscore and four digits.
                        // "1234_5678" passes, while "123_5678" and "1234-5678" fail. In .NET, \d
                        // also matches non-ASCII Unicode decimal digits.
                        string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.App.ToString(), (int)AppErrorCode.ParameterError);
                        ApLogger.GetInstance().Output(LogId.E3009, new object[] { errorCode, "オプション引数", arg });
                        return CommonResult.Create(ResultStatus.Failure, errorCode);
                    }
                }

                //連携モードを保持
                LinkageMode = mode;
                //上位アプリ名を保持
                ApName = apName;
                //BLuEが払いだした起動IDを保持
                this._ApId = arg;

                //要求パケットのキューをクリア
                _NamedPipeManager.ClearQueue();

                //プロセスIDを取得
                int apPid = Process.GetCurrentProcess().Id;
                //BLuEのプロセスIDを取得
                string ctrlPid = this.GetProcessId("BLuEforWindows.exe");
                // Mode, name and ID were already stored above, so they keep the new values even
                // when this lookup fails. An empty PID means no BLuEforWindows.exe owned by the
                // current user was found. Example: controller PID "4120" and own PID 5300 give the
                // read pipe "BLuE_ApCtrl4120_Ap5300" and, until the start reply arrives, the write
                // pipe "BLuE_Ap_ApCtrl4120".
                if (!string.IsNullOrEmpty(ctrlPid))
                {
                    //上位アプリからの要求を受信する名前付きパイプ名を設定
                    _NamedPipeManager.PipeNameForRead = string.Format("BLuE_ApCtrl{0}_Ap{1}", ctrlPid, apPid);
                    //BLuEに要求を送信する名前付きパイプ名を設定
                    _NamedPipeManager.PipeNameForWrite = string.Format("BLuE_Ap_ApCtrl{0}", ctrlPid);

                    //名前付きパイプ管理用ハンドラを登録
                    _NamedPipeManager.PostProcess -= OnPostProcess;
                    // Each handler is removed before it is added. Removing a delegate that is not
                    // subscribed does nothing, so repeated StartLinkage calls leave exactly one
                    // subscription per handler instead of stacking duplicates.
                    _NamedPipeManager.PostProcess += OnPostProcess;
                    _NamedPipeManager.ChangeStatus -= OnChangeStatus;
                    _NamedPipeManager.ChangeStatus += OnChangeStatus;
                    _NamedPipeManager.PushValue -= OnPushValue;
                    _NamedPipeManager.PushValue += OnPushValue;
                    //パイプの読み取りタスクを起動
                    _NamedPipeManager.StartReadTask();

                    //連携開始の要求
                    string ap_type = LinkageMode == LinkageMode.Request ? Constant.AP_TYPE_ACD : Constant.AP_TYPE_EXL;
                    string message = string.Concat(@"<?xml version=""1.0"" encoding=""UTF-8"" ?>",
                                       @"<blue>",
                                       string.Format(@"<request type=""{0}"">", "start_linkage"),
                                       string.Format(@"<pid>{0}</pid>", apPid),
                                       string.Format(@"<ap_type>{0}</ap_type>", ap_type),
                                       string.Format(@"<ap_name>{0}</ap_name>", System.Security.SecurityElement.Escape(apName)),
                                       string.Format(@"<ap_id>{0}</ap_id>", arg),
                                       string.Format(@"<ap_ver>{0}</ap_ver>", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()),
                                       @"</request>",
                                       @"</blue>");
                    // The write task is only started after a successful reply, so the start
                    // request is written directly instead of going through the write queue.
                    this.WritePipeValueDirect(message);
                    //返却を待つ
                    string responseMessage = this.ReadPipeResponseValueWait(this._PipeReadTimeout);
                    // A null or empty reply is treated as no connection within the timeout. The
                    // read task is stopped, all three handlers are detached, and the pipe name and
                    // timeout are logged before returning ResponseError.
                    if (string.IsNullOrEmpty(responseMessage))
                    {
                        //接続できない
                        _NamedPipeManager.StopTask();
                        _NamedPipeManager.PostProcess -= OnPostProcess;
                        _NamedPipeManager.ChangeStatus -= OnChangeStatus;
                        _NamedPipeManager.PushValue -= OnPushValue;

                        ApLogger.GetInstance().Output(LogId.E3002, new object[] { _NamedPipeManager.PipeNameForRead, this._PipeReadTimeout });
                        string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.App.ToString(), (int)AppErrorCode.ResponseError);
                        ApLogger.GetInstance().Output(LogId.E3003, new object[] { errorCode });
                        ret = CommonResult.Create(ResultStatus.Failure, errorCode);
                    }
                    else if ("canceled".Equals(responseMessage))
                    {
                        // A "canceled" reply becomes a plain Failure with no error code, and no
                        // error log is written on this branch.
                        ret = CommonResult.Create(ResultStatus.Failure);
                    }
                    else
                    {
                        //メッセージをXMLに変換
                        XmlDocument res_msg = new XmlDocument();
                        // Malformed reply text makes LoadXml throw. A missing blue/response node
                        // or type attribute throws a NullReferenceException. Both are caught by
                        // the general handler below and returned as Fatal.
                        res_msg.LoadXml(responseMessage);
                        //XMLからresponseノードを取得
                        XmlNode res_node = res_msg.SelectSingleNode(@"blue/response");
                        //結果処理用の変数
                        bool result = false;

                        //タイプがstart_linkageのとき
                        if (res_node.Attributes["type"].Value.Equals("start_linkage"))
                        {
                            //結果を判定
                            result = Convert.ToBoolean(res_node.SelectSingleNode(@"result").InnerText);
                        }
                        // result stays false unless the response type is start_linkage and its
                        // result text converts. Convert.ToBoolean accepts "true" or "True", for
                        // example. Text that is not a boolean throws a FormatException and ends as
                        // Fatal.
                        if (result)
                        {
                            //OK

                            ApLogger.GetInstance().Output(LogId.D3005);

                            //送信専用パイプ名を更新
                            _NamedPipeManager.PipeNameForWrite = string.Format("BLuE_Ap{0}_ApCtrl{1}", apPid, ctrlPid);
                            //パイプの書き込みタスクを起動
                            _NamedPipeManager.StartWriteTask();

                            // If ap_no is missing, the exception is thrown after the write task
                            // has started, so the catch block below stops the tasks and detaches
                            // the handlers.
                            this.LinkageNo = res_node.SelectSingleNode(@"ap_no").InnerText;
                            if (LinkageMode == LinkageMode.Request)
                            {
                                // In Request mode the first data_set_ready is sent right away so
                                // the controller can start delivering values. Its returned status
                                // is ignored here.
                                this.DataSetReady();
                            }
              
                            // ChangeLinkage(true) is raised only after LinkageNo is set, so
                            // handlers can already call RequestValue.
                            ChangeLinkage?.Invoke(this, CommonResultEventArgs.Create<bool>(true));
                        }
                        else
                        {
                            //NG
                            _NamedPipeManager.StopTask();
                            _NamedPipeManager.PostProcess -= OnPostProcess;
                            _NamedPipeManager.ChangeStatus -= OnChangeStatus;
                            _NamedPipeManager.PushValue -= OnPushValue;
                            // The reply's error text is passed through unchanged as the returned
                            // error code.
                            string errorCode = res_node.SelectSingleNode(@"error").InnerText;
                            ApLogger.GetInstance().Output(LogId.E3003, new object[] { errorCode });
                            ret = CommonResult.Create(ResultStatus.Failure, errorCode);
                        }
                    }
                }
                else
                {
                    // With no controller process found, no pipe names are set and no task is
                    // started. Only the LinkageError result is returned.
                    string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.App.ToString(), (int)AppErrorCode.LinkageError);
                    ApLogger.GetInstance().Output(LogId.E3003, new object[] { errorCode });
                    ret = CommonResult.Create(ResultStatus.Failure, errorCode);
                }
                ApLogger.GetInstance().Output(LogId.D3003, new object[] { "StartLinkage" });
            }
            catch (CommonException comEx)
            {
                // A CommonException keeps its own error code but is reported as Fatal. Cleanup
                // matches the failure branches: stop the tasks and detach all three handlers.
                _NamedPipeManager?.StopTask();
                if (_NamedPipeManager != null)
                {
                    _NamedPipeManager.PostProcess -= OnPostProcess;
                    _NamedPipeManager.ChangeStatus -= OnChangeStatus;
                    _NamedPipeManager.PushValue -= OnPushValue;
                }
                string errorCode = comEx.ErrorCode;
                ApLogger.GetInstance().Output(LogId.E3001, new object[] { errorCode, comEx.Message });
                ApLogger.GetInstance().Output(LogId.D3001, new object[] { comEx.ToString() });
                ret = CommonResult.Create(ResultStatus.Fatal, errorCode);
            }
            catch (Exception ex)
            {
                //この例外処理は,interfaceから引き継がれる想定のエラーと当クラス他に引継ぎなしのもの網羅をねらったもの．
                _NamedPipeManager?.StopTask();
                if (_NamedPipeManager != null)
                {
                    _NamedPipeManager.PostProcess -= OnPostProcess;
                    _NamedPipeManager.ChangeStatus -= OnChangeStatus;
                    _NamedPipeManager.PushValue -= OnPushValue;
                }
                // A negative HResult prints as its 32-bit two's-complement hex. For example, a
                // NullReferenceException (HResult -2147467261) gives "System:0x80004003".
                string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.System.ToString(), ex.HResult);
                ApLogger.GetInstance().Output(LogId.E3001, new object[] { errorCode, ex.Message });
                ApLogger.GetInstance().Output(LogId.D3001, new object[] { ex.ToString() });
                ret = CommonResult.Create(ResultStatus.Fatal, errorCode);
            }
            return ret;
        }

        /// <summary>
        /// 連携終了
        /// </summary>
        /// <returns>処理結果[0:成功 0以外:失敗]</returns>
        public CommonResult<ResultStatus> StopLinkage()
        {
            // Unlike StartLinkage, this method writes the stop request through the queued write
            // path and then blocks on the read pipe for the reply.
            CommonResult<ResultStatus> ret = CommonResult.Create(ResultStatus.Success);
            try
            {
                ApLogger.GetInstance().Output(LogId.D3002, new object[] { "StopLinkage" });

                //要求パケットのキューをクリア
                _NamedPipeManager.ClearQueue();

                //連携終了の要求
                string request = string.Concat(@"<?xml version=""1.0"" encoding=""UTF-8"" ?>",
                                       @"<blue>",
                                       string.Format(@"<request type=""{0}"" />", "stop_linkage"),
                                       @"</blue>");
                // The request is queued with WritePipeValue, not written directly as in
                // StartLinkage.
                this.WritePipeValue(request);
                //返却を待つ
                string responseMessage= ReadPipeResponseValueWait(this._PipeReadTimeout);
                // On timeout the result is Failure with ResponseError. The finally block still
                // tears the pipes down, so the session ends on this side either way.
                if (string.IsNullOrEmpty(responseMessage))
                {
                    ApLogger.GetInstance().Output(LogId.E3002, new object[] { _NamedPipeManager.PipeNameForRead, this._PipeReadTimeout });
                    string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.App.ToString(), (int)AppErrorCode.ResponseError);
                    ApLogger.GetInstance().Output(LogId.E3004, new object[] { errorCode });
                    ret = CommonResult.Create(ResultStatus.Failure, errorCode);
                }
                else if ("canceled".Equals(responseMessage))
                {
                    ret = CommonResult.Create(ResultStatus.Failure);
                }
                else
                {
                    //メッセージをXMLに変換
                    XmlDocument res_msg = new XmlDocument();
                    res_msg.LoadXml(responseMessage);
                    //XMLからresponseノードを取得
                    XmlNode res_node = res_msg.SelectSingleNode(@"blue/response");
                    //結果処理用の変数
                    bool result = false;

                    //タイプがstop_linkageのとき
                    if (res_node.Attributes["type"].Value.Equals("stop_linkage"))
                    {
                        //結果を判定
                        result = Convert.ToBoolean(res_node.SelectSingleNode(@"result").InnerText);
                    }
                    // Only a confirmed stop_linkage reply resets the session: mode returns to
                    // Push, and name, ID and linkage number are cleared before
                    // ChangeLinkage(false) is raised.
                    if (result)
                    {
                        //OK
                        LinkageMode = LinkageMode.Push;
                        ApName = string.Empty;
                        this._ApId = string.Empty;
                        LinkageNo = string.Empty;

                        ApLogger.GetInstance().Output(LogId.D3006);

                        ChangeLinkage?.Invoke(this, CommonResultEventArgs.Create<bool>(false));
                    }
                    else 
                    {
                        //NG
                        string errorCode = res_node.SelectSingleNode(@"error").InnerText;
                        // On an NG reply the stored mode, name and number are kept, but the
                        // finally block still stops the pipe tasks.
                        ApLogger.GetInstance().Output(LogId.E3004, new object[] { errorCode });
                        ret = CommonResult.Create(ResultStatus.Failure, errorCode);
                    }
                }
                ApLogger.GetInstance().Output(LogId.D3003, new object[] { "StopLinkage" });
            }
            catch (Exception ex)
            {
                //この例外処理は,interfaceから引き継がれる想定のエラーと当クラス他に引継ぎなしのもの網羅をねらったもの．
                string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.System.ToString(), ex.HResult);
                ApLogger.GetInstance().Output(LogId.E3001, new object[] { errorCode, ex.Message });
                ApLogger.GetInstance().Output(LogId.D3001, new object[] { ex.ToString() });
                ret = CommonResult.Create(ResultStatus.Fatal, errorCode);
            }
            finally
            {
                // This runs on every path, including success, timeout, "canceled", an NG reply and
                // exceptions. After StopLinkage returns, the handlers are always detached and the
                // tasks stopped.
                _NamedPipeManager.PostProcess -= OnPostProcess;
                _NamedPipeManager.ChangeStatus -= OnChangeStatus;
                _NamedPipeManager.PushValue -= OnPushValue;
                _NamedPipeManager.StopTask();
            }
            return ret;
        }

        /// <summary>
        /// データ要求の発行
        /// </summary>
        /// <returns></returns>
        public CommonResult<ResultStatus> RequestValue()
        {
            // LinkageNo is non-empty only between a successful StartLinkage and StopLinkage or
            // OnPostProcess. Outside that window, or in any mode other than Request, a Failure
            // with no error code is returned and nothing is sent.
            if (string.IsNullOrEmpty(this.LinkageNo) || this.LinkageMode != LinkageMode.Request)
            {
                return CommonResult.Create(ResultStatus.Failure);
            }

            // The DataSetReady result is returned unchanged, so a write exception shows up here as
            // Fatal.
            return this.DataSetReady();
        }

        #endregion

        #region プライベートメソッド

        #region 基本

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="paramDic">パラメータハッシュ</param>
        /// <returns>処理ステータス</returns>
        private CommonResult<ResultStatus> Initialize(Dictionary<string, object> paramDic)
        {
            // Each recognised key is applied in order. An exception on the first key skips the log
            // configuration key.
            CommonResult<ResultStatus> ret = CommonResult.Create(ResultStatus.Success);
            try
            {
                //入力パラメータ確認
                if (paramDic != null)
                {
                    if (paramDic.ContainsKey("PipeReadTimeout"))
                    {
                        // The value must be a boxed int. A long or a string throws
                        // InvalidCastException, which is logged and reported as Fatal, and the
                        // default timeout stays.
                        this._PipeReadTimeout = (int)paramDic["PipeReadTimeout"];
                    }
                    //ログ設定パス指定がある場合
                    if (paramDic.ContainsKey(Constant.KEY_LOG_CONFIG_PATH))
                    {
                        // The logger is a shared instance, so the configuration path set here also
                        // affects other users of ApLogger.GetInstance().
                        ApLogger.GetInstance().Initialize((string)paramDic[Constant.KEY_LOG_CONFIG_PATH]);
                    }
                }
            }
            catch (Exception ex)
            {
                //この例外処理は,interfaceから引き継がれる想定のエラーと当クラス他に引継ぎなしのもの網羅をねらったもの．
                string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.System.ToString(), ex.HResult);
                ApLogger.GetInstance().Output(LogId.E3001, new object[] { errorCode, ex.Message });
                ApLogger.GetInstance().Output(LogId.D3001, new object[] { ex.ToString() });
                ret = CommonResult.Create(ResultStatus.Fatal, errorCode);
            }
            return ret;
        }

        /// <summary>
        /// 終了処理
        /// </summary>
        /// <returns>処理ステータス</returns>
        private CommonResult<ResultStatus> Terminate()
        {
            // Teardown only runs when a read pipe name has been assigned, which happens once
            // StartLinkage has found the controller process.
            CommonResult<ResultStatus> ret = CommonResult.Create(ResultStatus.Success);
            try
            {
                //パイプを開いているかどうか
                if (!string.IsNullOrEmpty(_NamedPipeManager.PipeNameForRead))
                {
                    //名前付きパイプのデータ要求キューをクリア
                    _NamedPipeManager.ClearQueue();

                    //連携終了の要求
                    string request = string.Concat(@"<?xml version=""1.0"" encoding=""UTF-8"" ?>",
                                           @"<blue>",
                                           string.Format(@"<request type=""{0}"" />", "stop_linkage"),
                                           @"</blue>");
                    // No reply is read. The call waits a fixed 500 ms after queueing stop_linkage,
                    // then detaches the handlers and stops the tasks.
                    this.WritePipeValue(request);
                    //少し待つ
                    Task.Delay(500).Wait();
               
                    _NamedPipeManager.PostProcess -= OnPostProcess;
                    _NamedPipeManager.ChangeStatus -= OnChangeStatus;
                    _NamedPipeManager.PushValue -= OnPushValue;
                    _NamedPipeManager.StopTask();
                }
            }
            catch (Exception ex)
            {
                //この例外処理は,interfaceから引き継がれる想定のエラーと当クラス他に引継ぎなしのもの網羅をねらったもの．
                string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.System.ToString(), ex.HResult);
                ApLogger.GetInstance().Output(LogId.E3001, new object[] { errorCode, ex.Message });
                ApLogger.GetInstance().Output(LogId.D3001, new object[] { ex.ToString() });
                ret = CommonResult.Create(ResultStatus.Fatal, errorCode);
            }
            return ret;
        }

        /// <summary>
        /// データセット準備完了を通知する
        /// </summary>
        /// <returns>処理ステータス</returns>
        private CommonResult<ResultStatus> DataSetReady()
        {
            // The event carries empty ln and kind elements and an empty label, since formatting
            // string.Empty yields "<label></label>".
            CommonResult<ResultStatus> ret = CommonResult.Create(ResultStatus.Success);
            try
            {
                ApLogger.GetInstance().Output(LogId.D3002, new object[] { "DataSetReady" });

                //データセット準備完了の通知
                string message = string.Concat(@"<?xml version=""1.0"" encoding=""UTF-8"" ?>",
                                       @"<blue>",
                                       @"<event type=""data_set_ready"">",
                                       @"<ln />",
                                       @"<kind />",
                                       string.Format(@"<label>{0}</label>", string.Empty),
                                       @"</event>",
                                       @"</blue>");
                // The write is queued, so this relies on the write task that StartLinkage starts
                // after a successful reply. StartLinkage and OnPushValue ignore the returned
                // status. RequestValue passes it back to its caller.
                this.WritePipeValue(message);

                ApLogger.GetInstance().Output(LogId.D3003, new object[] { "DataSetReady" });
            }
            catch (Exception ex)
            {
                //この例外処理は,interfaceから引き継がれる想定のエラーと当クラス他に引継ぎなしのもの網羅をねらったもの．
                string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.System.ToString(), ex.HResult);
                ApLogger.GetInstance().Output(LogId.E3001, new object[] { errorCode, ex.Message });
                ApLogger.GetInstance().Output(LogId.D3001, new object[] { ex.ToString() });
                ret = CommonResult.Create(ResultStatus.Fatal, errorCode);
            }
            return ret;
        }

        /// <summary>
        /// ProcessIdを取得
        /// </summary>
        /// <param name="appName">アプリ名</param>
        /// <returns></returns>
        private string GetProcessId(string appName)
        {
            //ProcessId格納用
            using (ManagementClass MC = new ManagementClass("Win32_Process"))
            {
                // Every Win32_Process instance is listed through WMI and checked in turn. The
                // first match is returned.
                using (ManagementObjectCollection ProceshItem = MC.GetInstances())
                {
                    foreach (ManagementObject managementObject in ProceshItem)
                    {
                        var name = managementObject["Name"];
                        // appName.Equals(object) is an ordinal, case-sensitive comparison, so
                        // "bluEforWindows.exe" would not match. A non-string Name value compares
                        // as false.
                        if (appName.Equals(name))
                        {
                            // GetOwner is called only for processes whose name matches. Only the
                            // user name is compared with Environment.UserName, not the domain. A
                            // null owner never matches.
                            if (managementObject.InvokeMethod("GetOwner", null, null)["User"] as string == Environment.UserName)
                            {
                                return managementObject["ProcessId"].ToString();
                            }
                        }
                    }
                }
            }
            // An empty string tells StartLinkage that no suitable controller process is running.
            return string.Empty;
        }

        /// <summary>
        /// サーバクラスのAPIを呼び出す
        /// <para>パイプの受信ハンドルを取得してそのストリームを読む</para>
        /// </summary>
        /// <param name="timeout"></param>
        /// <returns>読み取った値</returns>
        private string ReadPipeResponseValueWait(int timeout)
        {
            // The timeout is passed through unchanged, and the result may be null, empty,
            // "canceled" or reply XML. Callers in this class handle each of these cases.
            return _NamedPipeManager.ReadPipeValueWait(timeout);
        }

        /// <summary>
        /// サーバクラスのApiを呼び出す
        /// <para>書き込みキューへの追加を待たずダイレクトに書き込みを行う</para>
        /// </summary>
        /// <param name="val">書き込む値</param>
        private void WritePipeValueDirect(string val)
        {
            // Used only for the start_linkage request, which is sent before the write task exists.
            _NamedPipeManager.WritePipeValueDirect(val);
        }

        /// <summary>
        /// サーバクラスのApiを呼び出す
        /// </summary>
        /// <param name="val">書き込む値</param>
        private void WritePipeValue(string val)
        {
            // Used for stop_linkage and data_set_ready, which are queued for the write task.
            _NamedPipeManager.WritePipeValue(val);
        }

        #endregion

        #region Handler
        /// <summary>
        /// 後処理を行う
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="e">引数</param>
        private void OnPostProcess(object sender, EventArgs e)
        {
            // Clearing LinkageNo makes later RequestValue calls fail. Unlike a successful
            // StopLinkage, this handler leaves LinkageMode, ApName and the ID unchanged.
            this.LinkageNo = string.Empty;
            // Subscribers hear ChangeLinkage(false) before the handlers are detached and the tasks
            // are stopped.
            ChangeLinkage?.Invoke(this, CommonResultEventArgs.Create<bool>(false));
            _NamedPipeManager.PostProcess -= OnPostProcess;
            _NamedPipeManager.ChangeStatus -= OnChangeStatus;
            _NamedPipeManager.PushValue -= OnPushValue;
            _NamedPipeManager.StopTask();
        }

        /// <summary>
        /// デバイスの接続情報が変更されたことを通知する
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="xmlStr">XMLの文字列</param>
        private void OnChangeStatus(object sender, string xmlStr)
        {
            // One dictionary is built per device element, each with the six fixed keys Ln, Model,
            // Serial, UniqueNo, Kind and Calibration.
            List<Dictionary<string, string>> values = new List<Dictionary<string, string>>();

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlStr);
                XmlNode eventNode = xmlDoc.SelectSingleNode(@"blue/event");
                XmlNodeList deviceNodeList = eventNode.SelectNodes(@"device");

                // If the list is null, comparing with a null count is false, so the loop runs zero
                // times.
                for (int cnt = 0; cnt < deviceNodeList?.Count; cnt++)
                {
                    Dictionary<string, string> valueDic = new Dictionary<string, string>();
                    XmlNode deviceNode = deviceNodeList[cnt];
                    // Each of the six child elements is required. A missing one throws, the whole
                    // list is discarded, and the catch block raises the event with null data.
                    valueDic.Add("Ln", deviceNode["ln"].InnerText);//Ln
                    valueDic.Add("Model", deviceNode["model"].InnerText);//model
                    valueDic.Add("Serial", deviceNode["serial"].InnerText);//serial
                    valueDic.Add("UniqueNo", deviceNode["uniqueno"].InnerText);//uniqueno
                    valueDic.Add("Kind", deviceNode["kind"].InnerText);//kind
                    valueDic.Add("Calibration", deviceNode["calibration"].InnerText);//calibration

                    values.Add(valueDic);
                }

                // An event with no device elements still raises ChangeStatus, with an empty list.
                ChangeStatus?.Invoke(this, CommonResultEventArgs.Create<List<Dictionary<string, string>>>(values));
            }
            catch (Exception ex)
            {
                //この例外処理は,interfaceから引き継がれる想定のエラーと当クラス他に引継ぎなしのもの網羅をねらったもの．
                string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.System.ToString(), ex.HResult);

                // The event passes null data with the System-prefixed HResult error code. Nothing
                // is logged on this path.
                ChangeStatus?.Invoke(this, CommonResultEventArgs.Create<List<Dictionary<string, string>>>(null, errorCode));
            }
        }

        /// <summary>
        /// 読み取った値を通知する
        /// </summary>
        /// <param name="sender">送信元</param>
        /// <param name="xmlStr">XMLの文字列</param>
        private void OnPushValue(object sender, string xmlStr)
        {
            // A status of "0" is the success case. Any other status goes to the error branch,
            // which reads an error element instead of objects.
            List<ValueObjectEx> valList = new List<ValueObjectEx>();
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlStr);
                XmlNode eventNode = xmlDoc.SelectSingleNode(@"blue/event");
                string status = eventNode.SelectSingleNode(@"status").InnerText;
                if ("0".Equals(status))
                {
                    XmlNodeList objectList = eventNode.SelectNodes(@"object");
                    //これから取り込む値
                    var objCount = objectList?.Count;

                    // objCount is nullable. A null or zero count raises no PushValue event, but
                    // Request mode still sends data_set_ready below.
                    if (objCount > 0)
                    {
                        for (int cnt = 0; cnt < objCount; cnt++)
                        {
                            var obj = objectList[cnt];
                            string push_ln = obj.SelectSingleNode(@"ln").InnerText;//Ln
                            string push_model = obj.SelectSingleNode(@"model").InnerText;//model
                            string push_serial = obj.SelectSingleNode(@"serial").InnerText;//serial
                            // uniqueno, aux_unit and function are optional and default to empty
                            // strings. ln, model, serial, label, value, unit and time are
                            // required, and if any is missing an exception drops the whole batch.
                            string push_uniqueno = obj.SelectSingleNode(@"uniqueno")?.InnerText ?? string.Empty;//uniqueno
                            string push_label = obj.SelectSingleNode(@"label").InnerText;//ラベル
                            string push_value = obj.SelectSingleNode(@"value").InnerText;//値
                            string push_aux_unit = obj.SelectSingleNode(@"aux_unit")?.InnerText ?? string.Empty;//aux_unit
                            string push_unit = obj.SelectSingleNode(@"unit").InnerText;//unit
                            string push_function = obj.SelectSingleNode(@"function")?.InnerText ?? string.Empty;//function
                            string push_time = obj.SelectSingleNode(@"time").InnerText;//時間

                            ValueObjectEx valObj = new ValueObjectEx(push_label
                                                                        , push_value
                                                                        , push_aux_unit
                                                                        , push_unit
                                                                        , push_function
                                                                        , push_time
                                                                        , push_ln
                                                                        , push_model
                                                                        , push_serial
                                                                        , push_uniqueno);

                            // Each child element of an optional extra element is added to
                            // ExtraData by element name and inner text.
                            var extra = obj.SelectSingleNode(@"extra")?.ChildNodes;
                            if (extra != null)
                            {
                                foreach (XmlNode node in extra)
                                {
                                    valObj.ExtraData.Add(node.Name, node.InnerText);
                                }
                            }

                            //ログ出力開始
                            push_value = valObj.Value;
                            // extraData stays null when there are no entries. Children a=1 and b=2
                            // give "a[1] b[2] " with a trailing space.
                            string extraData = null;
                            if (valObj.ExtraData != null)
                            {
                                foreach (KeyValuePair<string, string> pair in valObj.ExtraData)
                                {
                                    extraData += pair.Key + "[" + pair.Value + "] ";
                                }
                            }

                            // One debug line is logged per object, in document order, before it is
                            // added to the list.
                            ApLogger.GetInstance().Output(LogId.D3007, new object[]
                            {
                                push_ln
                                , push_model
                                , push_serial
                                , push_uniqueno
                                , push_label
                                , push_value
                                , push_aux_unit
                                , push_unit
                                , push_function
                                , push_time
                                , extraData
                            });

                            valList.Add(valObj);
                        }
                        // PushValue is raised once per event, with every parsed object, and only
                        // after all of them parsed without error.
                        PushValue?.Invoke(this, CommonResultEventArgs.Create<List<ValueObjectEx>>(valList));
                    }
                    // Request mode re-arms the controller after each successful value event, even
                    // one without objects.
                    if (LinkageMode == LinkageMode.Request)
                    {
                        this.DataSetReady();
                    }
                }
                else
                {
                    // A non-zero status requires an error element. If it is missing, the exception
                    // is handled by the catch block below.
                    string errCode = eventNode.SelectSingleNode(@"error").InnerText;
                    ApLogger.GetInstance().Output(LogId.E3005, new object[] { errCode });
                    // data_set_ready is re-sent after an error unless the code equals the literal
                    // "App:0x4009". Push mode never sends it.
                    if (!"App:0x4009".Equals(errCode) && LinkageMode == LinkageMode.Request)
                    {
                        this.DataSetReady();
                    }
                    // Subscribers get null data plus the controller's error code after the
                    // optional re-arm.
                    PushValue?.Invoke(this, CommonResultEventArgs.Create<List<ValueObjectEx>>(null, errCode));
                }
            }
            catch (Exception ex)
            {
                //この例外処理は,interfaceから引き継がれる想定のエラーと当クラス他に引継ぎなしのもの網羅をねらったもの．
                string errorCode = string.Format("{0}:0x{1:X}", CommonErrorPrefix.System.ToString(), ex.HResult);
                // No data_set_ready is sent from this path, so in Request mode no re-arm follows a
                // parse failure.
                ApLogger.GetInstance().Output(LogId.E3001, new object[] { errorCode, ex.Message });
                ApLogger.GetInstance().Output(LogId.D3001, new object[] { ex.ToString() });
                PushValue?.Invoke(this, CommonResultEventArgs.Create<List<ValueObjectEx>>(null, errorCode));
            }
        }

        #endregion

        #endregion
    }
}
