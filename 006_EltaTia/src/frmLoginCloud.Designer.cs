using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EltaTia.Internals;
using EltaTia.Login;
using EltaTia.Utils;

namespace EltaTia
{
    public partial class frmLoginCloud : Form
    {
        private const int PROCESS_HEIGHT = 48;
        private readonly Tuple<int, string, string> loginParam;
        private int orginalHeight;
        #region login

        #region Event

        private void frmLoginCloud_Load(object sender, EventArgs e)
        {
            configHelper = new Configurations.ConfigHelper();
            UIinit();

            var config = configHelper.GetConfigCoreAsync();
            if (loginParam != null)
            {
                chbAutoStart.Checked = true;
                chbRemPwd.Checked = true;
                var baseLogin = Activator.CreateInstance(typeof(CloudUserPwdLogin), this) as BaseLogin;

                if (baseLogin != null)
                {
                    this.cmbUserName.Text = loginParam.Item2;
                    this.txtPwd.Text = loginParam.Item3;
                    baseLogin.LoginCloud(new { name = loginParam.Item2, pwd = loginParam.Item3 });
                }
                return;
            }
            var userList = UserBinHelper.Intrance.ReadUsers();
            if (userList != null)
            {
                foreach (var user in userList.Values)
                {
                    if (user.Type == Models.LoginType.UserPwd)
                    {
                        this.cmbUserName.Items.Add(user.Username);
                    }
                }
            }
            if (cmbUserName.Items.Count > 0)
            {
                int index = cmbUserName.FindStringExact(config.LastUser);
                if (index >= 0)
                {
                    cmbUserName.SelectedIndex = index;
                }
                else
                {
                    cmbUserName.SelectedIndex = 0;
                }
            }

            bool rempwd = config.IsPwd;
            if (rempwd == false)
            {
                UserBinHelper.Intrance.Clear(() =>
                {
                    cmbUserName.Items.Clear();
                    cmbUserName.Text = string.Empty;
                    txtPwd.Clear();
                });
            }

            bool isauto = config.IsAuto;
            string lastuser = config.LastUser;
            var lastLoginType = config.LastLoginType;
            chbAutoStart.Checked = isauto;
            chbRemPwd.Checked = rempwd;
            if (isauto && lastuser != "" && cmbUserName.Items.Count > 0)
            {
                cmbUserName.SelectedIndex = cmbUserName.FindStringExact(lastuser);
                if (cmbUserName.FindStringExact(lastuser) < 0)
                {
                    cmbUserName.Text = lastuser;
                }
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "autoLogin!!!!" + lastuser, null));
                btnLogin_Click(null, null); //调用登陆
            }
        }
        #endregion
        #endregion

        private void btnLogin_Click(object sender, EventArgs e)
        {
            var baseLogin = Activator.CreateInstance(typeof(CloudUserPwdLogin), this) as BaseLogin;
            if (baseLogin != null)
            {
                baseLogin.LoginCloud(null);
            }
        }

        private void UIinit()
        {
            var config = configHelper.GetConfigCoreAsync();

            CusControl.TextBoxTool.SetWatermark(txtPwd, "密码");
            CusControl.TextBoxTool.SetWatermark(cmbUserName, "用户名");
            if (config.customTitle != "")
            {
                fenrinixCommon.formTitle = config.customTitle;
            }
            var iconPath = Path.Combine(Application.StartupPath, "logo.ico");
            if (File.Exists(iconPath))
            {
                this.Icon = new Icon(iconPath);
            }
            this.Text = fenrinixCommon.formTitle + " V" + Application.ProductVersion;
            SerilogWrapper.instance.LogThread = new Thread(SerilogWrapper.instance.recordLog);
            SerilogWrapper.instance.LogThread.IsBackground = true;
            SerilogWrapper.instance.LogThread.Start();
        }

        internal void SetProcessHeight(bool reset = true)
        {
            if (reset)
            {
                this.Height = orginalHeight;
                return;
            }
            this.Height = orginalHeight + PROCESS_HEIGHT;
        }
        internal void SetProgressData(int value)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() =>
                {
                    this.progressData.Value = value;
                    this.lblDescribe.Text = "登录中... " + value.ToString() + "%";
                }));
                return;
            }
            this.progressData.Value = value;
            this.lblDescribe.Text = "登录中... " + value.ToString() + "%";
        }

        private void AutoStart(bool isAuto = true, bool showinfo = true)
        {
            try
            {
                if (isAuto)
                {
                    string Startfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Application.ProductName + ".vbs");
                    StringBuilder strText = new StringBuilder();
                    strText.AppendLine("Set ws = createobject(\"wscript.shell\")");
                    string path = Application.ExecutablePath.Replace('/', '\\');
                    strText.AppendLine("ws.run \"\"\"" + path + "\"\"\"");
                    File.WriteAllText(Startfile, strText.ToString(), Encoding.Default);
                }
                else
                {
                    string Startfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Application.ProductName + ".vbs");
                    if (File.Exists(Startfile))
                    {
                        File.Delete(Startfile);
                    }
                }

            }
            catch (Exception)
            {
                if (showinfo)
                {
                    MessageBox.Show("您需要管理员权限修改", fenrinixCommon.formTitle + "提示");
                }


            }
        }

        private void chbAutoStart_CheckedChanged(object sender, EventArgs e)
        {
            if ((sender as CheckBox).Checked)
            {
                AutoStart(true);
                return;
            }
            AutoStart(false);

        }

        private void btnCancle_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        private void chbRemPwd_CheckedChanged(object sender, EventArgs e)
        {
            if (!chbRemPwd.Checked)
            {
                UserBinHelper.Intrance.Clear(() =>
                {
                    cmbUserName.Items.Clear();
                    cmbUserName.Text = string.Empty;
                    txtPwd.Clear();
                });
            }
        }

        public bool ErrorFlag = true;

        private void frmLoginCloud_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                if (!this.ErrorFlag)
                {
                    var username = GlobalHelper.userName;
                    configHelper.SaveLoginConfigAsync(this.chbAutoStart.Checked, chbRemPwd.Checked, username, "1");
                }
                new Thread(() =>
                {
                    if (this.ErrorFlag)
                    {
                        // 退出 则停止opc server
                        if (frmMain.osi != null)
                        {
                            frmMain.osi.StopOpcServer();
                            fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "frm_Login_FormClosed----停止OPC", null));
                        }
                        Environment.Exit(0);
                    }
                })
                { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "frm_Login_FormClosed:", ex));
            }
        }

        private void cmbUserName_SelectedValueChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(cmbUserName.Text))
            {
                var user = UserBinHelper.Intrance.ReadUser(cmbUserName.Text, Models.LoginType.UserPwd);
                if (user != null)
                {
                    txtPwd.Text = user.Password;
                }
            }
        }
    }
}
