/*
 * Password login through the cloud login form. It gives BaseLogin the form's user-name combo,
 * password box and remember-password checkbox. LoadProgram sends the trimmed credentials to
 * cloudAPI.LoginByPassword, keeps the password, token and account in GlobalHelper, and loads
 * device information with the returned token. Failures are logged and shown in a message box, and
 * SetError runs in finally on every path.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using EltaTia.Exceptions;
using EltaTia.Internals;
using EltaTia.Models;
using EltaTia.Models.APIResult;
using EltaTia.Utils;

namespace EltaTia.Login
{
    /// <summary>
    /// 云账号密码登录
    /// </summary>
    [LoginType("CloudUserPwdLogin")]
    class CloudUserPwdLogin : BaseLogin
    {
        public CloudUserPwdLogin(frmLoginCloud frmLoginCloud) : base(frmLoginCloud)
        {
        }

        protected override LoginType LoginType => LoginType.UserPwd;

        protected override bool GetCheRemPwd()
        {
            return frmLoginCloud.chbRemPwd.Checked;
        }

        protected override string GetPwd()
        {
            // Trimmed, so leading or trailing spaces typed in the password box are not sent.
            return frmLoginCloud.txtPwd.Text.Trim();
        }

        protected override Control GetPwdControl()
        {
            return frmLoginCloud.txtPwd;
        }

        protected override string GetUserName()
        {
            return frmLoginCloud.cmbUserName.Text.Trim();
        }

        protected override Control GetUserNameControl()
        {
            return frmLoginCloud.cmbUserName;
        }

        protected override void LoadProgram(StartLoginArg arg)
        {
            try
            {

                // If this throws, none of the GlobalHelper values below are set.
                LoginByCcUserResult _loginResult = cloudAPI.LoginByPassword(arg.UserName, arg.Pwd);

                // The progress bar moves to 10 only after the login call returns.
                frmLoginCloud.SetProgressData(10);
                GlobalHelper.Pwd = arg.Pwd;
                GlobalHelper.Token = _loginResult.Token;
                GlobalHelper.userName = _loginResult.Account;

                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, "LoadProgram!!!!", null));
                //判断当前访问的账户是否注册过
                LoadDecivesInfo(_loginResult.Token);
            }
            catch (ThreadAbortException tae)
            {
                // The runtime raises ThreadAbortException again after this block, so the later
                // catches do not see it, but finally still runs.
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "LoadProgram--", tae));
                SetError();
            }
            catch (FenrinixApiException e)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "LoadProgram--", e));
                MessageBox.Show(e.Message);
            }
            catch (Exception e)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Error, "LoadProgram--", e));
                MessageBox.Show(e.Message);
            }
            finally
            {
                // Runs on success as well as on failure.
                SetError();
            }
        }
    }
}
