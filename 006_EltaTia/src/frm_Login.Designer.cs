namespace EltaTia
{
    partial class frm_Login
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frm_Login));
            this.progressData = new System.Windows.Forms.ProgressBar();
            this.paProcess = new System.Windows.Forms.Panel();
            this.lblDescribe = new System.Windows.Forms.Label();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.tabControl_certSelect = new System.Windows.Forms.TabControl();
            this.certTab_Pwd = new System.Windows.Forms.TabPage();
            this.cheCertPhoneEmailRemPwd = new System.Windows.Forms.CheckBox();
            this.chbCertPhoneEmailAutoStart = new System.Windows.Forms.CheckBox();
            this.cmbCertPhoneEmail = new System.Windows.Forms.ComboBox();
            this.txtCertPhoneEmailPwd = new System.Windows.Forms.TextBox();
            this.certTab_Sms = new System.Windows.Forms.TabPage();
            this.btnGetVCode = new System.Windows.Forms.Button();
            this.cmbCertPhone = new System.Windows.Forms.ComboBox();
            this.txtCertPhoneVCode = new System.Windows.Forms.TextBox();
            this.btnCertCancle = new System.Windows.Forms.Button();
            this.btnCertLogin = new System.Windows.Forms.Button();
            this.paProcess.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.tabControl_certSelect.SuspendLayout();
            this.certTab_Pwd.SuspendLayout();
            this.certTab_Sms.SuspendLayout();
            this.SuspendLayout();
            // 
            // progressData
            // 
            this.progressData.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.progressData.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.progressData.Location = new System.Drawing.Point(0, 28);
            this.progressData.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.progressData.Name = "progressData";
            this.progressData.Size = new System.Drawing.Size(339, 33);
            this.progressData.TabIndex = 0;
            // 
            // paProcess
            // 
            this.paProcess.BackColor = System.Drawing.Color.Transparent;
            this.paProcess.Controls.Add(this.lblDescribe);
            this.paProcess.Controls.Add(this.progressData);
            this.paProcess.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.paProcess.Location = new System.Drawing.Point(0, 230);
            this.paProcess.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.paProcess.Name = "paProcess";
            this.paProcess.Size = new System.Drawing.Size(339, 61);
            this.paProcess.TabIndex = 31;
            this.paProcess.Visible = false;
            // 
            // lblDescribe
            // 
            this.lblDescribe.AutoSize = true;
            this.lblDescribe.Font = new System.Drawing.Font("宋体", 10.5F);
            this.lblDescribe.ForeColor = System.Drawing.Color.Black;
            this.lblDescribe.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblDescribe.Location = new System.Drawing.Point(13, 11);
            this.lblDescribe.Name = "lblDescribe";
            this.lblDescribe.Size = new System.Drawing.Size(28, 14);
            this.lblDescribe.TabIndex = 11;
            this.lblDescribe.Text = "...";
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(0, 0);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.tabControl_certSelect);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.splitContainer1.Panel2.Controls.Add(this.btnCertCancle);
            this.splitContainer1.Panel2.Controls.Add(this.btnCertLogin);
            this.splitContainer1.Size = new System.Drawing.Size(339, 230);
            this.splitContainer1.SplitterDistance = 174;
            this.splitContainer1.SplitterWidth = 6;
            this.splitContainer1.TabIndex = 32;
            // 
            // tabControl_certSelect
            // 
            this.tabControl_certSelect.Controls.Add(this.certTab_Pwd);
            this.tabControl_certSelect.Controls.Add(this.certTab_Sms);
            this.tabControl_certSelect.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl_certSelect.Location = new System.Drawing.Point(0, 0);
            this.tabControl_certSelect.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.tabControl_certSelect.Name = "tabControl_certSelect";
            this.tabControl_certSelect.SelectedIndex = 0;
            this.tabControl_certSelect.Size = new System.Drawing.Size(339, 174);
            this.tabControl_certSelect.TabIndex = 1;
            // 
            // certTab_Pwd
            // 
            this.certTab_Pwd.Controls.Add(this.cheCertPhoneEmailRemPwd);
            this.certTab_Pwd.Controls.Add(this.chbCertPhoneEmailAutoStart);
            this.certTab_Pwd.Controls.Add(this.cmbCertPhoneEmail);
            this.certTab_Pwd.Controls.Add(this.txtCertPhoneEmailPwd);
            this.certTab_Pwd.Location = new System.Drawing.Point(4, 26);
            this.certTab_Pwd.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.certTab_Pwd.Name = "certTab_Pwd";
            this.certTab_Pwd.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.certTab_Pwd.Size = new System.Drawing.Size(331, 144);
            this.certTab_Pwd.TabIndex = 0;
            this.certTab_Pwd.Tag = "PhoneEmailCertLogin";
            this.certTab_Pwd.Text = "密码登录";
            this.certTab_Pwd.UseVisualStyleBackColor = true;
            // 
            // cheCertPhoneEmailRemPwd
            // 
            this.cheCertPhoneEmailRemPwd.AutoSize = true;
            this.cheCertPhoneEmailRemPwd.Location = new System.Drawing.Point(237, 104);
            this.cheCertPhoneEmailRemPwd.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.cheCertPhoneEmailRemPwd.Name = "cheCertPhoneEmailRemPwd";
            this.cheCertPhoneEmailRemPwd.Size = new System.Drawing.Size(75, 21);
            this.cheCertPhoneEmailRemPwd.TabIndex = 7;
            this.cheCertPhoneEmailRemPwd.Text = "记住密码";
            this.cheCertPhoneEmailRemPwd.UseVisualStyleBackColor = true;
            this.cheCertPhoneEmailRemPwd.CheckedChanged += new System.EventHandler(this.cheCertPhoneEmailRemPwd_CheckedChanged);
            // 
            // chbCertPhoneEmailAutoStart
            // 
            this.chbCertPhoneEmailAutoStart.AutoSize = true;
            this.chbCertPhoneEmailAutoStart.Location = new System.Drawing.Point(12, 104);
            this.chbCertPhoneEmailAutoStart.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.chbCertPhoneEmailAutoStart.Name = "chbCertPhoneEmailAutoStart";
            this.chbCertPhoneEmailAutoStart.Size = new System.Drawing.Size(75, 21);
            this.chbCertPhoneEmailAutoStart.TabIndex = 6;
            this.chbCertPhoneEmailAutoStart.Text = "开机自启";
            this.chbCertPhoneEmailAutoStart.UseVisualStyleBackColor = true;
            this.chbCertPhoneEmailAutoStart.CheckedChanged += new System.EventHandler(this.chbCertPhoneEmailAutoStart_CheckedChanged);
            // 
            // cmbCertPhoneEmail
            // 
            this.cmbCertPhoneEmail.FormattingEnabled = true;
            this.cmbCertPhoneEmail.Location = new System.Drawing.Point(24, 22);
            this.cmbCertPhoneEmail.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.cmbCertPhoneEmail.Name = "cmbCertPhoneEmail";
            this.cmbCertPhoneEmail.Size = new System.Drawing.Size(266, 25);
            this.cmbCertPhoneEmail.TabIndex = 9;
            this.cmbCertPhoneEmail.Tag = "0";
            this.cmbCertPhoneEmail.SelectedValueChanged += new System.EventHandler(this.cmbCertPhoneEmail_SelectedValueChanged);
            // 
            // txtCertPhoneEmailPwd
            // 
            this.txtCertPhoneEmailPwd.Location = new System.Drawing.Point(24, 64);
            this.txtCertPhoneEmailPwd.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtCertPhoneEmailPwd.Name = "txtCertPhoneEmailPwd";
            this.txtCertPhoneEmailPwd.PasswordChar = '*';
            this.txtCertPhoneEmailPwd.Size = new System.Drawing.Size(266, 23);
            this.txtCertPhoneEmailPwd.TabIndex = 10;
            this.txtCertPhoneEmailPwd.Tag = "1";
            // 
            // certTab_Sms
            // 
            this.certTab_Sms.Controls.Add(this.btnGetVCode);
            this.certTab_Sms.Controls.Add(this.cmbCertPhone);
            this.certTab_Sms.Controls.Add(this.txtCertPhoneVCode);
            this.certTab_Sms.Location = new System.Drawing.Point(4, 26);
            this.certTab_Sms.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.certTab_Sms.Name = "certTab_Sms";
            this.certTab_Sms.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.certTab_Sms.Size = new System.Drawing.Size(331, 144);
            this.certTab_Sms.TabIndex = 1;
            this.certTab_Sms.Tag = "PhoneVCodeCertLogin";
            this.certTab_Sms.Text = "短信登录";
            this.certTab_Sms.UseVisualStyleBackColor = true;
            // 
            // btnGetVCode
            // 
            this.btnGetVCode.Location = new System.Drawing.Point(203, 75);
            this.btnGetVCode.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnGetVCode.Name = "btnGetVCode";
            this.btnGetVCode.Size = new System.Drawing.Size(87, 30);
            this.btnGetVCode.TabIndex = 15;
            this.btnGetVCode.Text = "获取验证码";
            this.btnGetVCode.UseVisualStyleBackColor = true;
            this.btnGetVCode.Click += new System.EventHandler(this.btnGetVCode_Click);
            // 
            // cmbCertPhone
            // 
            this.cmbCertPhone.FormattingEnabled = true;
            this.cmbCertPhone.Location = new System.Drawing.Point(24, 22);
            this.cmbCertPhone.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.cmbCertPhone.Name = "cmbCertPhone";
            this.cmbCertPhone.Size = new System.Drawing.Size(266, 25);
            this.cmbCertPhone.TabIndex = 13;
            this.cmbCertPhone.Tag = "0";
            // 
            // txtCertPhoneVCode
            // 
            this.txtCertPhoneVCode.Location = new System.Drawing.Point(24, 82);
            this.txtCertPhoneVCode.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.txtCertPhoneVCode.Name = "txtCertPhoneVCode";
            this.txtCertPhoneVCode.PasswordChar = '*';
            this.txtCertPhoneVCode.Size = new System.Drawing.Size(167, 23);
            this.txtCertPhoneVCode.TabIndex = 14;
            this.txtCertPhoneVCode.Tag = "1";
            // 
            // btnCertCancle
            // 
            this.btnCertCancle.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCertCancle.Location = new System.Drawing.Point(197, 8);
            this.btnCertCancle.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCertCancle.Name = "btnCertCancle";
            this.btnCertCancle.Size = new System.Drawing.Size(90, 30);
            this.btnCertCancle.TabIndex = 7;
            this.btnCertCancle.Text = "取消";
            this.btnCertCancle.UseVisualStyleBackColor = true;
            this.btnCertCancle.Click += new System.EventHandler(this.btnCertCancle_Click);
            // 
            // btnCertLogin
            // 
            this.btnCertLogin.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.btnCertLogin.Location = new System.Drawing.Point(16, 8);
            this.btnCertLogin.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnCertLogin.Name = "btnCertLogin";
            this.btnCertLogin.Size = new System.Drawing.Size(90, 30);
            this.btnCertLogin.TabIndex = 6;
            this.btnCertLogin.Text = "登录";
            this.btnCertLogin.UseVisualStyleBackColor = true;
            this.btnCertLogin.Click += new System.EventHandler(this.btnCertLogin_Click);
            // 
            // frm_Login
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.HighlightText;
            this.ClientSize = new System.Drawing.Size(339, 291);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.paProcess);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frm_Login";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "OPC FENRINIX Server";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frm_Login_FormClosed);
            this.Load += new System.EventHandler(this.frm_Login_Load);
            this.paProcess.ResumeLayout(false);
            this.paProcess.PerformLayout();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.tabControl_certSelect.ResumeLayout(false);
            this.certTab_Pwd.ResumeLayout(false);
            this.certTab_Pwd.PerformLayout();
            this.certTab_Sms.ResumeLayout(false);
            this.certTab_Sms.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        internal System.Windows.Forms.ProgressBar progressData;
        internal System.Windows.Forms.Panel paProcess;
        internal System.Windows.Forms.Label lblDescribe;
        private System.Windows.Forms.SplitContainer splitContainer1;
        internal System.Windows.Forms.TabControl tabControl_certSelect;
        private System.Windows.Forms.TabPage certTab_Pwd;
        internal System.Windows.Forms.CheckBox cheCertPhoneEmailRemPwd;
        private System.Windows.Forms.CheckBox chbCertPhoneEmailAutoStart;
        internal System.Windows.Forms.ComboBox cmbCertPhoneEmail;
        internal System.Windows.Forms.TextBox txtCertPhoneEmailPwd;
        private System.Windows.Forms.TabPage certTab_Sms;
        private System.Windows.Forms.Button btnGetVCode;
        internal System.Windows.Forms.ComboBox cmbCertPhone;
        internal System.Windows.Forms.TextBox txtCertPhoneVCode;
        private System.Windows.Forms.Button btnCertCancle;
        internal System.Windows.Forms.Button btnCertLogin;
    }
}
