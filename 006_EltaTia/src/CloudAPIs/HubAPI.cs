/*
 * Client for the hub service: it looks up server addresses for devices and fetches each data
 * point's latest value from a given server. GetDevServerAddr posts to the hub root, or to domin
 * when that is set, and checks "code". GetlastDatapoint posts to a base URL the caller supplies,
 * sends the token in a header, and checks "status".
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using EltaTia.Configrations;
using EltaTia.Exceptions;
using EltaTia.Models.APIResult;
using EltaTia.Utils;

namespace EltaTia.CloudAPIs
{
    /// <summary>
    /// HubAPI V1.0
    /// </summary>
    public class HubAPI : BaseAPI
    {
        const string ROOT_PATH = "https://hub.cloudvendor.example:7100";
        public HubAPI()
            : base()
        { }

        protected override string GetCustomRootPath(InternalConfig config)
        {
            return config.domin;
        }

        /// <summary>
        /// Success is code 0, with the addresses read from the "devServer" array. An empty body
        /// gives an empty array, and a failure throws "error code [n]".
        /// </summary>
        public GetDevServerAddrResult[] GetDevServerAddr(string[] lisdeviceids, HubGetDevServerAddrQueryFlag queryFlag)
        {
            #region 添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                // flag is fixed at 1, and queryFlag carries one of the
                // HubGetDevServerAddrQueryFlag values.
                request.AddJsonBody(new
                {
                    flag = 1,
                    queryFlag = queryFlag,
                    devNoList = lisdeviceids
                });
            };
            #endregion
            var jobj = PostJson(GetRootPath(ROOT_PATH) + "/device/getDevServerAddr", restRequestHeader);
            if (jobj == null)
                return Array.Empty<GetDevServerAddrResult>();
            if (jobj["code"].Value<int>() == 0)
                return jobj["devServer"].ToObject<GetDevServerAddrResult[]>();
            else
                throw new FenrinixApiException(string.Format("error code [{0}]", jobj["code"]));
        }

        public GetlastDatapointResult GetlastDatapoint(List<DataPointInfo> lisdp, string url, string token)
        {
            List<DevDatapoints> devDatapoints = new List<DevDatapoints>();
            foreach (var dp in lisdp)
            {
                DevDatapoints devDatapoint = new DevDatapoints();
                devDatapoint.deviceNo = dp.DevId;
                devDatapoint.slaveIndex = dp.SlaveIndex;
                // long.Parse throws on a non-numeric DpId before any request is sent.
                devDatapoint.dataPointId = long.Parse(dp.DpId);
                devDatapoints.Add(devDatapoint);
            }

            #region 添加自定义HEAD
            //添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                // Here the token goes in a header rather than in the body.
                request.AddHeader("fenrinix-source", "fenrinix-pc");
                request.AddHeader("token", token);
                request.AddJsonBody(new
                {
                    dev_dataPoints = devDatapoints
                });

            };
            #endregion
            // url is the full base address passed in, not GetRootPath, so the domin setting does
            // not apply.
            var jobj = PostJson(url + "/history/lastDatapoint", restRequestHeader);
            // An empty body returns null rather than an empty result.
            if (jobj == null)
                return null;
            if (jobj["status"].Value<int>() == 0)
                return jobj["data"].ToObject<GetlastDatapointResult>();
            else
                throw new FenrinixApiException(string.Format("error status:{0},info:{1}!", jobj["status"], jobj["info"]));
        } 
    }
}
