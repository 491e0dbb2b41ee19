namespace BLuESample.UI {
    partial class MainForm {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージド リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.grpMode = new System.Windows.Forms.GroupBox();
            this.radPush = new System.Windows.Forms.RadioButton();
            this.radRequest = new System.Windows.Forms.RadioButton();
            this.lblApName = new System.Windows.Forms.Label();
            this.txtApName = new System.Windows.Forms.TextBox();
            this.btnLink = new System.Windows.Forms.Button();
            this.lblLink = new System.Windows.Forms.Label();
            this.btnRequest = new System.Windows.Forms.Button();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.btnClear = new System.Windows.Forms.Button();
            this.grpMode.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpMode
            // 
            this.grpMode.Controls.Add(this.radPush);
            this.grpMode.Controls.Add(this.radRequest);
            this.grpMode.Location = new System.Drawing.Point(8, 8);
            this.grpMode.Name = "grpMode";
            this.grpMode.Size = new System.Drawing.Size(176, 96);
            this.grpMode.TabIndex = 0;
            this.grpMode.TabStop = false;
            this.grpMode.Text = "モード";
            // 
            // radPush
            // 
            this.radPush.AutoSize = true;
            this.radPush.Location = new System.Drawing.Point(16, 24);
            this.radPush.Name = "radPush";
            this.radPush.Size = new System.Drawing.Size(118, 25);
            this.radPush.TabIndex = 0;
            this.radPush.TabStop = true;
            this.radPush.Text = "押込モード";
            this.radPush.UseVisualStyleBackColor = true;
            // 
            // radRequest
            // 
            this.radRequest.AutoSize = true;
            this.radRequest.Location = new System.Drawing.Point(16, 56);
            this.radRequest.Name = "radRequest";
            this.radRequest.Size = new System.Drawing.Size(118, 25);
            this.radRequest.TabIndex = 1;
            this.radRequest.TabStop = true;
            this.radRequest.Text = "要求モード";
            this.radRequest.UseVisualStyleBackColor = true;
            // 
            // lblApName
            // 
            this.lblApName.AutoSize = true;
            this.lblApName.Location = new System.Drawing.Point(8, 112);
            this.lblApName.Name = "lblApName";
            this.lblApName.Size = new System.Drawing.Size(96, 21);
            this.lblApName.TabIndex = 1;
            this.lblApName.Text = "アプリ名称";
            // 
            // txtApName
            // 
            this.txtApName.Location = new System.Drawing.Point(112, 112);
            this.txtApName.Name = "txtApName";
            this.txtApName.Size = new System.Drawing.Size(72, 28);
            this.txtApName.TabIndex = 2;
            this.txtApName.Text = "XXX";
            // 
            // btnLink
            // 
            this.btnLink.Location = new System.Drawing.Point(8, 200);
            this.btnLink.Name = "btnLink";
            this.btnLink.Size = new System.Drawing.Size(176, 40);
            this.btnLink.TabIndex = 5;
            this.btnLink.Text = "連携開始/終了";
            this.btnLink.UseVisualStyleBackColor = true;
            this.btnLink.Click += new System.EventHandler(this.btnLink_Click);
            // 
            // lblLink
            // 
            this.lblLink.Location = new System.Drawing.Point(8, 256);
            this.lblLink.Name = "lblLink";
            this.lblLink.Size = new System.Drawing.Size(176, 32);
            this.lblLink.TabIndex = 6;
            this.lblLink.Text = "未連携";
            this.lblLink.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnRequest
            // 
            this.btnRequest.Location = new System.Drawing.Point(8, 320);
            this.btnRequest.Name = "btnRequest";
            this.btnRequest.Size = new System.Drawing.Size(176, 40);
            this.btnRequest.TabIndex = 7;
            this.btnRequest.Text = "測定値要求";
            this.btnRequest.UseVisualStyleBackColor = true;
            this.btnRequest.Click += new System.EventHandler(this.btnRequest_Click);
            // 
            // txtMessage
            // 
            this.txtMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMessage.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.txtMessage.Location = new System.Drawing.Point(200, 8);
            this.txtMessage.Multiline = true;
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.ReadOnly = true;
            this.txtMessage.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtMessage.Size = new System.Drawing.Size(408, 576);
            this.txtMessage.TabIndex = 8;
            // 
            // btnClear
            // 
            this.btnClear.Location = new System.Drawing.Point(88, 544);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(96, 40);
            this.btnClear.TabIndex = 9;
            this.btnClear.Text = "クリア";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 21F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 601);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.btnRequest);
            this.Controls.Add(this.lblLink);
            this.Controls.Add(this.btnLink);
            this.Controls.Add(this.txtApName);
            this.Controls.Add(this.lblApName);
            this.Controls.Add(this.grpMode);
            this.Font = new System.Drawing.Font("MS UI Gothic", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.Margin = new System.Windows.Forms.Padding(6, 5, 6, 5);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "BLuEサンプル";
            this.grpMode.ResumeLayout(false);
            this.grpMode.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox grpMode;
        private System.Windows.Forms.RadioButton radPush;
        private System.Windows.Forms.RadioButton radRequest;
        private System.Windows.Forms.Label lblApName;
        private System.Windows.Forms.TextBox txtApName;
        private System.Windows.Forms.Button btnLink;
        private System.Windows.Forms.Label lblLink;
        private System.Windows.Forms.Button btnRequest;
        private System.Windows.Forms.TextBox txtMessage;
        private System.Windows.Forms.Button btnClear;
    }
}
