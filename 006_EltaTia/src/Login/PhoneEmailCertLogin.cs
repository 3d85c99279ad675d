/*
 * Login by phone or email and password through the certification API. Input comes from the login
 * form's cert phone/email combo, password box and remember checkbox. LoadProgram takes one of two
 * paths: with both fields filled it calls certAPI.LoginByPasswordToMp and uses the returned
 * UTtoken and account; otherwise it loads devices with the token and user name already in arg.
 * Errors are logged and shown, and SetError runs in finally.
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
    /// 认证输入用户名和密码
    /// </summary>
    [LoginType("PhoneEmailCertLogin")]
    class PhoneEmailCertLogin : BaseLogin
    {
        public PhoneEmailCertLogin(frm_Login loginForm) : base(loginForm)
        {
        }

        protected override LoginType LoginType => LoginType.PhoneEmail;

        protected override string GetUserName()
        {
            return loginForm.cmbCertPhoneEmail.Text.Trim();
        }

        protected override string GetPwd()
        {
            return loginForm.txtCertPhoneEmailPwd.Text.Trim();
        }

        protected override Control GetUserNameControl()
        {
            return loginForm.cmbCertPhoneEmail;
        }

        protected override Control GetPwdControl()
        {
            return loginForm.txtCertPhoneEmailPwd;
        }

        protected override bool GetCheRemPwd()
        {
            return loginForm.cheCertPhoneEmailRemPwd.Checked;
        }

        protected override void LoadProgram(StartLoginArg arg)
        {
            try
            {
                // Progress starts at 1 before any request and reaches 10 on either branch.
                loginForm.SetProgressData(1);
                LoginByPasswordResult _loginResult;
                if (arg.UserName != "" && arg.Pwd != "")
                {
                    _loginResult = certAPI.LoginByPasswordToMp(arg.UserName, arg.Pwd);
                    loginForm.SetProgressData(10);

                    // The token stored is UTtoken from the response, which is also passed to the
                    // device load.
                    GlobalHelper.Token = _loginResult.UTtoken;
                    GlobalHelper.userName = _loginResult.Account;

                    fenrinixCommon.logInfosQueue.Add(new LogInfo(Serilog.Events.LogEventLevel.Verbose, "LoadProgram!!!!", null));
                    //判断当前访问的账户是否注册过
                    LoadDecivesInfo(_loginResult.UTtoken);
                }
                else
                {
                    loginForm.SetProgressData(10);
                    // Device loading runs before GlobalHelper is updated; if it throws, the user
                    // name and token below are not stored.
                    LoadDecivesInfo(arg.Token);

                    GlobalHelper.userName = arg.UserName;
                    GlobalHelper.Token = arg.Token;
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
                // Runs after success or failure; the ThreadAbortException catch has already called
                // it once.
                SetError();
            }
        }
    }
}
