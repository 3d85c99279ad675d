/*
 * Client for the hub's device-server lookup. It resolves its base URL the same way as CloudAPI,
 * using UrlsConfig.HubAPI and ROOT_PATH. The request sends no token; its body carries version 1,
 * the query flag and the device ids. The reply uses a code field and a devServer array instead of
 * status and data. Code 0 returns the deserialized array, and any other code throws
 * FenrinixApiException that names only the code.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;

namespace CyroTo.CloudAPIs
{
    public class HubAPI : BaseAPI
    {
        #region 属性

        private const string ROOT_PATH = "https://hub.example:7100";

        #endregion 属性

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="configHelper"></param>
        public HubAPI(ISimpleLogger logHelper, ConfigHelper configHelper) : base(logHelper, configHelper)
        {
            // The built-in hub host is handed to the logger's AddSensitive once, at construction.
            logHelper.AddSensitive(ROOT_PATH);
        }

        /// <inheritdoc/>
        protected override string GetCustomRootPath(UrlsConfig config)
        {
            return config.HubAPI;
        }

        /// <summary>
        ///  获取设备服务器地址
        /// </summary>
        /// <param name="lisdeviceids"></param>
        /// <param name="queryFlag"></param>
        /// <returns></returns>
        public async Task<GetDevServerAddrResult[]> GetDevServerAddr(
            string[] lisdeviceids,
            HubGetDevServerAddrQueryFlag queryFlag
        )
        {
            #region 输入

            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            var root = await PostJson(rootPath + "/device/getDevServerAddr", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                // Unlike the cloud endpoints, this body has no token field and no token header.
                request.AddJsonBody(new
                {
                    version = 1,
                    queryFlag,
                    lisdeviceids
                });
            });

            #endregion 执行

            #region 输出

            // code is read without a null check on root, so the method relies on PostJson
            // returning a parsed reply.
            var code = root["code"].Value<int>();
            if (code == 0)
            {
                return root["devServer"].ToObject<GetDevServerAddrResult[]>();
            }
            throw new FenrinixApiException($"error code [{root["code"]}]");

            #endregion 输出
        }
    }
}
