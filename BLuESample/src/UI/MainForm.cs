/*
 * A form that starts and stops a linkage through ApLinkageManager in push or request mode, shows
 * whether a linkage is active, and logs device status and measurement events. A linkage counts as
 * active whenever the manager's LinkageNo is non-empty, and SetControlEnabled derives every
 * control state from that number and the mode radio buttons. Event handlers are attached only
 * after a successful start and detached only after a successful stop. The handlers run their work
 * on thread-pool tasks and marshal UI updates back with Invoke. Log text builds up in one
 * StringBuilder that is shared under a lock and redrawn in full on every append.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Threading.Tasks;

using BLuELinkageBase.Common;
using BLuELinkageBase.Main;
using Common;

namespace BLuESample.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// This is the single manager for the form's lifetime, and every button checks its
        /// LinkageNo to decide what to do.
        /// </summary>
        private ApLinkageManager _LinkageManager;

        /// <summary>
        /// Holds the accumulated log text; handler tasks and the UI thread both touch it, so every
        /// access locks on this object.
        /// </summary>
        private StringBuilder _Message = new StringBuilder();

        #region "コンストラクタ"

        public MainForm()
        {
            this.InitializeComponent();

            // The manager is created before SetControlEnabled runs, because that method reads the
            // manager's LinkageNo.
            _LinkageManager = ApLinkageManager.Create(null);

            // With no linkage number yet, this shows the form as unlinked, enables the mode and
            // name inputs, and disables the request button.
            this.SetControlEnabled();
        }

        #endregion

        #region "ボタンクリック"

        private void btnLink_Click(object sender, EventArgs e)
        {
            try
            {
                // One button toggles the linkage: an empty linkage number means start, and any
                // other value means stop.
                if (string.IsNullOrEmpty(_LinkageManager.LinkageNo))
                {
                    var mode = LinkageMode.Push;
                    // Neither radio button is checked at startup, so push mode is used unless
                    // Request has been checked.
                    if (this.radRequest.Checked) mode = LinkageMode.Request;

                    var result = _LinkageManager.StartLinkage(mode, this.txtApName.Text, null);

                    if (result.Result == ResultStatus.Success)
                    {
                        // Each handler is removed before it is added so that it is never attached
                        // twice, which would log every event twice.
                        _LinkageManager.ChangeLinkage -= this.OnChangeLinkage;
                        _LinkageManager.ChangeLinkage += this.OnChangeLinkage;

                        _LinkageManager.ChangeStatus -= this.OnChangeStatus;
                        _LinkageManager.ChangeStatus += this.OnChangeStatus;

                        _LinkageManager.PushValue -= this.OnPushValue;
                        _LinkageManager.PushValue += this.OnPushValue;

                        this.SetControlEnabled();
                    }
                    else
                    {
                        // On failure no handlers are attached and the controls keep their previous
                        // state; only the error code from the result is shown.
                        MessageBox.Show(string.Format("連携開始失敗\r\nエラーコード {0}", result.ErrorCode));
                    }
                }
                else
                {
                    var result = _LinkageManager.StopLinkage();

                    if (result.Result == ResultStatus.Success)
                    {
                        // Handlers are detached only when the stop succeeds; if it fails they stay
                        // attached.
                        _LinkageManager.ChangeLinkage -= this.OnChangeLinkage;
                        _LinkageManager.ChangeStatus -= this.OnChangeStatus;
                        _LinkageManager.PushValue -= this.OnPushValue;

                        this.SetControlEnabled();
                    }
                    else
                    {
                        MessageBox.Show(string.Format("連携終了失敗\r\nエラーコード {0}", result.ErrorCode));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by the manager is shown in a message box instead of
                // escaping the click handler.
                MessageBox.Show(ex.Message);
            }
        }

        private void btnRequest_Click(object sender, EventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(_LinkageManager.LinkageNo))
                {
                    // The button stays disabled until OnPushValue or OnChangeLinkage calls
                    // SetControlEnabled, which re-enables it while linked in request mode. If
                    // RequestValue throws, the button also stays disabled until then.
                    this.btnRequest.Enabled = false;

                    _LinkageManager.RequestValue();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void btnClear_Click(object sender, EventArgs e)
        {
            lock (_Message)
            {
                _Message.Clear();
            }

            this.txtMessage.Text = string.Empty;
        }

        #endregion

        #region "コントロール状態制御"

        /// <summary>
        /// コントロールの使用可能状態を設定します。
        /// </summary>
        private void SetControlEnabled()
        {
            if (string.IsNullOrEmpty(_LinkageManager.LinkageNo))
            {
                this.lblLink.Text = "未連携";
                this.lblLink.BackColor = System.Drawing.Color.LightGray;

                this.grpMode.Enabled = true;
                this.txtApName.Enabled = true;
                this.btnRequest.Enabled = false;
            }
            else
            {
                // While linked, the mode radios are disabled, so the colour chosen below matches
                // the mode the linkage was started with.
                this.lblLink.Text = "連携番号 " + _LinkageManager.LinkageNo;

                if (this.radRequest.Checked)
                    this.lblLink.BackColor = System.Drawing.Color.LightPink;
                else
                    this.lblLink.BackColor = System.Drawing.Color.LightGreen;

                this.grpMode.Enabled = false;
                this.txtApName.Enabled = false;

                // In push mode the request button is not touched here, so it stays disabled from
                // the unlinked state.
                if (this.radRequest.Checked)
                    this.btnRequest.Enabled = true;
            }
        }

        #endregion

        #region "連携イベント"

        /// <summary>
        /// デバイス状態をログ文字列にして返します。
        /// </summary>
        private string GetDeviceString(List<Dictionary<string, string>> deviceList)
        {
            // Each device dictionary becomes six lines, and a missing key prints empty brackets.
            // For example, a device holding only Ln=1 logs "Ln[1]" followed by "Model[]" and four
            // more empty fields. A null list yields only the header line.
            var msg = new StringBuilder();

            msg.AppendLine("状態変更イベント発生");
            if (deviceList != null)
            {
                foreach (var device in deviceList)
                {
                    msg.AppendLine("Ln[" + (device.ContainsKey("Ln") ? device["Ln"] : string.Empty) + "]");
                    msg.AppendLine("Model[" + (device.ContainsKey("Model") ? device["Model"] : string.Empty) + "]");
                    msg.AppendLine("Serial[" + (device.ContainsKey("Serial") ? device["Serial"] : string.Empty) + "]");
                    msg.AppendLine("UniqueNo[" + (device.ContainsKey("UniqueNo") ? device["UniqueNo"] : string.Empty) + "]");
                    msg.AppendLine("Kind[" + (device.ContainsKey("Kind") ? device["Kind"] : string.Empty) + "]");
                    msg.AppendLine("Calibration[" + (device.ContainsKey("Calibration") ? device["Calibration"] : string.Empty) + "]");
                }
            }

            return msg.ToString();
        }

        /// <summary>
        /// 値オブジェクトをログ文字列にして返します。
        /// </summary>
        private string GetValueObjectString(List<ValueObjectEx> objList)
        {
            var msg = new StringBuilder();

            msg.AppendLine("測定値押込イベント発生");
            if (objList != null)
            {
                foreach (var obj in objList)
                {
                    // Each value object yields five lines plus one more line per ExtraData entry.
                    msg.AppendLine(string.Format("Ln[{0}] Model[{1}] Serial[{2}] UniqueNo[{3}]", 
                        obj.Ln, obj.Model, obj.Serial, obj.UniqueNo));
                    msg.AppendLine("Label[" + obj.Label + "]");
                    msg.AppendLine(string.Format("Value[{0}] AuxUnit[{1}] Unit[{2}]", obj.Value, obj.AuxUnit, obj.Unit));
                    msg.AppendLine("Function[" + obj.Function + "]");
                    msg.AppendLine("Timestamp[" + obj.Timestamp + "]");
                    foreach (var extra in obj.ExtraData)
                    {
                        msg.AppendLine(string.Format("Key[{0}]  Value[{1}]", extra.Key, extra.Value));
                    }
                }
            }

            return msg.ToString();
        }

        /// <summary>
        /// メッセージテキストボックスにメッセージを追加します。
        /// </summary>
        private void AppendMessage(string str)
        {
            // The lock keeps appends from concurrent handler tasks and the clear button from
            // interleaving. The whole buffer is re-rendered each time, and Invoke waits for the UI
            // thread to do it; the lock is not held while waiting, since the UI thread takes it too.
            lock (_Message)
            {
                _Message.AppendLine(str);
            }

            this.Invoke(new Action(() =>
            {
                lock (_Message)
                {
                    this.txtMessage.Text = _Message.ToString();
                }
            }));
        }

        /// <summary>
        /// 連携開始/終了イベント
        /// </summary>
        private void OnChangeLinkage(object sender, CommonResultEventArgs<bool> args)
        {
            // The handler starts a task and returns at once, so the manager's event call never
            // waits for the UI thread to refresh the controls.
            Task.Factory.StartNew(() =>
            {
                this.Invoke(new Action(() =>
                {
                    this.SetControlEnabled();
                }));
            });
        }

        /// <summary>
        /// 状態変更イベント
        /// </summary>
        private void OnChangeStatus(object sender, CommonResultEventArgs<List<Dictionary<string, string>>> args)
        {
            Task.Factory.StartNew(() =>
            {
                // The device list in args.Result may be null, in which case only the header line
                // is logged.
                this.AppendMessage(this.GetDeviceString(args.Result));
            });
        }

        /// <summary>
        /// 測定値押込イベント
        /// </summary>
        private void OnPushValue(object sender, CommonResultEventArgs<List<ValueObjectEx>> args)
        {
            Task.Factory.StartNew(() =>
            {
                // A null or empty error code is treated as success; otherwise only the code is
                // logged and Result is ignored.
                if (string.IsNullOrEmpty(args.ErrorCode))
                {
                    this.AppendMessage(this.GetValueObjectString(args.Result));
                }
                else
                {
                    this.AppendMessage("ErrorCode[" + args.ErrorCode + "]");
                }

                // This runs after the log append, whether the push succeeded or failed, so in
                // request mode the request button is re-enabled either way.
                this.Invoke(new Action(() =>
                {
                    this.SetControlEnabled();
                }));
            });
        }

        #endregion
    }
}
