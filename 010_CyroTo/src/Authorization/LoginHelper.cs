/*
 * Routes a login request by LoginType to one of three private methods and returns the ILoggedUser
 * that the remote call produces. Email-or-phone password logins and phone verification-code logins
 * go to the CertAPI methods ending in ToMpAsync. User-name logins go to CCLoginAPI instead. Each
 * path writes a debug entry under the "login" group and then awaits the remote call. The helper
 * keeps only its three injected dependencies and no per-call state, so one instance can serve
 * repeated logins.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.CloudAPIs;

namespace CyroTo.Authorization
{
    public class LoginHelper
    {
        #region

        /// <summary>
        /// Group tag passed with every debug entry this helper writes, so its login traces can be
        /// filtered together.
        /// </summary>
        private const string LOG_GROUP = "login";
        private readonly CertAPI certAPI;
        private readonly CCLoginAPI cCLoginAPI;
        private readonly ISimpleLogger simpleLogger;

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="certAPI"></param>
        /// <param name="cCLoginAPI"></param>
        /// <param name="simpleLogger"></param>
        public LoginHelper(CertAPI certAPI, CCLoginAPI cCLoginAPI, ISimpleLogger simpleLogger)
        {
            // Null dependencies are rejected here at construction, so the login methods use the
            // fields without checking them.
            this.certAPI = certAPI ?? throw new ArgumentNullException(nameof(certAPI));
            this.cCLoginAPI = cCLoginAPI ?? throw new ArgumentNullException(nameof(cCLoginAPI));
            this.simpleLogger = simpleLogger ?? throw new ArgumentNullException(nameof(simpleLogger));
        }

        #endregion

        #region

        /// <summary>
        /// 常规登录
        /// </summary>
        /// <param name="loginType"></param>
        /// <param name="account"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public Task<ILoggedUser> LoginAsync(LoginType loginType, string account, string key)
        {
            // The switch has no default branch. Any value outside the three members, such as
            // (LoginType)5, falls through to the NotSupportedException below. The chosen method's
            // Task is returned without awaiting, so errors from the remote call surface only when
            // the caller awaits the result.
            switch (loginType)
            {
                case LoginType.EmailOrPhone:
                    return EmailOrPhoneLogin2(account, key);
                case LoginType.Phone:
                    return PhoneLogin2(account, key);
                case LoginType.UserName:
                    return UserNameLogin(account, key);
            }
            throw new NotSupportedException($"No login type with the value of {loginType}!");
        }

        /// <summary>
        /// 邮箱手机号登录
        /// </summary>
        /// <returns></returns>
        [Obsolete("replace by EmailOrPhoneLogin2", true)]
        private async Task<ILoggedUser> EmailOrPhoneLogin(string account, string key)
        {
            simpleLogger.Debug("Login startEmailOrPhoneLogin", LOG_GROUP);

            return await certAPI.LoginByPassword(account, key);
        }
        private async Task<ILoggedUser> EmailOrPhoneLogin2(string account, string key)
        {
            // The account and the password-style key are forwarded unchanged, and the result comes
            // straight from CertAPI.
            simpleLogger.Debug("Login startEmailOrPhoneLogin", LOG_GROUP);

            return await certAPI.LoginByPasswordToMpAsync(account, key);
        }

        /// <summary>
        /// 手机号验证码登录
        /// </summary>
        /// <param name="account"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        [Obsolete("replace by PhoneLogin2", true)]
        private async Task<ILoggedUser> PhoneLogin(string account, string key)
        {
            simpleLogger.Debug("Login startPhoneLogin", LOG_GROUP);

            return await certAPI.LoginByVercode(account, key);
        }

        /// <summary>
        /// 手机号验证码登录
        /// </summary>
        /// <param name="account"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private async Task<ILoggedUser> PhoneLogin2(string account, string key)
        {
            // Here key carries the verification code rather than a password.
            simpleLogger.Debug("Login startPhoneLogin", LOG_GROUP);

            return await certAPI.LoginByVercodeToMpAsync(account, key);
        }

        /// <summary>
        /// 账户名登录
        /// </summary>
        /// <param name="account"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private async Task<ILoggedUser> UserNameLogin(string account, string key)
        {
            simpleLogger.Debug("Login startUserNameLogin", LOG_GROUP);

            // This is the only path that uses CCLoginAPI; the other two reach the service through
            // CertAPI.
            return await cCLoginAPI.LoginByPassword(account, key);
        }

        #endregion
    }
}
