// スタンドイン: ハブプログラム BLuEforWindows と、それに繋がる測定器の代わり（本物のハブではない）。
// ApLinkageManager / ApNamedPipeManager と名前付きパイプで 1 行 1 XML 文書をやり取りし、
// 測定器の状態・測定値・エラーは標準入力に 1 行ずつ打ったコマンドから作る。
//   device LN MODEL SERIAL UNIQUENO KIND CALIBRATION
//   value LN LABEL VALUE UNIT [NAME=VALUE ...]   (aux_unit, function 以外は extra へ)
//   error CODE
//   quit
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace BLuEforWindows
{
    static class Program
    {
        /// <summary>
        /// 自プロセスID（パイプ名の ApCtrl 番号）
        /// </summary>
        static readonly int _CtrlPid = Environment.ProcessId;

        /// <summary>
        /// 標準入力側と連携側の排他
        /// </summary>
        static readonly object _Lock = new object();

        /// <summary>
        /// 既知の測定器 LN → MODEL, SERIAL, UNIQUENO, KIND, CALIBRATION
        /// </summary>
        static readonly Dictionary<string, string[]> _Devices = new Dictionary<string, string[]>();

        /// <summary>
        /// 連携中のアプリへの送信（未連携は null）
        /// </summary>
        static StreamWriter _Writer;

        /// <summary>
        /// 押込モード(EXL)か
        /// </summary>
        static bool _PushMode;

        /// <summary>
        /// 要求モード(ACD)で受けた data_set_ready のうち、まだ push_value で答えていない数
        /// </summary>
        static int _Ready;

        /// <summary>
        /// 要求モードで data_set_ready を待つ push_value
        /// </summary>
        static readonly Queue<string> _Waiting = new Queue<string>();

        /// <summary>
        /// 連携番号
        /// </summary>
        static int _LinkageCount;

        static void Main()
        {
            Console.WriteLine("pid " + _CtrlPid);
            new Thread(Linkage) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string error;
                try
                {
                    lock (_Lock)
                    {
                        error = Command(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                    }
                }
                catch (Exception ex) when (ex is XmlException || ex is IOException)
                {
                    error = ex.Message;
                }
                if (error != null)
                {
                    Console.Error.WriteLine(error + ": " + line);
                }
            }

            lock (_Lock)
            {
                CloseLinkage();
            }
        }

        /// <summary>
        /// 標準入力のコマンドを 1 つ実行する
        /// </summary>
        /// <returns>使えない行ならその理由、それ以外は null</returns>
        static string Command(string[] f)
        {
            switch (f.FirstOrDefault())
            {
                case null:
                    return null;
                case "device":
                    if (f.Length < 7) return "項目が足りません (device LN MODEL SERIAL UNIQUENO KIND CALIBRATION)";
                    _Devices[f[1]] = f.Skip(2).Take(5).ToArray();
                    if (_Writer != null)
                    {
                        Send(Blue("event", "change_status", _Devices.Select(d => new XElement("device",
                            new XElement("ln", d.Key),
                            new XElement("model", d.Value[0]),
                            new XElement("serial", d.Value[1]),
                            new XElement("uniqueno", d.Value[2]),
                            new XElement("kind", d.Value[3]),
                            new XElement("calibration", d.Value[4])))));
                    }
                    return null;
                case "value":
                    if (f.Length < 5) return "項目が足りません (value LN LABEL VALUE UNIT [NAME=VALUE ...])";
                    if (!_Devices.TryGetValue(f[1], out var device)) return "未知の測定器です";
                    if (_Writer == null) return "連携していません";
                    var obj = new XElement("object",
                        new XElement("ln", f[1]),
                        new XElement("model", device[0]),
                        new XElement("serial", device[1]),
                        new XElement("uniqueno", device[2]),
                        new XElement("label", f[2]),
                        new XElement("value", f[3]),
                        new XElement("unit", f[4]),
                        new XElement("time", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));
                    var extra = new XElement("extra");
                    foreach (var pair in f.Skip(5))
                    {
                        int eq = pair.IndexOf('=');
                        if (eq <= 0) return "NAME=VALUE ではありません";
                        var element = new XElement(pair.Substring(0, eq), pair.Substring(eq + 1));
                        if (element.Name == "aux_unit" || element.Name == "function")
                            obj.Add(element);
                        else
                            extra.Add(element);
                    }
                    if (extra.HasElements) obj.Add(extra);
                    PushValue(new XElement("status", 0), obj);
                    return null;
                case "error":
                    if (f.Length < 2) return "項目が足りません (error CODE)";
                    if (_Writer == null) return "連携していません";
                    PushValue(new XElement("status", 1), new XElement("error", f[1]));
                    return null;
                default:
                    return "不明なコマンドです";
            }
        }

        /// <summary>
        /// 押込モードはすぐ、要求モードは data_set_ready ごとに 1 つ push_value を送る
        /// </summary>
        static void PushValue(params object[] content)
        {
            _Waiting.Enqueue(Blue("event", "push_value", content));
            SendWaiting();
        }

        static void SendWaiting()
        {
            while (_Waiting.Count > 0 && (_PushMode || _Ready > 0))
            {
                if (!_PushMode) _Ready--;
                Send(_Waiting.Dequeue());
            }
        }

        /// <summary>
        /// 連携の受付（1 度に 1 アプリ）
        /// </summary>
        static void Linkage()
        {
            while (true)
            {
                NamedPipeClientStream client = null;
                try
                {
                    // 連携開始要求: アプリがサーバの BLuE_Ap_ApCtrl{C} から 1 行
                    string line;
                    using (var start = new NamedPipeClientStream(".", "BLuE_Ap_ApCtrl" + _CtrlPid, PipeDirection.In))
                    {
                        start.Connect();
                        line = new StreamReader(start).ReadLine();
                    }
                    if (line == null) continue;
                    Console.WriteLine("recv " + line);
                    var request = XDocument.Parse(line).Root.Elements().Last();
                    if ((string)request.Attribute("type") != "start_linkage") continue;
                    string apPid = (string)request.Element("pid");

                    // 応答・イベントは BLuE_ApCtrl{C}_Ap{P} のサーバとして送る。
                    // Unix の NamedPipeServerStream は接続後も待ち受けを続け、次の連携を始めるアプリが閉じかけの
                    // このサーバに繋がってしまうので、Windows の 1 インスタンスのパイプと同じく受け入れたら
                    // 待ち受けを閉じる（パスは .NET・Mono の Unix の名前付きパイプと同じ）
                    string path = Path.Combine(Path.GetTempPath(), string.Format("CoreFxPipe_BLuE_ApCtrl{0}_Ap{1}", _CtrlPid, apPid));
                    Socket server;
                    using (var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
                    {
                        listener.Bind(new UnixDomainSocketEndPoint(path));
                        listener.Listen(1);
                        server = listener.Accept();
                    }
                    File.Delete(path);
                    lock (_Lock)
                    {
                        _Writer = new StreamWriter(new NetworkStream(server, true)) { AutoFlush = true };
                        _PushMode = (string)request.Element("ap_type") != "ACD";
                        _Ready = 0;
                        _Waiting.Clear();
                        Send(Blue("response", "start_linkage", new XElement("result", true), new XElement("ap_no", ++_LinkageCount)));
                    }

                    // アプリからの要求・イベントは BLuE_Ap{P}_ApCtrl{C} から読む。
                    // Unix では前の連携の閉じかけのサーバに繋がると、受け入れられないまま ECONNRESET で
                    // 切られる（Windows ならまだ接続待ちのところ）ので、最初の 1 行までは繋ぎ直す
                    StreamReader reader;
                    while (true)
                    {
                        client = new NamedPipeClientStream(".", string.Format("BLuE_Ap{0}_ApCtrl{1}", apPid, _CtrlPid), PipeDirection.In);
                        client.Connect();
                        reader = new StreamReader(client);
                        try
                        {
                            line = reader.ReadLine();
                            break;
                        }
                        catch (IOException)
                        {
                            client.Dispose();
                        }
                    }
                    for (; line != null; line = reader.ReadLine())
                    {
                        Console.WriteLine("recv " + line);
                        var message = XDocument.Parse(line).Root.Elements().Last();
                        string type = (string)message.Attribute("type");
                        lock (_Lock)
                        {
                            if (message.Name == "event" && type == "data_set_ready")
                            {
                                _Ready++;
                                SendWaiting();
                            }
                            else if (message.Name == "request" && type == "stop_linkage")
                            {
                                Send(Blue("response", "stop_linkage", new XElement("result", true)));
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is XmlException || ex is IOException)
                {
                    Console.Error.WriteLine(ex.Message);
                }

                client?.Dispose();
                lock (_Lock)
                {
                    CloseLinkage();
                }
            }
        }

        /// <summary>
        /// 連携中のアプリへの送信パイプを閉じる（アプリの読み込みが終わる）
        /// </summary>
        static void CloseLinkage()
        {
            _Writer?.Dispose();
            _Writer = null;
        }

        /// <summary>
        /// &lt;blue&gt;&lt;NAME type="TYPE"&gt;...&lt;/NAME&gt;&lt;/blue&gt; を 1 行にする
        /// </summary>
        static string Blue(string name, string type, params object[] content)
        {
            return new XElement("blue", new XElement(name, new XAttribute("type", type), content)).ToString(SaveOptions.DisableFormatting);
        }

        static void Send(string message)
        {
            _Writer.WriteLine(message);
            Console.WriteLine("send " + message);
        }
    }
}
