/*
 * Builds the cloud login form: username and password fields, auto-start and remember-password
 * boxes, login and cancel buttons, and a hidden progress panel at the bottom. The constructor
 * saves a base height so SetProcessHeight can grow or shrink the window. InitializeComponent hooks
 * up the handlers of this partial class.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EltaTia.Configurations;
using EltaTia.Utils;

namespace EltaTia
{
    public partial class frmLoginCloud : Form
    {
        public frmLoginCloud(Tuple<int, string, string> loginParam)
        {
            InitializeComponent();
            // This must come after InitializeComponent so Height holds the designed size. Taking
            // away PROCESS_HEIGHT gives the height with the progress area hidden.
            orginalHeight = this.Height - PROCESS_HEIGHT;
            // Columns are added only to an empty table, so building the form again adds no
            // duplicates.
            if (fenrinixCommon.dtDeviceInfo.Columns.Count < 1)
            {
                fenrinixCommon.dtDeviceInfo.Columns.Add("deviceId", typeof(string));
                fenrinixCommon.dtDeviceInfo.Columns.Add("name", typeof(string));
                fenrinixCommon.dtDeviceInfo.Columns.Add("onlineStatus", typeof(string));
            }
            // The default reset=true shrinks the form to the base height.
            this.SetProcessHeight();
            // When this is non-null, the Load handler fills in the credentials and logs in at
            // once.
            this.loginParam = loginParam;
        }
        #region 变量
        private ConfigHelper configHelper;
        private System.ComponentModel.IContainer components = null;
        internal System.Windows.Forms.GroupBox groupBox1;
        internal System.Windows.Forms.ComboBox cmbUserName;
        internal System.Windows.Forms.CheckBox chbRemPwd;
        private System.Windows.Forms.CheckBox chbAutoStart;
        internal System.Windows.Forms.TextBox txtPwd;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        internal System.Windows.Forms.Panel paProcess;
        internal System.Windows.Forms.Label lblDescribe;
        internal System.Windows.Forms.ProgressBar progressData;
        private System.Windows.Forms.Button btnCancle;
        internal System.Windows.Forms.Button btnLogin;
        #endregion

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmLoginCloud));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.cmbUserName = new System.Windows.Forms.ComboBox();
            this.chbRemPwd = new System.Windows.Forms.CheckBox();
            this.chbAutoStart = new System.Windows.Forms.CheckBox();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.paProcess = new System.Windows.Forms.Panel();
            this.lblDescribe = new System.Windows.Forms.Label();
            this.progressData = new System.Windows.Forms.ProgressBar();
            this.btnCancle = new System.Windows.Forms.Button();
            this.btnLogin = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.paProcess.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.cmbUserName);
            this.groupBox1.Controls.Add(this.chbRemPwd);
            this.groupBox1.Controls.Add(this.chbAutoStart);
            this.groupBox1.Controls.Add(this.txtPwd);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 6);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(302, 138);
            this.groupBox1.TabIndex = 31;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "登录";
            // 
            // cmbUserName
            // 
            this.cmbUserName.FormattingEnabled = true;
            this.cmbUserName.Location = new System.Drawing.Point(85, 34);
            this.cmbUserName.Name = "cmbUserName";
            this.cmbUserName.Size = new System.Drawing.Size(169, 25);
            this.cmbUserName.TabIndex = 5;
            this.cmbUserName.Tag = "0";
            this.cmbUserName.SelectedValueChanged += cmbUserName_SelectedValueChanged;
            // 
            // chbRemPwd
            // 
            this.chbRemPwd.AutoSize = true;
            this.chbRemPwd.Location = new System.Drawing.Point(210, 105);
            this.chbRemPwd.Name = "chbRemPwd";
            this.chbRemPwd.Size = new System.Drawing.Size(75, 21);
            this.chbRemPwd.TabIndex = 4;
            this.chbRemPwd.Text = "记住密码";
            this.chbRemPwd.UseVisualStyleBackColor = true;
            this.chbRemPwd.CheckedChanged += new System.EventHandler(this.chbRemPwd_CheckedChanged);
            // 
            // chbAutoStart
            // 
            this.chbAutoStart.AutoSize = true;
            this.chbAutoStart.Location = new System.Drawing.Point(15, 105);
            this.chbAutoStart.Name = "chbAutoStart";
            this.chbAutoStart.Size = new System.Drawing.Size(75, 21);
            this.chbAutoStart.TabIndex = 1;
            this.chbAutoStart.Text = "开机自启";
            this.chbAutoStart.UseVisualStyleBackColor = true;
            this.chbAutoStart.CheckedChanged += new System.EventHandler(this.chbAutoStart_CheckedChanged);
            // 
            // txtPwd
            // 
            this.txtPwd.Location = new System.Drawing.Point(85, 69);
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.PasswordChar = '*';
            this.txtPwd.Size = new System.Drawing.Size(169, 23);
            this.txtPwd.TabIndex = 6;
            this.txtPwd.Tag = "1";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(26, 72);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(44, 17);
            this.label2.TabIndex = 2;
            this.label2.Text = "密码：";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(26, 34);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 17);
            this.label1.TabIndex = 0;
            this.label1.Text = "用户名：";
            // 
            // paProcess
            // 
            this.paProcess.BackColor = System.Drawing.Color.Transparent;
            this.paProcess.Controls.Add(this.lblDescribe);
            this.paProcess.Controls.Add(this.progressData);
            this.paProcess.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.paProcess.Location = new System.Drawing.Point(0, 184);
            this.paProcess.Name = "paProcess";
            this.paProcess.Size = new System.Drawing.Size(338, 60);
            this.paProcess.TabIndex = 34;
            this.paProcess.Visible = false;
            // 
            // lblDescribe
            // 
            this.lblDescribe.AutoSize = true;
            this.lblDescribe.Font = new System.Drawing.Font("宋体", 10.5F);
            this.lblDescribe.ForeColor = System.Drawing.Color.Black;
            this.lblDescribe.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.lblDescribe.Location = new System.Drawing.Point(11, 8);
            this.lblDescribe.Name = "lblDescribe";
            this.lblDescribe.Size = new System.Drawing.Size(28, 14);
            this.lblDescribe.TabIndex = 11;
            this.lblDescribe.Text = "...";
            // 
            // progressData
            // 
            this.progressData.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.progressData.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.progressData.Location = new System.Drawing.Point(0, 37);
            this.progressData.Name = "progressData";
            this.progressData.Size = new System.Drawing.Size(338, 23);
            this.progressData.TabIndex = 0;
            // 
            // btnCancle
            // 
            this.btnCancle.Location = new System.Drawing.Point(197, 150);
            this.btnCancle.Name = "btnCancle";
            this.btnCancle.Size = new System.Drawing.Size(87, 28);
            this.btnCancle.TabIndex = 33;
            this.btnCancle.Text = "取消";
            this.btnCancle.UseVisualStyleBackColor = true;
            this.btnCancle.Click += new System.EventHandler(this.btnCancle_Click);
            // 
            // btnLogin
            // 
            this.btnLogin.Location = new System.Drawing.Point(40, 150);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new System.Drawing.Size(79, 28);
            this.btnLogin.TabIndex = 32;
            this.btnLogin.Text = "登录";
            this.btnLogin.UseVisualStyleBackColor = true;
            this.btnLogin.Click += new System.EventHandler(this.btnLogin_Click);
            // 
            // frmLoginCloud
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(338, 244);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.paProcess);
            this.Controls.Add(this.btnCancle);
            this.Controls.Add(this.btnLogin);
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmLoginCloud";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "OPC FENRINIX Server";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.frmLoginCloud_FormClosed);
            this.Load += new System.EventHandler(this.frmLoginCloud_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.paProcess.ResumeLayout(false);
            this.paProcess.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
