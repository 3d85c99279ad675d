/*
 * Client for the open platform API, covering login, token refresh, device listings and data point
 * lookup. Requests go through BaseAPI to apiInter when that is set, otherwise to the built-in
 * host. All calls use POST except RefreshToken, which uses GetJson. Most methods turn a null
 * response (empty body) into an empty result object, then read "status": 0 converts the payload,
 * and anything else throws FenrinixApiException "[status]info". None of them passes a retry count,
 * so each call makes a single attempt.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using EltaTia.Configrations;
using EltaTia.Exceptions;
using EltaTia.Models.APIResult;

namespace EltaTia.CloudAPIs
{
    /// <summary>
    /// 开放平台API V1.0
    /// </summary>
    public class CloudAPI : BaseAPI
    {
        /// <summary>
        /// Used when apiInter is null or empty.
        /// </summary>
        const string ROOT_PATH = "https://openapi.mp.cloudvendor.example";
        public CloudAPI()
            : base()
        { }

        protected override string GetCustomRootPath(InternalConfig config)
        {
            return config.apiInter;
        }

        #region 登录页

        /// <summary>
        /// DEBUG:验证登录请求
        /// </summary>
        public LoginByCcUserResult LoginByPassword(string usrname, string pwd)
        {
            #region 添加自定义HEAD
            //添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                request.AddJsonBody(new
                {
                    username = usrname,
                    password = pwd
                });
            };
            #endregion
            // Username and password travel in the JSON body, not in headers.
            var jobj = PostJson(GetRootPath(ROOT_PATH) + "/fenrinixCloud/user/login", restRequestHeader);
            // An empty body yields a default LoginByCcUserResult rather than null.
            if (jobj == null)
                return new LoginByCcUserResult();
            if (jobj["status"].Value<int>() == 0)
                return jobj["data"].ToObject<LoginByCcUserResult>();
            else
                throw new FenrinixApiException(string.Format("[{0}]{1}", jobj["status"], jobj["info"].Value<string>()));

        }

        /// <summary>
        /// DEBUG:刷新Token
        /// </summary>
        public string RefreshToken(string uToken, bool throwException = false)
        {
            // The token is appended to the query string exactly as given; the empty lambda adds no
            // headers or body.
            var jobj = GetJson(GetRootPath(ROOT_PATH) + "/fenrinixCloud/user/refreshToken?token=" + uToken, request =>
            {

            });
            if (jobj["status"].Value<int>() == 0)
            {
                // data is turned into text as is, so a JSON null data gives an empty string.
                string refreshToken = jobj["data"].ToString();
                // With throwException false, an empty token is returned as is; with true, it
                // throws instead.
                if (string.IsNullOrEmpty(refreshToken) && throwException)
                {
                    throw new ArgumentNullException("refreshToken return null token!");
                }
                return refreshToken;
            }
            else
            {
                // A failure status returns null unless throwException is true.
                if (throwException)
                    throw new FenrinixApiException(string.Format("[{0}]{1}", jobj["status"], jobj["info"].Value<string>()));
                return null;
            }
        }
        #endregion

        #region 设备总览

        /// <summary>
        /// 获取设备列表，用于前台设备总览
        /// </summary>
        /// <param name="token"></param>
        /// <param name="offset"></param>
        /// <param name="limit"></param>
        /// <returns></returns>
        public GetDevsResult GetDevs(string token, int offset = 0, int limit = 0)
        {
            //API默认返回所有结果
            page_Param page_param = null;
            //调用者传入offset且limit，返回自定结果
            if (offset != 0 || limit != 0)
            {
                // page is built only when offset or limit is non-zero. For example, offset 0 and
                // limit 20 send {offset:0, limit:20}, while both 0 send page as null.
                page_param = new page_Param
                {
                    offset = offset,
                    limit = limit
                };
            }

            #region 添加自定义HEAD
            //添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                // The token travels in the body alongside the optional paging object.
                request.AddJsonBody(new
                {
                    token = token,
                    page = page_param
                });
            };
            #endregion
            var jobj = PostJson(GetRootPath(ROOT_PATH) + "/fenrinixCloud/dev/getDevs", restRequestHeader);
            if (jobj == null)
                return new GetDevsResult();
            if (jobj["status"].Value<int>() == 0)
                return jobj["data"].ToObject<GetDevsResult>();
            else
                throw new FenrinixApiException(string.Format("[{0}]{1}", jobj["status"], jobj["info"].Value<string>()));

        }

        #endregion



        #region 设备列表
        /// <summary>
        /// 获取所有设备列表
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public GetAllDeviceListResult GetAllDeviceList(string token)
        {
            #region 添加自定义HEAD
            //添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                request.AddJsonBody(new
                {
                    token = token,
                });
            };
            #endregion
            var jojb = PostJson(GetRootPath(ROOT_PATH) + "/fenrinixCloud/dev/getAllDeviceList", restRequestHeader);
            // An empty body yields a default GetAllDeviceListResult.
            if (jojb == null)
                return new GetAllDeviceListResult();
            if (jojb["status"].Value<int>() == 0)
                return jojb["data"].ToObject<GetAllDeviceListResult>();
            else
                throw new FenrinixApiException(string.Format("[{0}]{1}", jojb["status"], jojb["info"].Value<string>()));

        }
        #endregion



        #region 监控选点
        /// <summary>
        /// 选中设备监控点列表
        /// </summary>
        /// <param name="lisdeviceids"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public GetDataPointInfoByDeviceResult GetDataPointInfoByDevice(string[] lisdeviceids, string token)
        {
            #region 添加自定义HEAD
            //添加自定义HEAD
            //AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            Action<IRestRequest> restRequestHeader = request =>
            {
                request.AddHeader("Content-Type", "application/json");//表单信息的Json传递格式
                // type is fixed at 1, and device_ids carries the given array unchanged.
                request.AddJsonBody(new
                {
                    device_ids = lisdeviceids,
                    type = 1,
                    token = token
                });
            };
            #endregion
            var jojb = PostJson(GetRootPath(ROOT_PATH) + "/fenrinixCloud/datadic/getDataPointInfoByDevice", restRequestHeader);
            if (jojb == null)
            {
                return new GetDataPointInfoByDeviceResult();
            }
            // Unlike the other calls here, the whole response object, not its "data" member, is
            // converted into the result.
            if (jojb["status"].Value<int>() == 0)
                return jojb.ToObject<GetDataPointInfoByDeviceResult>();
            else
                throw new FenrinixApiException(string.Format("[{0}]{1}", jojb["status"], jojb["info"].Value<string>()));
        }
        #endregion



    }
}
