/*
 * Exposes the cloud service's device, project, group and template endpoints as async methods on
 * BaseAPI. Each request method gets the base URL from GetRootPath with ROOT_PATH as the argument,
 * and this class supplies UrlsConfig.CloudAPI through GetCustomRootPath. The request sends the
 * token both as a header and as a body field. The reply is read as a status/data/info envelope:
 * status 0 deserializes data into the result type, and any other status throws
 * FenrinixApiException built from status and info. The "All" helpers fetch every record in one
 * page by retrying with a page size equal to the reported Total.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;

namespace CyroTo.CloudAPIs
{
    public class CloudAPI : BaseAPI
    {
        #region 属性

        private const string ROOT_PATH = "https://cloud-api.example";

        #endregion 属性

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="logHelper"></param>
        /// <param name="configHelper"></param>
        public CloudAPI(ISimpleLogger logHelper, ConfigHelper configHelper) : base(logHelper, configHelper)
        {
            // Registers the built-in host with the logger's AddSensitive before any request is
            // made.
            logHelper.AddSensitive(ROOT_PATH);
        }

        /// <inheritdoc/>
        protected override string GetCustomRootPath(UrlsConfig config)
        {
            // Supplies the configured CloudAPI URL to BaseAPI's root-path resolution.
            return config.CloudAPI;
        }

        /// <summary>
        /// 获取所有在线设备。
        /// <para>可能引发<see cref="Exception"/>，<see cref="FenrinixApiException"/>，<see cref="InvalidOperationException"/></para>
        /// </summary>
        /// <param name="token"></param>
        /// <param name="seek"></param>
        /// <returns></returns>
        public async Task<GetDevsResult> GetAllDevsAsync(string token, string seek = "")
        {
            #region 执行

            // Starts with one page of 1000 at offset 0. If Total is larger, the call is repeated
            // with the page size set to Total. For example, Total 2350 causes a second call with
            // size 2350, which then satisfies the check and returns. The loop keeps going only
            // while Total keeps growing between calls.
            long pageSize = 1000;
            GetDevsResult result;
            while (true)
            {
                result = await GetDevsAsync(token, 0, pageSize, seek);
                if (result.Total <= pageSize) break;
                else pageSize = result.Total;
            }
            return result;

            #endregion 执行
        }

        /// <summary>
        /// 获取在线设备
        /// <para>可能引发<see cref="Exception"/>，<see cref="FenrinixApiException"/>，<see cref="InvalidOperationException"/></para>
        /// </summary>
        /// <param name="token"></param>
        /// <param name="offset"></param>
        /// <param name="size"></param>
        /// <param name="seek"></param>
        /// <returns></returns>
        public async Task<GetDevsResult> GetDevsAsync(string token, long offset, long size, string seek = "")
        {
            #region 输入

            // Resolved on every call, so a change in configuration takes effect on the next
            // request.
            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            // The body nests offset and size inside a wrapper object and sends type 1 alongside
            // seek and the token.
            var root = await PostJson(rootPath + "/fenrinixCloud/dev/getDevs", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                request.AddJsonBody(new
                {
                    seek,
                    token,
                    type = 1,
                    wrapper = new
                    {
                        offset,
                        size
                    }
                });
            });

            #endregion 执行

            #region 输出

            // When PostJson yields null, an empty result is returned instead of an exception. Only
            // a reply with a non-zero status throws.
            if (root == null) return new GetDevsResult();
            var code = root["status"].Value<int>();
            if (code == 0)
                return root["data"].ToObject<GetDevsResult>();
            // The message puts the status in brackets before the service's info text, for example
            // "[5]" followed by the text.
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }

        /// <summary>
        /// 获取所有设备
        /// </summary>
        /// <param name="token"></param>
        /// <param name="seek"></param>
        /// <returns></returns>
        public async Task<GetAllDeviceList> GetAllDeviceListAsync(string token, bool getTrans = false, string seek = "")
        {
            #region 输入

            // Unlike GetDevsAsync, this call has no paging; a single request returns the full
            // list.
            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            var root = await PostJson(rootPath + "/fenrinixCloud/dev/getAllDeviceList", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                // getTrans is sent as 1 when true and as null when false, not as 0.
                request.AddJsonBody(new
                {
                    token,
                    getTrans = getTrans ? (int?)1 : (int?)null,
                    seek,
                });
            });

            #endregion 执行

            #region 输出

            // A null reply returns an empty GetAllDeviceList, the same rule GetDevsAsync follows.
            if (root == null) return new GetAllDeviceList();
            var code = root["status"].Value<int>();
            if (code == 0)
                return root["data"].ToObject<GetAllDeviceList>();
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }

        /// <summary>
        /// 获取所有设备（V2版本）
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<GetVirtualDeviceListData[]> GetVirtualDeviceListAsync(string token)
        {
            #region 输入

            // Only the token is sent; the reply's data is a JSON array, not an object with a
            // Total.
            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            var root = await PostJson(rootPath + "/fenrinixCloud/dev/getVirtualDeviceList", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                request.AddJsonBody(new
                {
                    token,
                });
            });

            #endregion 执行

            #region 输出

            // Both a null reply and a successful reply without a data property return an empty
            // array, so callers can enumerate without a null check.
            if (root == null) return Array.Empty<GetVirtualDeviceListData>();
            var code = root["status"].Value<int>();
            if (code == 0)
            {
                if (root["data"] is null)
                    return Array.Empty<GetVirtualDeviceListData>();
                return root["data"].ToObject<GetVirtualDeviceListData[]>();
            }
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }

        /// <summary>
        /// 获取所有项目概要
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<GetAllProjectsResult> GetAllProjectsAsync(string token)
        {
            #region 输入

            // The same queryProjectList endpoint serves three methods, and the body fields alone
            // select the shape of the reply. Here only the token is sent and data is read as a
            // single GetAllProjectsResult.
            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            var root = await PostJson(rootPath + "/fenrinixCloud/projectInfo/queryProjectList", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                request.AddJsonBody(new
                {
                    token
                });
            });

            #endregion 执行

            #region 输出

            // This method has no null check on root, so it relies on PostJson returning a parsed
            // reply.
            var code = root["status"].Value<int>();
            if (code == 0)
                return root["data"].ToObject<GetAllProjectsResult>();
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }

        /// <summary>
        /// 获取所有项目概要和设备树
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<GetAllProjectsTree[]> GetAllProjectsTreeAsync(string token)
        {
            #region 输入

            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            // queryGroupListStatus 1 asks for the group tree, and data is read as an array of
            // GetAllProjectsTree.
            var root = await PostJson(rootPath + "/fenrinixCloud/projectInfo/queryProjectList", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                request.AddJsonBody(new
                {
                    queryGroupListStatus = 1,
                    token,
                });
            });

            #endregion 执行

            #region 输出

            var code = root["status"].Value<int>();
            if (code == 0)
                return root["data"].ToObject<GetAllProjectsTree[]>();
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }

        /// <summary>
        /// 获取、查询项目设备树
        /// </summary>
        /// <param name="pageNo"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public async Task<GetAllProjectsResult> GetProjectsAsync(string token, long pageNo, long pageSize, long queryGroupListStatus, string seek)
        {
            #region 输入

            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            // The page is addressed by pageNo, which the paging helpers start at 1, rather than by
            // an offset as in GetDevsAsync.
            var root = await PostJson(rootPath + "/fenrinixCloud/projectInfo/queryProjectList", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                request.AddJsonBody(new
                {
                    pageNo,
                    pageSize,
                    queryGroupListStatus,
                    token,
                    seek
                });
            });

            #endregion 执行

            #region 输出

            var code = root["status"].Value<int>();
            if (code == 0)
                return root["data"].ToObject<GetAllProjectsResult>();
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }

        /// <summary>
        /// 获取所有项目
        /// </summary>
        /// <param name="token"></param>
        /// <param name="queryGroupListStatus"></param>
        /// <param name="seek"></param>
        /// <returns></returns>
        public async Task<GetAllProjectsResult> GetAllProjectsAndGroupsAsync(string token, int queryGroupListStatus = 0, string seek = "")
        {
            #region 执行

            // Same grow-to-Total loop as GetAllDevsAsync, but it always requests pageNo 1. Total
            // 1500, for example, leads to a second request with page size 1500.
            long pageSize = 1000;
            GetAllProjectsResult result;
            while (true)
            {
                result = await GetProjectsAsync(token, 1, pageSize, queryGroupListStatus, seek);
                if (result.Total <= pageSize) break;
                else pageSize = result.Total;
            }
            return result;

            #endregion 执行
        }

        /// <summary>
        /// 获取设备组
        /// </summary>
        /// <param name="token"></param>
        /// <param name="projectId"></param>
        /// <returns></returns>
        public async Task<GetDevGroupsResult> GetDevGroupsAsync(string token, long projectId)
        {
            #region 输入

            // Groups are fetched for one project per call.
            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            var root = await PostJson(rootPath + "/fenrinixCloud/dev/getDevGroups", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                request.AddJsonBody(new
                {
                    token,
                    projectId,
                    type = 0//默认传0
                });
            });

            #endregion 执行

            #region 输出

            // Any non-zero status throws FenrinixApiException with the service's info text.
            var code = root["status"].Value<int>();
            if (code == 0)
                return root["data"].ToObject<GetDevGroupsResult>();
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }

        /// <summary>
        /// 获取所有设备组
        /// </summary>
        /// <returns></returns>
        [Obsolete("性能问题，弃用", true)]
        public async Task<List<GroupList>> GetAllDevGroupsAsync(string token, long[] projectIds)
        {
            #region 执行

            // Obsolete with error set to true, so any call to it fails to compile. It sends one
            // GetDevGroupsAsync request per project in sequence and then flattens every GroupList
            // into one list.
            GetDevGroupsResult[] rs = new GetDevGroupsResult[projectIds.Length];
            for (int i = 0; i < projectIds.Length; i++)
            {
                rs[i] = await GetDevGroupsAsync(token, projectIds[i]);
            }

            return rs.SelectMany(g => g.GroupList).ToList();

            #endregion 执行
        }

        /// <summary>
        /// 获取项目模板
        /// </summary>
        /// <param name="token"></param>
        /// <param name="projectId"></param>
        /// <param name="pageNo"></param>
        /// <param name="pageSize"></param>
        /// <returns></returns>
        public async Task<GetDeviceTemplResult> GetDeviceTempl(string token, long projectId, long pageNo, long pageSize)
        {
            #region 输入

            // Paged by pageNo and pageSize within one project.
            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            var root = await PostJson(rootPath + "/fenrinixCloud/dev/template/getDeviceTemplates", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                request.AddJsonBody(new
                {
                    pageNo,
                    pageSize,
                    token,
                    projectId,
                });
            });

            #endregion 执行

            #region 输出

            var code = root["status"].Value<int>();
            if (code == 0)
                return root["data"].ToObject<GetDeviceTemplResult>();
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }

        /// <summary>
        /// 获取项目模板
        /// </summary>
        /// <param name="token"></param>
        /// <param name="projectId"></param>
        /// <returns></returns>
        public async Task<GetDeviceTemplResult> GetAllDeviceTempl(string token, long projectId)
        {
            #region 执行

            // Requests page 1 of 1000 and repeats with pageSize set to Total until one page covers
            // it. For example, Total 1200 gives a second call of size 1200.
            long pageSize = 1000;
            GetDeviceTemplResult result;
            while (true)
            {
                result = await GetDeviceTempl(token, projectId, 1, pageSize);
                if (result.Total <= pageSize) break;
                else pageSize = result.Total;
            }
            return result;

            #endregion 执行
        }

        /// <summary>
        /// 添加设备
        /// </summary>
        /// <param name="token"></param>
        /// <param name="projectId"></param>
        /// <param name="templateId"></param>
        /// <param name="mac"></param>
        /// <param name="sn"></param>
        /// <param name="groupId"></param>
        /// <param name="name"></param>
        /// <param name="funcCloud"></param>
        /// <returns></returns>
        public async Task<bool> AddDevice(string token, long projectId, long? templateId, string mac, string sn, long groupId, string name, bool funcCloud)
        {
            #region 输入

            var rootPath = await GetRootPath(ROOT_PATH);

            #endregion 输入

            #region 执行

            var root = await PostJson(rootPath + "/fenrinixCloud/dev/addDevice", request =>
            {
                request.AddHeader("Content-Type", "application/json");
                request.AddHeader("token", token);
                // name1 combines the MAC and serial number, so mac "AA11" and sn "S9" give
                // "deviceId:AA11,sn:S9". funcCloud is sent as 1 or 0, and templateId may be null.
                // deviceClassify, userType, devType and place are sent as fixed values.
                request.AddJsonBody(new
                {
                    token,
                    party = new
                    {
                        projectId,
                        templateId,
                        name1 = $"deviceId:{mac},sn:{sn}",
                        groupId,
                        deviceClassify = "10",
                        funcCloud = funcCloud ? 1 : 0,
                        name = name,
                        userType = 2,
                        devType = 0,
                        place = 0,
                    }
                });
            });

            #endregion 执行

            #region 输出

            // Returns true only on status 0. Every other status throws, so callers never receive
            // false.
            var code = root["status"].Value<int>();
            if (code == 0)
                return true;
            throw new FenrinixApiException($"[{root["status"]}]{root["info"].Value<string>()}");

            #endregion 输出
        }
    }
}
