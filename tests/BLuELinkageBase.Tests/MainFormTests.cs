/*
 * Drives the sample MainForm against a hub child process by clicking buttons with PerformClick and
 * reading the controls that Find locates by name. The link button first links in push mode. Device
 * and value commands sent to the hub must then appear in the message box, and a second click
 * unlinks. The same button then links and unlinks in request mode.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using BLuESample.UI;
using Xunit;

namespace BLuELinkageBase.Tests
{
    /// <summary>
    /// サンプル画面 (MainForm) とハブのスタンドイン（Xvfb 上で）
    /// </summary>
    public class MainFormTests
    {
        [Fact]
        public void MainForm_LinksShowsValuesAndUnlinks()
        {
            using (var hub = new Hub())
            using (var form = new MainForm())
            {
                form.Show();
                var btnLink = Find<Button>(form, "btnLink");
                var lblLink = Find<Label>(form, "lblLink");
                var txtMessage = Find<TextBox>(form, "txtMessage");

                btnLink.PerformClick();
                // The label already shows linkage number 1 from the fresh hub when PerformClick
                // returns.
                Assert.Equal("連携番号 1", lblLink.Text);

                hub.Send("device 1 SCALE-1 5140 0001 WS 0");
                hub.Send("value 1 weight 12.5 kg");
                Pump(() => txtMessage.Text.Contains("Value[12.5]"));
                Assert.Contains("測定値押込イベント発生", txtMessage.Text);

                Find<Button>(form, "btnClear").PerformClick();
                Assert.Equal(string.Empty, txtMessage.Text);

                btnLink.PerformClick();
                Assert.Equal("未連携", lblLink.Text);

                // 要求モードでは連携中に測定値要求が押せる
                Find<RadioButton>(form, "radRequest").Checked = true;
                btnLink.PerformClick();
                Assert.True(Find<Button>(form, "btnRequest").Enabled);
                btnLink.PerformClick();
            }
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // With searchAllChildren set to true, nested controls are searched too, and the first
            // control with that name is taken.
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>
        /// 条件が満たされるまでメッセージを処理する（ハンドラは画面のスレッドへ Invoke する）
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            var limit = DateTime.Now.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.Now < limit, "画面の更新待ちタイムアウト");
                // The test thread is the form's thread, so the queued Invoke calls run only when
                // DoEvents processes them; otherwise the text would never change while the loop
                // waits.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
