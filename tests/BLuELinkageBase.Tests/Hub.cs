/*
 * Runs the hub program as a child process with stdin and stdout redirected, and keeps every output
 * line in a shared list that test threads wait on. The output handler appends lines under a lock
 * on that list and pulses it. WaitFor blocks on the same monitor until enough matching lines exist
 * or 10 seconds pass. The constructor waits for the hub's first line, so tests start against a
 * running process. Received<T> queues library event arguments so a test can take them in arrival
 * order, each with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using Xunit;

// ライブラリは利用者の最初のハブプロセスを選ぶため、テストは 1 つずつ流す
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BLuELinkageBase.Tests
{
    /// <summary>
    /// ハブのスタンドイン (stubs/BLuEforWindows) を子プロセスとして動かす
    /// </summary>
    sealed class Hub : IDisposable
    {
        private readonly Process _Process;
        /// <summary>
        /// Every stdout line of the hub, in arrival order. It is also the monitor that the output
        /// handler pulses and WaitFor waits on, so every access takes this lock.
        /// </summary>
        private readonly List<string> _Lines = new List<string>();

        public Hub()
        {
            // tests/BLuELinkageBase.Tests/bin/<構成>/net48 から見たスタンドインの実行ファイル
            var config = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')).Parent;
            // BaseDirectory with the trailing slash trimmed is the framework folder, so its parent
            // is the configuration folder. Four parents above that is the repository root. For
            // example, bin/Debug/net48 gives config.Name "Debug", and the hub executable is looked
            // up under stubs/BLuEforWindows/bin/Debug/net10.0.
            var path = Path.Combine(config.Parent.Parent.Parent.Parent.FullName, "stubs", "BLuEforWindows", "bin", config.Name, "net10.0", "BLuEforWindows");
            _Process = new Process
            {
                StartInfo = new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                },
            };
            // Called once per output line. A null Data marks the end of output and adds nothing,
            // but still pulses the list so waiters recheck their condition and their time limit.
            _Process.OutputDataReceived += (s, e) =>
            {
                lock (_Lines)
                {
                    if (e.Data != null) _Lines.Add(e.Data);
                    Monitor.PulseAll(_Lines);
                }
            };
            _Process.Start();
            // Without AutoFlush, commands could stay buffered while the hub reads stdin line by
            // line.
            _Process.StandardInput.AutoFlush = true;
            _Process.BeginOutputReadLine();
            // Returns only after the hub has printed its pid line.
            WaitFor("pid ");
        }

        /// <summary>
        /// 標準入力にコマンドを 1 行書く
        /// </summary>
        public void Send(string command)
        {
            _Process.StandardInput.WriteLine(command);
        }

        /// <summary>
        /// text を含む行が出るまで待ち、その行を返す
        /// </summary>
        public string WaitFor(string text, int count = 1)
        {
            // The limit is checked between waits of at most 100 ms, so a missing line fails the
            // test about 10 seconds after the call.
            var limit = DateTime.Now.AddSeconds(10);
            lock (_Lines)
            {
                List<string> lines;
                // Each pass rescans all lines, and count picks the count-th match. For example,
                // WaitFor("data_set_ready", 2) returns the second such line once two exist.
                // Monitor.Wait releases the lock so the output handler can add lines meanwhile.
                while ((lines = Lines(text)).Count < count)
                {
                    Assert.True(DateTime.Now < limit, "ハブの出力待ちタイムアウト: " + text);
                    Monitor.Wait(_Lines, 100);
                }
                return lines[count - 1];
            }
        }

        /// <summary>
        /// text を含む行
        /// </summary>
        public List<string> Lines(string text)
        {
            lock (_Lines)
            {
                // Returns a copy, so callers can count or enumerate it while output keeps
                // arriving.
                return _Lines.Where(l => l.Contains(text)).ToList();
            }
        }

        /// <summary>
        /// quit を送り、終了を待つ
        /// </summary>
        public void Quit()
        {
            // Quit can run twice, once from a test and once from Dispose, so a hub that has
            // already exited gets no further write.
            if (!_Process.HasExited)
            {
                Send("quit");
            }
            // A hub that is still running 5 seconds after quit is killed, so no child process
            // outlives the test.
            if (!_Process.WaitForExit(5000))
            {
                _Process.Kill();
                _Process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Quit();
            _Process.Dispose();
        }
    }

    /// <summary>
    /// イベント引数を受けた順に取り出す
    /// </summary>
    sealed class Received<T>
    {
        /// <summary>
        /// Handler adds from whichever thread raises the event, while the test thread blocks in
        /// TryTake.
        /// </summary>
        private readonly BlockingCollection<CommonResultEventArgs<T>> _Args = new BlockingCollection<CommonResultEventArgs<T>>();

        public void Handler(object sender, CommonResultEventArgs<T> e)
        {
            _Args.Add(e);
        }

        /// <summary>
        /// 次の引数（来なければ失敗）
        /// </summary>
        public CommonResultEventArgs<T> Next()
        {
            // Takes the oldest queued argument, waiting up to 10 seconds. A timeout fails the
            // assertion.
            Assert.True(_Args.TryTake(out var e, 10000), "イベント待ちタイムアウト: " + typeof(T).Name);
            return e;
        }

        /// <summary>
        /// milliseconds の間、何も来ないこと
        /// </summary>
        public void None(int milliseconds = 1000)
        {
            // Any argument that is queued or that arrives within the window fails the test. A
            // value of 0 checks only what is already queued.
            Assert.False(_Args.TryTake(out _, milliseconds), "想定外のイベント: " + typeof(T).Name);
        }
    }
}
