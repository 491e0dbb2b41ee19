/*
 * Carries line-based XML messages between this process and a peer over two one-way named pipes.
 * The read task connects as a client to the inbound pipe and sorts each received line by the last
 * child of its root "blue" element. Responses go to a queue that ReadPipeValueWait polls, and
 * events go to a queue that a second task drains into ChangeStatus or PushValue. Outgoing lines
 * queued by WritePipeValue are written one by one by a write task that hosts the outbound pipe
 * server, while WritePipeValueDirect opens its own server for a single line. Every access to the
 * three queues is locked on the queue object, the pipe names must be set before the Start methods
 * run, and StopTask (also reached from the finalizer) cancels both task families.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Common;
using BLuELinkageBase.Common;
using BLuELinkageBase.Common.Logging;

namespace BLuELinkageBase.Logic
{
    //**************************************************************************
    // クラス定義
    //**************************************************************************
    /// <summary>
    /// 名前付きパイプ通信を行うクラスです。
    /// </summary>
    internal class ApNamedPipeManager
    {
        //**************************************************************************
        // メンバ変数(private)
        //**************************************************************************
        /// <summary>
        /// 非同期読み込み用タスク
        /// </summary>
        private Task _ReadTask;

        /// <summary>
        /// 非同期読み込み用イベントキュー監視タスク
        /// </summary>
        private Task _EventQueueTask;

        /// <summary>
        /// 非同期書き込み用タスク
        /// </summary>
        private Task _WriteTask;

        /// <summary>
        /// 非同期読み込み用キャンセルトークン
        /// </summary>
        private CancellationTokenSource _ReadTaskTokenSource;

        /// <summary>
        /// 非同期書き込み用キャンセルトークン
        /// </summary>
        private CancellationTokenSource _WriteTaskTokenSource;

        /// <summary>
        /// 値読み込みキャンセルトークン
        /// </summary>
        private CancellationTokenSource _ReadValueTokenSource;

        /// <summary>
        /// レスポンス・エラー用キュー
        /// </summary>
        private Queue<string> _ReadResponseQueue = new Queue<string>();

        /// <summary>
        /// イベント用キュー
        /// </summary>
        private Queue<string> _ReadEventQueue = new Queue<string>();

        /// <summary>
        /// 書き込み用キュー
        /// </summary>
        private Queue<string> _WriteRequestQueue = new Queue<string>();

        //**************************************************************************
        // プロパティ
        //**************************************************************************
        /// <summary>
        /// パイプ名(For Read)
        /// </summary>
        public string PipeNameForRead { get; set; } = string.Empty;
        /// <summary>
        /// パイプ名(For Write)
        /// </summary>
        public string PipeNameForWrite { get; set; } = string.Empty;

        /// <summary>
        /// 処理後イベントデリゲート
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void PostProcessEventHandler(Object sender, EventArgs e);
        /// <summary>
        /// Raised with null EventArgs, on a background task, when the read loop finds the pipe
        /// disconnected or the write task catches an IOException.
        /// </summary>
        public event PostProcessEventHandler PostProcess;

        /// <summary>
        /// 状態変更イベントデリゲート
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="xmlStr"></param>
        public delegate void ChangeStatusEventHandler(Object sender, string xmlStr);
        /// <summary>
        /// Receives the whole raw XML line; it runs on the event-queue task while the event queue
        /// is locked, so a slow handler holds up the read task's enqueueing of further events.
        /// </summary>
        public event ChangeStatusEventHandler ChangeStatus;

        /// <summary>
        /// 値提供イベントデリゲート
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="xmlStr"></param>
        public delegate void PushValueEventHandler(Object sender, string xmlStr);
        /// <summary>
        /// Same threading as ChangeStatus; receives the full line whose event type attribute is
        /// push_value.
        /// </summary>
        public event PushValueEventHandler PushValue;

        //**************************************************************************
        // パブリックメソッド
        //**************************************************************************
        public ApNamedPipeManager()
        { }

        /// <summary>
        /// Only cancels the tasks through Terminate; it neither waits for them nor disposes the
        /// token sources.
        /// </summary>
        ~ApNamedPipeManager()
        {
            Terminate();
        }

        /// <summary>
        /// 非同期読み込み開始
        /// </summary>
        public void StartReadTask()
        {
            // A new source is made on each call and the previous one is not cancelled here, so
            // StopTask reaches only the loops of the latest call.
            _ReadTaskTokenSource = new CancellationTokenSource();
            // 各ループはこの連携のトークンを見る（次の StartReadTask でフィールドが替わっても止まる）
            var token = _ReadTaskTokenSource.Token;

            // The token passed to StartNew only stops the delegate from starting if it is already
            // cancelled; once running, both loops end by polling the captured token.
            _ReadTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    // "." is the local machine; the stream is input-only, so this side only reads
                    // what the peer's server writes.
                    using (var pipeClient = new NamedPipeClientStream(".", PipeNameForRead, PipeDirection.In))
                    {
                        // 100ミリ秒の待機を最大限繰り返す
                        while (!token.IsCancellationRequested)
                        {
                            // Connect(100) throws TimeoutException after 100 ms without a server;
                            // that is swallowed so the loop retries until connected or cancelled,
                            // while other exceptions reach the outer catch.
                            try
                            {
                                // BLuEWindows側のパイプに接続
                                pipeClient.Connect(100);
                                break;
                            }
                            catch (TimeoutException)
                            {
                            }
                        }

                        // False when the retry loop ended through cancellation; the task then ends
                        // without reading.
                        if (pipeClient.IsConnected)
                        {
                            // Disposing the reader at the end of this block also disposes the pipe
                            // stream.
                            using (var sr = new StreamReader(pipeClient))
                            {
                                // キャンセルが要求されていない場合繰り返す
                                while (!token.IsCancellationRequested && pipeClient.IsConnected)
                                {
                                    // 1行分の文字列を受信する
                                    string response = sr.ReadLine();

                                    // ReadLine returns null once the peer closes; null and empty
                                    // lines are skipped, and the IsConnected test in the loop
                                    // condition then ends reading.
                                    if (false == string.IsNullOrEmpty(response))
                                    {
                                        // XMLデータ文字列をドキュメントオブジェクトへ変換
                                        XmlDocument document = new XmlDocument();
                                        // A line that is not well-formed XML, or whose root is not
                                        // "blue" (SelectSingleNode then yields null), throws and
                                        // ends the read task through the outer catch.
                                        document.LoadXml(response);

                                        // ドキュメントから動作種類ノードを取得
                                        XmlNode actionTypeNode = document.SelectSingleNode("blue").LastChild;

                                        // For example <blue><header/><response/></blue> has last
                                        // child "response" and goes to the response queue; a last
                                        // child with any other name is neither queued nor routed.
                                        if ("response".Equals(actionTypeNode.Name))
                                        {
                                            // レスポンスの場合、レスポンスキューに格納
                                            lock (_ReadResponseQueue)
                                            {
                                                // Consumed in arrival order by ReadPipeValueWait.
                                                _ReadResponseQueue.Enqueue(response);
                                            }
                                        }
                                        else if ("event".Equals(actionTypeNode.Name))
                                        {
                                            // イベント発生の場合、イベントキューに格納
                                            lock (_ReadEventQueue)
                                            {
                                                // Consumed by the event-queue task started below.
                                                _ReadEventQueue.Enqueue(response);
                                            }
                                        }

                                        // Logged for every non-empty line, including ones that
                                        // matched neither name.
                                        ApLogger.GetInstance().Output(LogId.D3004, new string[] { PipeNameForRead });
                                    }

                                    // 100ミリ秒待機
                                    Task.Delay(100).Wait();
                                }
                                // Reached after cancellation or disconnect; only the disconnect
                                // case raises PostProcess.
                                if (false == pipeClient.IsConnected)
                                {
                                    PostProcess?.Invoke(this, null);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The HResult is formatted as unsigned hex, e.g. an IOException's -2146232800
                    // becomes "0x80131620" after the system prefix.
                    string errorcode = $"{CommonErrorPrefix.System.ToString()}:0x{ e.HResult.ToString("X")}";
                    ApLogger.GetInstance().Output(LogId.E3001, new string[] { errorcode, e.Message });
                    ApLogger.GetInstance().Output(LogId.D3001, new string[] { e.ToString() });
                    // Thrown inside the task, so it surfaces only as the faulted state of
                    // _ReadTask, which nothing in this class observes.
                    throw new CommonException(e.Message, errorcode);
                }
            }, _ReadTaskTokenSource.Token);

            // Runs independently of the reader's connection and keeps polling after the reader
            // ends, until the read token is cancelled.
            _EventQueueTask = Task.Factory.StartNew(() =>
            {
                // キャンセルが要求されていない場合繰り返す
                while (!token.IsCancellationRequested)
                {
                    // Dequeue, parsing and handler calls all happen inside this lock.
                    lock (_ReadEventQueue)
                    {
                        // At most one event is handled per 100 ms pass, so a burst drains at about
                        // ten events per second.
                        if (0 < _ReadEventQueue.Count)
                        {
                            // キュー情報を取得
                            string response = _ReadEventQueue.Dequeue();

                            XmlDocument document = new XmlDocument();
                            // Nothing here catches exceptions, so a throwing handler or a missing
                            // type attribute ends the event loop.
                            document.LoadXml(response);

                            // Selects the first event child of blue; events whose type is neither
                            // value below are dequeued and dropped.
                            XmlNode eventNode = document.SelectSingleNode("blue/event");

                            if (eventNode != null)
                            {
                                // 状態変化イベント発生
                                if (eventNode.Attributes["type"].Value.Equals("change_status"))
                                {
                                    ChangeStatus.Invoke(this, response);
                                }
                                else if (eventNode.Attributes["type"].Value.Equals("push_value"))
                                {
                                    // 値提供イベントの場合
                                    PushValue.Invoke(this, response);
                                }
                            }
                        }
                    }

                    // 100ミリ秒待機
                    Task.Delay(100).Wait();
                }
            }, _ReadTaskTokenSource.Token);
        }

        /// <summary>
        /// 値がキューに入るまで読み込みタスクを待機させる
        /// </summary>
        /// <param name="timeout">タイムアウト</param>
        /// <returns>キュー取得値</returns>
        public string ReadPipeValueWait(int timeout)
        {

            // 値取得キャンセルトークン
            _ReadValueTokenSource = new CancellationTokenSource();

            // タイムアウトが指定されているなら
            if (0 < timeout)
            {
                // timeout is in milliseconds; with 250, polls fall near 0, 100 and 200 ms, and the
                // first check after 250 ms have elapsed returns null.
                Stopwatch sw = Stopwatch.StartNew();

                // Cancelled by StopReadValueWait or by an IOException in the write task; each call
                // replaces the source, so cancellation reaches only the latest wait.
                while (!_ReadValueTokenSource.IsCancellationRequested)
                {
                    // 一定時間内に読めなかったら値を返さずにする
                    if (timeout < sw.ElapsedMilliseconds)
                    {
                        sw.Stop();
                        // null marks a timeout, as distinct from the "canceled" result below.
                        return null;
                    }

                    lock (_ReadResponseQueue)
                    {
                        // One response is taken per call in arrival order, so a response left from
                        // an earlier exchange is returned first unless ClearQueue removed it.
                        if (0 < _ReadResponseQueue.Count)
                        {
                            // キュー内の値を取得
                            return _ReadResponseQueue.Dequeue();
                        }
                    }

                    Task.Delay(100).Wait();
                }
            }
            else
            {
                // A zero or negative timeout waits with no time limit.
                while (!_ReadValueTokenSource.IsCancellationRequested)
                {
                    lock (_ReadResponseQueue)
                    {
                        if (0 < _ReadResponseQueue.Count)
                        {
                            // キュー内の値を取得
                            return _ReadResponseQueue.Dequeue();
                        }
                    }

                    // BLuEWindowsが終了していたら待機を抜ける
                    if (0 == Process.GetProcessesByName("BLuEforWindows").Length)
                    {
                        // The process list is checked by name on every pass; when no such process
                        // exists the wait ends and "canceled" is returned.
                        break;
                    }

                    Task.Delay(100).Wait();
                }
            }

            // 値取得が中断されたことを返す
            return "canceled";
        }

        /// <summary>
        /// 非同期書き込み
        /// </summary>
        public void StartWriteTask()
        {
            // As in StartReadTask, each call creates a fresh source and StopTask cancels only the
            // newest one.
            _WriteTaskTokenSource = new CancellationTokenSource();
            // ループはこの連携のトークンを見る（次の StartWriteTask でフィールドが替わっても止まる）
            var token = _WriteTaskTokenSource.Token;

            _WriteTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    // This side is the server and the peer connects to PipeNameForWrite as a
                    // client; with the default single-instance limit, another server under the
                    // same name cannot be created while this one exists.
                    using (var pipeServer = new NamedPipeServerStream(PipeNameForWrite, PipeDirection.Out))
                    {
                        // 接続待機（StopTask でパイプを閉じて待機を抜ける）
                        using (token.Register(pipeServer.Dispose))
                        {
                            // Blocks until a client connects; if cancellation comes first, the
                            // registration disposes the pipe, this call throws, and the task ends
                            // in a catch block below.
                            pipeServer.WaitForConnection();
                        }

                        // Disposing the writer also disposes the pipe stream.
                        using (var sw = new StreamWriter(pipeServer))
                        {
                            // キャンセルが要求されていない場合繰り返す
                            while (!token.IsCancellationRequested)
                            {
                                string request = null;
                                // The lock covers only the dequeue, not the write, so
                                // WritePipeValue is never held up by a slow pipe.
                                lock (_WriteRequestQueue)
                                {
                                    if (0 < _WriteRequestQueue.Count)
                                    {
                                        request = _WriteRequestQueue.Dequeue();
                                    }
                                }

                                // At most one request is written per 100 ms pass.
                                if (null != request)
                                {
                                    // パイプに値を出力
                                    sw.WriteLine(request);
                                    // Pushes the line out at once instead of leaving it in the
                                    // writer's buffer.
                                    sw.Flush();

                                    ApLogger.GetInstance().Output(LogId.I3001, new string[] { PipeNameForWrite });
                                }

                                // 100ミリ秒待機
                                Task.Delay(100).Wait();
                            }
                        }
                    }
                }
                catch (IOException e)
                {
                    // A broken pipe after the peer disconnects arrives here as an IOException.
                    string strErrNo = string.Format("{0}:0x{1:X}", CommonErrorPrefix.System.ToString(), e.HResult);
                    ApLogger.GetInstance().Output(LogId.E3008, new string[] { strErrNo });
                    // Makes any ReadPipeValueWait in progress return "canceled" instead of waiting
                    // for a response that can no longer arrive.
                    _ReadValueTokenSource?.Cancel();
                    // Signals the same condition as the reader's disconnect path.
                    PostProcess?.Invoke(this, null);
                }
                catch (Exception e)
                {
                    string errorcode = $"{CommonErrorPrefix.System.ToString()}:0x{ e.HResult.ToString("X")}";
                    ApLogger.GetInstance().Output(LogId.E3001, new string[] { errorcode, e.Message });
                    // Errors are only logged, so the task completes normally.
                    ApLogger.GetInstance().Output(LogId.D3001, new string[] { e.ToString() });
                    // ここで例外は発生させない
                }
            }, _WriteTaskTokenSource.Token);
        }

        /// <summary>
        /// 待たずに書き込み
        /// </summary>
        /// <param name="val"></param>
        public void WritePipeValueDirect(string val)
        {
            // The task is neither stored nor awaited, so the caller cannot tell when the line was
            // written and its exceptions go unobserved.
            Task.Factory.StartNew(() =>
            {
                using (var pipeServer = new NamedPipeServerStream(PipeNameForWrite, PipeDirection.Out))
                {
                    // 接続待機
                    pipeServer.WaitForConnection();

                    // There is no explicit Flush; disposing the writer at the end of the block
                    // flushes the line before the pipe closes.
                    using (var sw = new StreamWriter(pipeServer))
                    {
                        // パイプに書き込み
                        sw.WriteLine(val);
                        // Unlike the write task's log entry, this one also records the value.
                        ApLogger.GetInstance().Output(LogId.I3001, new string[] { PipeNameForWrite, val });
                    }
                }
            });
        }
        /// <summary>
        /// 書き込みタスク用のキューに格納
        /// </summary>
        /// <param name="val"></param>
        public void WritePipeValue(string val)
        {
            // Values wait here until the write task is running and connected, then leave one per
            // pass.
            lock (_WriteRequestQueue)
            {
                _WriteRequestQueue.Enqueue(val);
            }
        }

        /// <summary>
        /// タスクを停止する
        /// </summary>
        public void StopTask()
        {
            // The null checks let StopTask run before either Start method; the token sources are
            // neither disposed nor reset.
            if (null != _ReadTask)
            {
                _ReadTaskTokenSource.Cancel();
            }

            if (null != _WriteTask)
            {
                _WriteTaskTokenSource.Cancel();
            }
        }

        /// <summary>
        /// 値取得待機を中断する
        /// </summary>
        public void StopReadValueWait()
        {
            // Has no effect until a ReadPipeValueWait has created a source.
            _ReadValueTokenSource?.Cancel();
        }

        /// <summary>
        /// キューの中身を掃除する
        /// </summary>
        public void ClearQueue()
        {
            // The event queue is not cleared, so events already received are still delivered.
            lock (_ReadResponseQueue)
            {
                _ReadResponseQueue.Clear();
            }
            lock (_WriteRequestQueue)
            {
                _WriteRequestQueue.Clear();
            }
        }

        //**************************************************************************
        // プライベートメソッド
        //**************************************************************************
        /// <summary>
        /// destructメソッド 
        /// </summary>
        private global::Common.CommonResult<bool> Terminate()
        {
            StopTask();

            // Always reports success once StopTask returns.
            return global::Common.CommonResult.Create<bool>(true);
        }
    }
}
