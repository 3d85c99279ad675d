/*
 * Login by phone number and verification code through the certification API. The code is read from
 * the password box and never offered for remembering. With phone and code both filled,
 * certAPI.LoginByVercodeToMp returns a UTtoken and account, which go into GlobalHelper before
 * devices are loaded. Otherwise devices are loaded with arg.Token and GlobalHelper is left as it
 * is. Failures are logged and shown, and SetError runs in finally.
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
    /// 认证验证码
    /// </summary>
    [LoginType("PhoneVCodeCertLogin")]
    class PhoneVCodeCertLogin : BaseLogin
    {
        public PhoneVCodeCertLogin(frm_Login loginForm) : base(loginForm)
        {
        }

        protected override LoginType LoginType => LoginType.PhoneVCode;

        protected override string GetUserName()
        {
            return loginForm.cmbCertPhone.Text.Trim();
        }

        protected override string GetPwd()
        {
            return loginForm.txtCertPhoneVCode.Text.Trim();
        }

        protected override Control GetUserNameControl()
        {
            return loginForm.cmbCertPhone;
        }

        protected override Control GetPwdControl()
        {
            return loginForm.txtCertPhoneVCode;
        }

        protected override bool GetCheRemPwd()
        {
            // Always false, so the remember option never applies to a verification code.
            return false;
        }

        protected override void LoadProgram(StartLoginArg arg)
        {
            try
            {
                loginForm.SetProgressData(1);
                LoginByVercodeResult _loginResult;
                // Example: an empty code skips the API call even if the phone is filled.
                if (arg.UserName != "" && arg.Pwd != "")
                {
                    // The trimmed phone and code are sent; a rejected code shows as an exception
                    // caught below.
                    _loginResult = certAPI.LoginByVercodeToMp(arg.UserName, arg.Pwd);
                    loginForm.SetProgressData(10);

                    GlobalHelper.Token = _loginResult.UTtoken;
                    GlobalHelper.userName = _loginResult.Account;
                    //判断当前访问的账户是否注册过
                    LoadDecivesInfo(_loginResult.UTtoken);
                }
                else
                {
                    loginForm.SetProgressData(10);
                    // Uses only the token passed in arg; GlobalHelper.Token and userName are not
                    // touched on this branch.
                    LoadDecivesInfo(arg.Token);
                }
            }
            catch (ThreadAbortException tae)
            {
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
                // Runs on success too, after any message box has been closed.
                SetError();
            }
        }
    }
}
