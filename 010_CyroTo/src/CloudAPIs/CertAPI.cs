/*
 * Wraps the authentication service's verification-code, login and token-refresh endpoints on top
 * of BaseAPI. The address comes from the "urls" config's CertAPI entry, with a built-in fallback.
 * Every call posts through PostJson with up to three attempts, and all but the phone lookup send a
 * language code taken from the "config" file's Lang setting. Methods marked Obsolete with error
 * set cannot be called from compiled code. Those older methods use form parameters or older paths
 * and treat status 200 as success. The current methods send a JSON body and treat status 0 as
 * success. Other statuses throw, except where a refresh method is told not to.
 */
using Newtonsoft.Json.Linq;
using Prism.Events;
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
    public class CertAPI : BaseAPI
    {
        #region     declare
        private const string ROOT_PATH = "https://auth-service.example";
        private const string PLATFORM_ID = "YOUR_PLATFORM_ID";
        private const ApiLang DEFAULT_LANG = ApiLang.EN_US;
        private readonly MD5 md5;
        /// <summary>
        /// Instance copy of PLATFORM_ID. The older form-based methods send it only when it is
        /// non-empty, while the newer code and login methods always include it.
        /// </summary>
        private readonly string platform_id;
        #endregion

        #region     method
        /// <summary>
        /// 基于提供的API接口创建一个
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="configHelper"></param>
        public CertAPI(ISimpleLogger logHelper, ConfigHelper configHelper) : base(logHelper, configHelper)
        {
            //add sensitive data
            logHelper.AddSensitive(ROOT_PATH);

            md5 = MD5.Create();
            platform_id = PLATFORM_ID;
        }

        /// <summary>
        /// utf8格式的md5
        /// </summary>
        /// <param name="strText"></param>
        /// <returns></returns>
        private string MD5Encrypt(string strText)
        {
            byte[] source = md5.ComputeHash(Encoding.UTF8.GetBytes(strText));

            // x2 gives lowercase hex, unlike the uppercase digest in CCLoginAPI, so byte 0xAB
            // becomes "ab" here but "AB" there.
            return string.Join("", Array.ConvertAll(source, i => i.ToString("x2")));
        }

        /// <summary>
        /// 根据本地配置获取API多语言枚举
        /// </summary>
        /// <returns></returns>
        private async Task<ApiLang> GetApiLang()
        {
            // Reads the "config" file on every call. The comparison is exact and case-sensitive:
            // "zh-CN" maps to CH_ZN, while "en", "zh-cn", "fr", null or empty all map to EN_US.
            InternalConfig cnfg = await configHelper.GetJsonFileConfigAsync<InternalConfig>("config");
            if (string.IsNullOrEmpty(cnfg.Lang))
            {
                return ApiLang.EN_US;
            }
            return cnfg.Lang.Equals("zh-CN") ? ApiLang.CH_ZN : cnfg.Lang.Equals("en") ? ApiLang.EN_US : ApiLang.EN_US;
        }

        /// <summary>
        /// 获取自定义服务器域名地址的配置
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected override string GetCustomRootPath(UrlsConfig config)
        {
            return config.CertAPI;
        }

        /// <summary>
        /// 发送验证码
        /// </summary>
        /// <param name="phoneNum">手机号码</param>
        /// <returns></returns>
        [Obsolete("replace by SendVerificationCode", true)]
        public async Task<string> SendVerCodeAsync(string phoneNum)
        {
            // Form-encoded request. On status 200 it returns the server's info text rather than
            // anything from data.
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/api/v1.Login/sendVerCode", async (request) =>
             {
                 request.AddHeader("Accept-Encoding", "gzip, deflate");
                 request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
                 // The enum is sent as its integer value, the same form every language-aware
                 // method in this class uses.
                 request.AddParameter("lang", (int)await GetApiLang());
                 request.AddParameter("username", phoneNum);
                 if (!string.IsNullOrEmpty(platform_id))
                 {
                     request.AddParameter("platform_id", platform_id);
                 }
             },3);
            if (jsonRet["status"].Value<int>() == 200)
            {
                return jsonRet["info"].Value<string>();
            }
            throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
        }

        /// <summary>
        /// 用户名密码登录到云服
        /// </summary>
        /// <param name="phoneNum">手机号</param>
        /// <param name="pwd">原始密码</param>
        /// <returns></returns>
        [Obsolete("replace by LoginByPasswordToMp", true)]
        public async Task<LoginByPasswordResult> LoginByPassword(string phoneNum, string pwd)
        {
            // Unlike LoginByPasswordToMpAsync, this sends the password exactly as given, without
            // hashing it.
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/api/v1.Login/LoginByPassword", async (request) =>
            {
                request.AddParameter("lang", (int)await GetApiLang());
                request.AddParameter("username", phoneNum);
                request.AddParameter("password", pwd);
                if (!string.IsNullOrEmpty(platform_id))
                {
                    request.AddParameter("platform_id", platform_id);
                }
            },3);
            if (jsonRet["status"].Value<int>() == 200)
            {
                return jsonRet["data"].ToObject<LoginByPasswordResult>();
            }
            throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
        }

        /// <summary>
        /// 验证码登录到云服
        /// </summary>
        /// <param name="phoneNum">手机号</param>
        /// <param name="vercode">验证码</param>
        /// <returns></returns>
        [Obsolete("replace by LoginByVercode", true)]
        public async Task<LoginByVercodeResult> LoginByVercode(string phoneNum, string vercode)
        {
            // Same form layout as the password login, but with vercode in place of password;
            // status 200 maps data to a LoginByVercodeResult.
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/api/v1.Login/LoginByVercode", async (request) =>
            {
                request.AddParameter("lang", (int)await GetApiLang());
                request.AddParameter("username", phoneNum);
                request.AddParameter("vercode", vercode);
                if (!string.IsNullOrEmpty(platform_id))
                {
                    request.AddParameter("platform_id", platform_id);
                }
            },3);
            if (jsonRet["status"].Value<int>() == 200)
            {
                return jsonRet["data"].ToObject<LoginByVercodeResult>();
            }
            throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
        }

        /// <summary>
        /// 刷新token
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        [Obsolete("replace by Refresh", true)]
        public async Task<bool> RefreshToken(string token, bool throwException = false)
        {
            // Reports only success or failure; no new token is read from the response.
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/api/v1.Token/refresh", async (request) =>
            {
                request.AddParameter("lang", (int)await GetApiLang());
                request.AddParameter("token", token);
            },3);
            if (jsonRet["status"].Value<int>() == 200)
            {
                return true;
            }
            if (throwException)
            {
                throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
            }
            return false;
        }

        #region     新的sendVerificationCode
        /// <summary>
        /// 发送验证码
        /// </summary>
        /// <param name="emailOrPhoneNumber">邮箱或手机号码</param>
        /// <returns></returns>
        public async Task<string> SendVerificationCodeAsync(string emailOrPhoneNumber)
        {
            // verificationCodeType is sent as the fixed value 8. Status 0 returns the server's
            // info message, not data.
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/api/Login/sendVerificationCode", async (request) =>
            {
                request.AddHeader("Accept-Encoding", "gzip, deflate");
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(new { lang = (int)await GetApiLang(), username = emailOrPhoneNumber, verificationCodeType = 8, platform_id = this.platform_id });
            }, 3);
            if (jsonRet["status"].Value<int>() == 0)
            {
                return jsonRet["info"].Value<string>();
            }
            throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
        }
        #endregion

        #region     新的Login
        /// <summary>
        /// 密码登录
        /// </summary>
        /// <param name="username">手机号</param>
        /// <param name="password">原始密码</param>
        /// <returns></returns>
        public async Task<LoginByPasswordResult> LoginByPasswordToMpAsync(string username, string password)
        {
            // The password is hashed to a lowercase MD5 hex string first, and only that digest is
            // placed in the body.
            string pwdMD5 = MD5Encrypt(password);
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/api/Login/loginByPasswordToMp", async (request) =>
            {
                request.AddHeader("Accept-Encoding", "gzip, deflate");
                request.AddHeader("Content-Type", "application/json");
                // Anonymous-type member names become the JSON keys, so renaming the username
                // parameter would change the key the server receives.
                request.AddJsonBody(new { lang = (int)await GetApiLang(), username, password = pwdMD5, platform_id = this.platform_id });
            }, 3);
            if (jsonRet["status"].Value<int>() == 0)
            {
                LoginByPasswordResult ret = jsonRet["data"].ToObject<LoginByPasswordResult>();
                return ret;
            }
            throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
        }

        /// <summary>
        /// 验证码登录到云服
        /// </summary>
        /// <param name="username">手机号</param>
        /// <param name="verificationCode">验证码</param>
        /// <returns></returns>
        public async Task<LoginByVercodeResult> LoginByVercodeToMpAsync(string username, string verificationCode)
        {
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/api/Login/loginByVercodeToMp", async (request) =>
            {
                request.AddHeader("Accept-Encoding", "gzip, deflate");
                request.AddHeader("Content-Type", "application/json");
                // As in the password login, the parameter names username and verificationCode are
                // themselves the JSON keys.
                request.AddJsonBody(new { lang = (int)await GetApiLang(), username, verificationCode, platform_id = this.platform_id });
            }, 3);
            if (jsonRet["status"].Value<int>() == 0)
            {
                return jsonRet["data"].ToObject<LoginByVercodeResult>();
            }
            throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
        }
        #endregion

        #region     新的Token
        /// <summary>
        /// 刷新token
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<bool> RefreshAsync(string token, bool throwException = false)
        {
            // No platform_id is sent here. Status 0 returns true; any other status throws when
            // throwException is set and otherwise returns false.
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/api/Token/refresh", async (request) =>
            {
                request.AddHeader("Accept-Encoding", "gzip, deflate");
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(new { lang = (int)await GetApiLang(), token });
            }, 3);
            if (jsonRet["status"].Value<int>() == 0)
            {
                return true;
            }
            if (throwException)
            {
                throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
            }
            return false;
        }
        #endregion


        /// <summary>
        /// 用户是否已经注册到云平台
        /// </summary>
        /// <param name="tel">tel or email</param>
        /// <returns></returns>
        [Obsolete("弃用", true)]
        public async Task<bool> GetUserInfoByTel(string tel)
        {
            // Sends the PLATFORM_ID constant under the key platform, with no language code and a
            // synchronous callback. Status 200 means registered, 400 means not registered, and
            // anything else throws.
            JObject jsonRet = await PostJson(await GetRootPath(ROOT_PATH) + "/index/login/getUserInfoByTel", (request) =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddJsonBody(new { platform = PLATFORM_ID, tel });
            },3);
            if (jsonRet["status"].Value<int>() == 200)
            {
                return true;
            }
            if (jsonRet["status"].Value<int>() == 400)
            {
                return false;
            }
            throw new FenrinixApiException($"[{jsonRet["status"]}]{jsonRet["info"].Value<string>()}");
        }
        #endregion
    }
}
