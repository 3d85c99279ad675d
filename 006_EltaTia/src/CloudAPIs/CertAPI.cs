/*
 * Account-service client that sends verification codes and logs in by password or by verification
 * code. Each call builds a JSON body containing a fixed type 1 and the class's platform id. It
 * posts that body through PostJson to the apiInterT root, or to the built-in host when that
 * setting is empty. A "status" of 0 is success; any other status becomes a FenrinixApiException
 * formatted as "[status]info".
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Text;
using EltaTia.Configrations;
using EltaTia.Exceptions;
using EltaTia.Models.APIResult;
using EltaTia.Utils;

namespace EltaTia.CloudAPIs
{
    public class CertAPI : BaseAPI
    {
        const string ROOT_PATH = "https://account.cloudvendor.example";
        /// <summary>
        /// Set from PLATFORM_ID in the constructor and sent in every request body.
        /// </summary>
        private readonly string platform_id;

        const string PLATFORM_ID = "YOUR_PLATFORM_ID";

        const ApiLang DEFAULT_LANG = ApiLang.CH_ZN;

        public CertAPI()
        {
            platform_id = PLATFORM_ID;
        }

        protected override string GetCustomRootPath(InternalConfig config)
        {
            return config.apiInterT;
        }

        /// <summary>
        /// 发送验证码（手机或邮箱）
        /// </summary>
        /// <param name="emailOrPhoneNumber"></param>
        /// <returns></returns>
        public string SendVerCode(string emailOrPhoneNumber)
        {
            #region 添加自定义HEAD
            //添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                // PostJson applies these headers and the body once, before its loop, so a retry
                // would send this same body.
                request.AddHeader("Accept-Encoding", "gzip, deflate");//解决大量远程接在一起的Timewait问题
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                request.AddJsonBody(new
                {
                    type = 1,
                    account = emailOrPhoneNumber,
                    lang = 8,
                    platform_id = platform_id
                });
            };
            #endregion
            // No retry count is passed, so a network error surfaces after the first attempt.
            var jobj = PostJson(GetRootPath(ROOT_PATH) + "/api/Login/sendVerificationCode", restRequestHeader);
            if (jobj["status"].Value<int>() == 0)
            {
                // On success the server's info message is returned, not a data payload.
                return jobj["info"].Value<string>();
               
            }
            else
                throw new FenrinixApiException(string.Format("[{0}]{1}", jobj["status"], jobj["info"].Value<string>()));
        }


        public LoginByPasswordResult LoginByPasswordToMp(string username, string password)
        {
            #region 添加自定义HEAD
            //添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                request.AddHeader("Accept-Encoding", "gzip, deflate");//解决大量远程接在一起的Timewait问题
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                request.AddJsonBody(new
                {
                    type = 1,//目测一直是1
                    username = username,
                    password = password,
                    platform_id = platform_id

                });

            };
            #endregion
            // On success the "data" member is converted to LoginByPasswordResult.
            var jobj = PostJson(GetRootPath(ROOT_PATH) + "/api/Login/loginByPasswordToMp", restRequestHeader);
            if (jobj["status"].Value<int>() == 0)
                return jobj["data"].ToObject<LoginByPasswordResult>();
            else
                throw new FenrinixApiException(string.Format("[{0}]{1}", jobj["status"], jobj["info"].Value<string>()));

        }

        public LoginByVercodeResult LoginByVercodeToMp(string username, string verificationCode)
        {
            #region 添加自定义HEAD
            //添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                request.AddHeader("Accept-Encoding", "gzip, deflate");//解决大量远程接在一起的Timewait问题
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                // This endpoint names the field account, where the password login uses username.
                request.AddJsonBody(new
                {
                    type = 1,//目测一直是1
                    account = username,
                    verificationCode = verificationCode,
                    platform_id = platform_id
                });
            };
            #endregion
            var jobj = PostJson(GetRootPath(ROOT_PATH) + "/api/Login/loginByVercodeToMp", restRequestHeader);
            // On success the "data" member is converted to LoginByVercodeResult; otherwise the
            // same "[status]info" exception is thrown.
            if (jobj["status"].Value<int>() == 0)
                return jobj["data"].ToObject<LoginByVercodeResult>();
            else
                throw new FenrinixApiException(string.Format("[{0}]{1}", jobj["status"], jobj["info"].Value<string>()));

        }
    }
}
