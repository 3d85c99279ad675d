/*
 * Login reply for a cloud configuration user, exposed as ILoggedUser through explicit members, so
 * the interface view reports LoggedType.CloudConfiguration, empty Tel and Email, and Token as
 * UToken.
 */
using Newtonsoft.Json;
using CyroTo.Abstractions;

namespace CyroTo.Models.APIResult
{
    /// <summary>
    /// 云配置用户登录
    /// </summary>
    public class LoginByCcUserResult : ILoggedUser
    {
        /// <summary>
        /// 云配置用户TOKEN
        /// </summary>
        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// 账号ID
        /// </summary>
        [JsonProperty("uid")]
        public long Uid { get; set; }

        /// <summary>
        /// 账户名
        /// </summary>
        [JsonProperty("account")]
        public string Account { get; set; }

        /// <summary>
        /// Ignored by JSON, so both password fields stay null unless code sets them after
        /// deserializing; ILoggedUser.Password returns this hash and ILoggedUser.RawPassword the
        /// plain text.
        /// </summary>
        [JsonIgnore]
        public string PasswordMD5 { get; set; }

        [JsonIgnore]
        public string RawPassword { get; set; }

        #region interface ILoggedUser
        LoggedType ILoggedUser.LoggedType => LoggedType.CloudConfiguration;

        long ILoggedUser.Uid => Uid;

        string ILoggedUser.Account => Account;

        string ILoggedUser.UToken => Token;

        string ILoggedUser.Tel => string.Empty;

        string ILoggedUser.Email => string.Empty;

        string ILoggedUser.Password => PasswordMD5;

        string ILoggedUser.RawPassword => RawPassword;
        #endregion
    }
}
