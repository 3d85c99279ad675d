/*
 * Login reply for a verification-code sign-in; its fields and ILoggedUser mapping match the
 * password login result field for field, including LoggedType.Cert.
 */
using Newtonsoft.Json;
using System;
using CyroTo.Abstractions;

namespace CyroTo.Models.APIResult
{
    /// <summary>
    /// 验证码登录
    /// </summary>
    public class LoginByVercodeResult : ILoggedUser
    {
        /// <summary>
        /// 云配置用户UID
        /// </summary>
        [JsonProperty("uid")]
        public long Uid { get; set; }

        /// <summary>
        /// 手机号
        /// </summary>
        [JsonProperty("tel")]
        public string Tel { get; set; }

        /// <summary>
        /// 邮箱地址
        /// </summary>
        [JsonProperty("email")]
        public string Email { get; set; }

        /// <summary>
        /// 微信Unoindid
        /// </summary>
        [JsonProperty("wechat_unionid")]
        public string Wechat_Unionid { get; set; }

        /// <summary>
        /// 账号
        /// </summary>
        [JsonProperty("account")]
        public string Account { get; set; }

        /// <summary>
        /// 登录账号utoken
        /// </summary>
        [JsonProperty("utoken")]
        public string UTtoken { get; set; }

        #region interface ILoggedUser
        /// <summary>
        /// Explicit members are reachable only through an ILoggedUser reference; on the class
        /// itself, the token is read as UTtoken.
        /// </summary>
        LoggedType ILoggedUser.LoggedType => LoggedType.Cert;

        long ILoggedUser.Uid => Uid;

        string ILoggedUser.Account => Account;

        string ILoggedUser.UToken => UTtoken;

        string ILoggedUser.Tel => Tel;

        string ILoggedUser.Email => Email;

        /// <summary>
        /// No password is kept for this login, so reading Password or RawPassword through the
        /// interface throws NotSupportedException instead of returning null.
        /// </summary>
        string ILoggedUser.Password => throw new NotSupportedException();

        string ILoggedUser.RawPassword => throw new NotSupportedException();
        #endregion
    }
}
