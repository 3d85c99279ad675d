/*
 * Logs a phone-number user into the cloud account service and refreshes that user's token, using
 * BaseAPI's PostJson and GetJson with up to three attempts each. The address comes from the "urls"
 * config's CloudAPI entry and falls back to the built-in root. Passwords are sent as an uppercase
 * hex MD5 digest, and a "status" of 0 marks success.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;

namespace CyroTo.CloudAPIs
{
    /// <summary>
    /// Build-in Api
    /// </summary>
    public class CCLoginAPI : BaseAPI
    {
        #region     declare
        private const string ROOT_PATH = "https://cloud-service.example";
        /// <summary>
        /// One hash instance per API object, reused by every MD5Encrypt call.
        /// </summary>
        private readonly MD5 md5;
        #endregion

        #region     method
        /// <summary>
        /// 基于提供的API接口创建一个
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="configHelper"></param>
        public CCLoginAPI(ISimpleLogger logHelper, ConfigHelper configHelper) : base(logHelper, configHelper)
        {
            //add sensitive data
            logHelper.AddSensitive(ROOT_PATH);

            md5 = MD5.Create();
        }

        /// <summary>
        /// utf8格式的md5
        /// </summary>
        /// <param name="strText"></param>
        /// <returns></returns>
        private string MD5Encrypt(string strText)
        {
            byte[] source = md5.ComputeHash(Encoding.UTF8.GetBytes(strText));

            // X2 renders each byte as two uppercase hex digits, so a 16-byte digest becomes a
            // 32-character string; for example, byte 0x0F becomes "0F".
            return string.Join("", Array.ConvertAll(source, i => i.ToString("X2")));
        }

        /// <summary>
        /// 获取自定义服务器域名地址的配置
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected override string GetCustomRootPath(UrlsConfig config)
        {
            return config.CloudAPI;
        }

        /// <summary>
        /// 用户名密码登录到账号平台以获取token
        /// </summary>
        /// <param name="phoneNum">手机号</param>
        /// <param name="pwd">原始密码, 使用utf8编码的md5</param>
        /// <returns></returns>
        public async Task<LoginByCcUserResult> LoginByPassword(string phoneNum, string pwd)
        {
            string pwdMD5 = MD5Encrypt(pwd);
            // The callback sets a JSON body with account and the digest. The third argument allows
            // at most three sends on WebException.
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/fenrinixCloud/user/login", (request) =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(new { account = phoneNum, password = pwdMD5 });
            },3);
            // Any non-zero status throws with the server's status and info instead of returning a
            // partial result.
            if (jsonRet["status"].Value<int>() == 0)
            {
                LoginByCcUserResult ret = jsonRet["data"].ToObject<LoginByCcUserResult>();
                // Besides what the server returned in data, the result carries both the digest
                // that was sent and the raw input.
                ret.PasswordMD5 = pwdMD5;
                ret.RawPassword = pwd;
                return ret;
            }
            throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
        }

        /// <summary>
        /// 刷新token
        /// </summary>
        /// <param name="uToken">用户token</param>
        /// <param name="throwException">指示Token刷新失败时是否抛出异常</param>
        /// <returns>新token</returns>
        public async Task<string> RefreshToken(string uToken,bool throwException = false)
        {
            // The token is appended straight into the query string, and the callback adds nothing
            // else to the GET request.
            JObject jsonRet = await GetJson(await GetRootPath(ROOT_PATH) + $"/fenrinixCloud/user/refreshToken?token={uToken}", (request) => { }, 3);
            if (jsonRet["status"].Value<int>() == 0)
            {
                string refreshToken = jsonRet["data"].ToString();
                // On status 0, an empty data value throws only when throwException is set;
                // otherwise the empty string is returned. A non-zero status returns null unless
                // throwException is set, in which case it throws.
                if (string.IsNullOrEmpty(refreshToken) && throwException)
                {
                    throw new ArgumentNullException("refreshToken return null token!");
                }
                return refreshToken;
            }
            if (throwException)
            {
                throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
            }
            return null;
        }
        #endregion
    }
}
