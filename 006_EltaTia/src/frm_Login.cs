/*
 * Drives the login window. The constructor collects every loaded type marked with
 * LoginTypeAttribute into a name-to-type map and shrinks the window. Load then either replays a
 * login passed in by the caller or restores saved users, the checkbox flags and the last tab from
 * config, and may start an automatic login. The login button looks up a handler by the selected
 * tab's Tag, builds it with this form as its only argument and calls Login; the internal
 * SetProgressData and SetProcessHeight are there for such handlers to show progress. On close,
 * ErrorFlag decides between saving the login config and token, or stopping the OPC server and
 * ending the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EltaTia.CloudAPIs;
using EltaTia.Configrations;
using EltaTia.Configurations;
using EltaTia.CusControl;
using EltaTia.Internals;
using EltaTia.Models;
using EltaTia.Utils;

namespace EltaTia
{
    public partial class frm_Login : Form
    {
        /// <summary>
        /// Static, so every instance of this form shares one CertAPI; the verification-code
        /// delegate below calls through it.
        /// </summary>
        private static CertAPI certAPI = new CertAPI();

        //进度条区域高度
        private const int PROCESS_HEIGHT = 48;
        //原高度
        private int orginalHeight;

        /// <summary>
        /// 上一次登录的用户
        /// </summary>
        private readonly Tuple<int, string, string> loginParam;

        /// <summary>
        /// 错误标记
        /// </summary>
        public bool ErrorFlag = true;

        /// <summary>
        /// 登录类型字典
        /// </summary>
        private Dictionary<string, Type> loginType;

        /// <summary>
        /// 配置帮助类
        /// </summary>
        private ConfigHelper configHelper = new ConfigHelper();

        /// <summary>
        /// 验证码发送委托
        /// </summary>
        private Func<string, string> sendVerCodeFunc = phone => certAPI.SendVerCode(phone);

        /// <summary>
        /// loginParam is null for a normal start; when set, Load replays that login instead of
        /// restoring saved settings.
        /// </summary>
        public frm_Login(Tuple<int, string, string> loginParam)
        {
            // Must run first: orginalHeight below is taken from the Height that the designer
            // layout sets.
            InitializeComponent();

            //获取原始高度
            orginalHeight = this.Height - PROCESS_HEIGHT;

            //获取登录验证类型
            InitCertLoginType();

            // dtDeviceInfo is a shared static table, so the columns are added only while it has
            // none; adding the same column names again on a second construction would throw
            // DuplicateNameException.
            if (fenrinixCommon.dtDeviceInfo.Columns.Count < 1)
            {
                fenrinixCommon.dtDeviceInfo.Columns.Add("deviceId", typeof(string));
                fenrinixCommon.dtDeviceInfo.Columns.Add("name", typeof(string));
                fenrinixCommon.dtDeviceInfo.Columns.Add("onlineStatus", typeof(string));
            }

            // With the default reset=true the window drops to orginalHeight, 48 pixels shorter, so
            // the progress area starts out cut off.
            SetProcessHeight();

            this.loginParam = loginParam;
        }

        private void frm_Login_Load(object sender, EventArgs e)
        {
            // Any failure in the steps below is logged and not shown, and the rest of Load is
            // skipped.
            try
            {
                UIinit();

                //获取配置
                var config = configHelper.GetConfigCoreAsync();

                #region 保留以前的设置

                if (loginParam != null)    //如果是因为多用户登录的情况下把上一次登录的用户显示在界面中
                {
                    // Both boxes start unchecked in the designer, so setting them raises their
                    // CheckedChanged handlers; the auto-start one writes the startup script.
                    cheCertPhoneEmailRemPwd.Checked = true;
                    chbCertPhoneEmailAutoStart.Checked = true;

                    // Only Item1 == 0 is replayed, on the password tab; any other value does
                    // nothing here but still returns below.
                    if (loginParam.Item1 == 0)
                    {
                        tabControl_certSelect.SelectedIndex = 0;
                        string loginType = tabControl_certSelect.SelectedTab.Tag as string;

                        if (!this.loginType.ContainsKey(loginType))
                        {
                            throw new Exception("没有登录类型" + loginType);
                        }

                        // The handler type must take this form as its only constructor argument;
                        // "as" yields null if the type is not a BaseLogin, which skips the login.
                        BaseLogin login = Activator.CreateInstance(this.loginType[loginType], new object[] { this }) as BaseLogin;

                        if (login != null)
                        {
                            // Passes the stored name and token as an anonymous object, whereas the
                            // login button passes null.
                            login.Login(new { name = loginParam.Item2, token = loginParam.Item3 });
                        }

                        // FindString matches by prefix and gives -1 when nothing matches. The list
                        // is still empty here because saved users load only below, so this path
                        // normally ends by setting Text.
                        cmbCertPhoneEmail.SelectedIndex = cmbCertPhoneEmail.FindString(loginParam.Item2);
                        if (cmbCertPhoneEmail.FindString(loginParam.Item2) < 0) cmbCertPhoneEmail.Text = loginParam.Item2;
                    }

                    // Returning here skips the saved users, the config flags and auto-login.
                    return;
                }

                //读取配置文件
                Dictionary<string, User> userDice = UserBinHelper.Intrance.ReadUsers();

                if (userDice != null)
                {
                    foreach (var user in userDice.Values)
                    {
                        // Only the two known login types are listed; users of any other type are
                        // ignored.
                        if (user.Type == LoginType.PhoneEmail)
                        {
                            cmbCertPhoneEmail.Items.Add(user.Username);
                        }
                        else if (user.Type == LoginType.PhoneVCode)
                        {
                            cmbCertPhone.Items.Add(user.Username);
                        }
                    }
                }

                if (cmbCertPhoneEmail.Items.Count > 0)
                {
                    // Selecting an item raises SelectedValueChanged, which fills the password from
                    // the stored user; without an exact match for LastUser the first item is
                    // chosen.
                    int index = cmbCertPhoneEmail.FindStringExact(config.LastUser);
                    if (index >= 0)
                    {
                        cmbCertPhoneEmail.SelectedIndex = index;
                    }
                    else
                    {
                        cmbCertPhoneEmail.SelectedIndex = 0;
                    }
                }

                var isPwd = config.IsPwd;
                // With remember-password off, the store is cleared and the list emptied even
                // though it was just filled.
                if (!isPwd)
                {
                    //清除保存的信息
                    UserBinHelper.Intrance.Clear(() =>
                        {
                            cmbCertPhoneEmail.Items.Clear();
                            cmbCertPhoneEmail.Text = string.Empty;
                            txtCertPhoneEmailPwd.Clear();
                        });
                }
                var isAuto = config.IsAuto;
                var lastUser = config.LastUser;
                var lastLoginType = config.LastLoginType;

                if (lastLoginType != "")
                {
                    // LastLoginType holds a tab index as text; a non-numeric value makes int.Parse
                    // throw, which the catch below logs, skipping the remaining steps.
                    tabControl_certSelect.SelectedIndex = int.Parse(lastLoginType);
                }

                // These setters raise CheckedChanged only when the value changes: isPwd false
                // clears the store again, and isAuto true rewrites the startup script.
                cheCertPhoneEmailRemPwd.Checked = isPwd;
                chbCertPhoneEmailAutoStart.Checked = isAuto;

                // Auto-login needs a non-empty list, so with remember-password off (list cleared
                // above) it never starts.
                if (isAuto && lastUser != "" && cmbCertPhoneEmail.Items.Count > 0)
                {
                    cmbCertPhoneEmail.SelectedIndex = cmbCertPhoneEmail.FindStringExact(lastUser);
                    if (cmbCertPhoneEmail.FindStringExact(lastUser) < 0) cmbCertPhoneEmail.Text = lastUser;

                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, $"autoLogin!{lastUser}"));

                    // Null arguments are fine, since the handler reads only the selected tab.
                    btnCertLogin_Click(null, null);
                }

                #endregion
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "frm_Login_Load--", ex));
            }
        }

        /// <summary>
        /// UI初始化
        /// </summary>
        private void UIinit()
        {
            // Reads config on its own, separately from Load.
            var config = configHelper.GetConfigCoreAsync();
            //初始化控件提示信息
            TextBoxTool.SetWatermark(this.txtCertPhoneEmailPwd, "密码");
            TextBoxTool.SetWatermark(this.cmbCertPhoneEmail, "手机号码/邮箱/用户名");
            TextBoxTool.SetWatermark(this.cmbCertPhone, "手机号码");
            TextBoxTool.SetWatermark(this.txtCertPhoneVCode, "验证码");

            //当配置文件里面有值的时候使用配置文件里的值
            if (config.customTitle != "") fenrinixCommon.formTitle = config.customTitle;//自定义标题
            //初始化窗体图标。
            string iconpath = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "logo.ico");
            // A logo.ico next to the executable replaces the designer icon when present.
            if (System.IO.File.Exists(iconpath))
            {
                this.Icon = new Icon(iconpath);
            }
            //初始化窗体标题
            this.Text = fenrinixCommon.formTitle + " V" + System.Windows.Forms.Application.ProductVersion;  //初始化窗体标题。
            // Background thread, so the log writer does not keep the process alive after the forms
            // close.
            SerilogWrapper.instance.LogThread = new Thread(new ParameterizedThreadStart(SerilogWrapper.instance.recordLog)) { IsBackground = true };  //开启日志线程记录日志
            SerilogWrapper.instance.LogThread.Start();
        }

        private void btnCertLogin_Click(object sender, EventArgs e)
        {
            // The Tag is the key, "PhoneEmailCertLogin" or "PhoneVCodeCertLogin", matched against
            // LoginTypeAttribute.Name.
            string loginType = tabControl_certSelect.SelectedTab.Tag as string;

            if (!this.loginType.ContainsKey(loginType))
            {
                // Not caught here when the button is clicked; on the auto-login path, Load's catch
                // logs it.
                throw new Exception("没有登录类型" + loginType);
            }

            BaseLogin login = Activator.CreateInstance(this.loginType[loginType], new object[] { this }) as BaseLogin;

            if (login != null)
            {
                login.Login(null);
            }
        }

        private void btnGetVCode_Click(object sender, EventArgs e)
        {
            string phone = this.cmbCertPhone.Text.Trim();

            // Runs SendVerCode off the UI thread; OnSentVCode is called back on that worker thread
            // when it ends. An empty phone is passed on unchecked.
            sendVerCodeFunc.BeginInvoke(phone, OnSentVCode, null);
        }

        private void OnSentVCode(IAsyncResult ar)
        {
            try
            {
                // EndInvoke returns the string from SendVerCode or rethrows its exception, which
                // lands in the catch.
                MessageBox.Show(sendVerCodeFunc.EndInvoke(ar));
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "OnSentVCode--", ex));
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 取消登录
        /// </summary>
        private void btnCertCancle_Click(object sender, EventArgs e)
        {
            // Closing the forms raises FormClosed below, where a still-true ErrorFlag ends the
            // process.
            Application.Exit();
        }

        /// <summary>
        /// 设置界面控件区域的高度
        /// </summary>
        /// <param name="reset">重置高度</param>
        internal void SetProcessHeight(bool reset = true)
        {
            // reset=true hides the 48-pixel progress area; false adds it back. The panel's Visible
            // flag is not changed here.
            if (reset)
            {
                //减去进度条区域高度
                this.Height = orginalHeight;
            }
            else
            {
                //加上进度条区域高度
                this.Height = orginalHeight + PROCESS_HEIGHT;
            }
        }

        /// <summary>
        /// 设置进度条
        /// </summary>
        /// <param name="value">数值</param>
        internal void SetProgressData(int value)
        {
            // Handlers may call from a worker thread; BeginInvoke queues the update on the UI
            // thread without waiting. The value must stay within the bar's range, 0 to 100 by
            // default, or setting Value throws.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() =>
                {
                    this.progressData.Value = value;
                    //进度百分比
                    lblDescribe.Text = "登录中... " + value.ToString() + "%";
                }));
            }
            else
            {
                this.progressData.Value = value;
                //进度百分比
                lblDescribe.Text = "登录中... " + value.ToString() + "%";
            }

        }

        /// <summary>
        /// 获取验证类型
        /// </summary>
        private void InitCertLoginType()
        {
            // Scans only assemblies already loaded. ToDictionary throws if two types share a
            // LoginTypeAttribute name, and GetTypes can throw for an assembly whose types fail to
            // load.
            loginType = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a =>
                    a.GetTypes().Where(t => t.GetCustomAttributes(typeof(LoginTypeAttribute), false).Count() > 0)
                        .Select(t => Tuple.Create((LoginTypeAttribute)t.GetCustomAttributes(typeof(LoginTypeAttribute), false).First(), t)))
                .ToDictionary(i => i.Item1.Name, i => i.Item2);

        }

        /// <summary>
        /// 设置开机自启动
        /// </summary>
        /// <param name="isAuto"></param>
        /// <param name="showinfo"></param>
        private void AutoStart(bool isAuto = true, bool showinfo = true)
        {
            try
            {
                if (isAuto)
                {
                    // Writes a VBScript into the current user's Startup folder, named after the
                    // product, that launches this executable at sign-in.
                    string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Application.ProductName + ".vbs");
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("Set ws = createobject(\"wscript.shell\")");
                    string path = Application.ExecutablePath.Replace('/', '\\');
                    // Tripled quotes become one literal quote in VBScript: C:\My App\x.exe is
                    // written as ws.run """C:\My App\x.exe""", so a path with spaces runs as one
                    // argument.
                    sb.AppendLine("ws.run \"\"\"" + path + "\"\"\"");
                    File.WriteAllText(file, sb.ToString(), Encoding.Default);
                }
                else
                {
                    string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), Application.ProductName + ".vbs");
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }

            }
            catch (Exception ex)
            {
                // Every failure, whatever its cause, shows the same permission message;
                // showinfo=false keeps it silent.
                if (showinfo)
                {
                    MessageBox.Show("您需要管理员权限修改", fenrinixCommon.formTitle + "提示");
                }

            }
        }

        private void cmbCertPhoneEmail_SelectedValueChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(this.cmbCertPhoneEmail.Text))
            {
                // Runs on any selection or value change; if no stored PhoneEmail user has this
                // name, the password box is left as it is.
                User user = UserBinHelper.Intrance.ReadUser(this.cmbCertPhoneEmail.Text, LoginType.PhoneEmail);

                if (user != null)
                {
                    this.txtCertPhoneEmailPwd.Text = user.Password;
                }
            }
        }

        private void cheCertPhoneEmailRemPwd_CheckedChanged(object sender, EventArgs e)
        {
            // Only unchecking acts at once; a checked state is saved just on close through
            // SaveLoginConfigAsync.
            if (!this.cheCertPhoneEmailRemPwd.Checked)
            {
                //清除保存的信息
                UserBinHelper.Intrance.Clear(() =>
                    {
                        this.cmbCertPhoneEmail.Items.Clear();
                        this.cmbCertPhoneEmail.Text = string.Empty;
                        this.txtCertPhoneEmailPwd.Clear();
                    });
            }
        }

        private void chbCertPhoneEmailAutoStart_CheckedChanged(object sender, EventArgs e)
        {
            // Also runs when Load sets Checked, so restoring the setting rewrites or deletes the
            // startup script.
            if ((sender as CheckBox).Checked)    //开启自动登录
            {
                AutoStart(true, true);
            }
            else
            {
                AutoStart(false, true);
            }
        }

        /// <summary>
        /// ErrorFlag starts true, so without a successful login nothing is saved and the process
        /// ends.
        /// </summary>
        private void frm_Login_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                //判断如果单个用户已经登录到时候就保存并记住登录用户
                if (!ErrorFlag)
                {
                    //默认为密码登录，也就是以手机号邮箱登录的时候
                    string userstring = GlobalHelper.userName;
                    // Tab 0 saves the email/username box; any other tab saves the phone box.
                    if (this.tabControl_certSelect.SelectedIndex == 0)
                    {
                        userstring = this.cmbCertPhoneEmail.Text;
                    }
                    else
                    {
                        userstring = this.cmbCertPhone.Text;
                    }
                    configHelper.SaveLoginConfigAsync(this.chbCertPhoneEmailAutoStart.Checked, this.cheCertPhoneEmailRemPwd.Checked, userstring, "0");
                    configHelper.SaveTokenConfigAsync(GlobalHelper.Token);
                }
                // The thread is started in both cases but does nothing unless ErrorFlag is true.
                new Thread(new ThreadStart(() =>
                      {
                          if (ErrorFlag)  //当登录失败的时候
                          {
                              if (frmMain.osi != null)
                              {
                                  //如果正在服务的时候强制关闭会导致会导致服务端进程不会自动退出。
                                  frmMain.osi.StopOpcServer();
                                  fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Information, "frm_Login_FormClosed----停止OPC"));
                              }
                              // Ends the whole process with exit code 0 even after a failed login,
                              // whatever other threads are still running.
                              Environment.Exit(0);
                          }
                      })) { IsBackground = true }.Start(); ;//单独开个线程是因为如果直接在这里调用会占用进程导致无法关闭。
            }
            catch (Exception ex)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "frm_Login_FormClosed:", ex));
            }
        }
    }
}
