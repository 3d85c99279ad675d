/*
 * Provides shared JSON-over-HTTP plumbing for cloud API clients. Subclasses get a base address
 * from GetRootPath, which reads the "urls" configuration and asks the subclass's GetCustomRootPath
 * for an override, then call PostJson or GetJson. Both methods build a RestSharp client with a
 * 15-second timeout, keep-alive disabled and a proxy from the "proxy" configuration. They let the
 * caller's callback add parameters, then send the same request in a loop that retries only on
 * WebException. Each attempt writes one debug log entry through the injected logger. A transport
 * error or non-200 status becomes an exception rather than a null result.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Exceptions;

namespace CyroTo.CloudAPIs
{
    /// <summary>
    /// API基类，使用RestSharp库对服务器API进行访问
    /// </summary>
    public abstract class BaseAPI
    {
        #region     declare
        /// <summary>
        /// Receives one debug entry per HTTP attempt from PostJson and GetJson, passed together
        /// with the concrete subclass name.
        /// </summary>
        protected readonly ISimpleLogger logHelper;
        /// <summary>
        /// 配置文件管理器
        /// </summary>
        protected readonly ConfigHelper configHelper;
        /// <summary>
        /// 默认请求超时时间(15s)
        /// </summary>
        protected const int TIMEOUT = 15 * 1000;
        /// <summary>
        /// 非超时的重复调用间隔时间(ms)
        /// </summary>
        const int NOT_TIME_OUT_REPEAT_INTERVAL_MS = 3000;
        #endregion

        #region     virtual method
        /// <summary>
        /// 获取自定义服务器域名地址的配置
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        protected abstract string GetCustomRootPath(UrlsConfig config);
        #endregion

        #region     method
        /// <summary>
        /// 基于提供的API接口创建一个
        /// </summary>
        /// <param name="logHelper"></param>
        protected BaseAPI(ISimpleLogger logHelper, ConfigHelper configHelper)
        {
            // Both dependencies are required, so a null argument fails at construction rather than
            // on the first request or configuration lookup.
            this.logHelper = logHelper ?? throw new ArgumentNullException("logHelper");
            this.configHelper = configHelper ?? throw new ArgumentNullException("configHelper");
        }

        /// <summary>
        /// 基于Post的Json Api调用
        /// </summary>
        /// <param name="url">完整Url地址</param>
        /// <param name="config">api调用参数配置</param>
        /// <param name="repeatTimes">失败重试次数</param>
        /// <returns>返回解析为Json的结果，请在自己的业务逻辑里解析返回值</returns>
        protected async Task<JObject> PostJson(string url, Action<RestSharp.IRestRequest> config, uint repeatTimes = 0)
        {
            // A new client is built on every call, and the proxy is resolved from configuration
            // each time rather than once per instance.
            RestSharp.RestClient client = new RestSharp.RestClient(url)
            {
                Timeout = TIMEOUT,
                //sets proxy
                Proxy = await GetProxy()
            };
            //set keepalive false
            //to aviod (503) The underlying connection was closed: The server committed a protocol violation. Section=ResponseStatusLine
            client.ConfigureWebRequest(r => r.KeepAlive = false);


            RestSharp.RestRequest request = new RestSharp.RestRequest(RestSharp.Method.POST);
            // Default form content type. The config callback runs afterwards and can add its own
            // headers and body, as the JSON callers in this namespace do.
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");


            //add params
            config?.Invoke(request);

            uint times = 0;
            // times is incremented before each attempt, and the catch block retries only while
            // times < repeatTimes. Trace with repeatTimes = 3: attempts run with times 1, 2 and 3.
            // Failures at 1 and 2 continue, and the failure at 3 rethrows, giving at most three
            // sends. With repeatTimes 0 or 1, the first WebException is rethrown, so there is a
            // single send.
            while (times++ <= repeatTimes)     //times + 1 = actual call times
            {
                // The same request object is re-sent on every attempt, so whatever the callback
                // added is reused unchanged.
                RestSharp.IRestResponse response = await client.ExecutePostAsync(request);

                // A fresh log buffer is built for each attempt. The finally block flushes it, so
                // every attempt produces exactly one debug entry, whether it succeeds or fails.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("===============CertAPIHelper===============");
                sb.AppendFormat("URL:{0}", client.BaseUrl.AbsolutePath);
                sb.AppendLine();
                sb.AppendFormat("StatusCode:{0}", (int)response.StatusCode);
                sb.AppendLine();

                try
                {
                    #region     handle response
                    // A transport-level failure is rethrown here; if it is a WebException, the
                    // catch below decides whether to retry, and any other type propagates at once.
                    if (response.ErrorException != null)
                    {
                        sb.AppendLine("Respone Error");
                        sb.AppendLine(response.ErrorException.Message ?? "");
                        sb.AppendLine(response.ErrorException.StackTrace ?? "");
                        throw response.ErrorException;
                    }

                    // Any status other than 200 is reported as a server exception carrying the
                    // response body, including other 2xx codes such as 201 or 204.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        sb.AppendLine("Respone result is not OK");
                        sb.AppendLine($"{response.StatusCode}");
                        sb.AppendLine(response.Content);
                        throw new FenrinixApiServerException($"[{(int)response.StatusCode}]Call [{client.BaseUrl.AbsolutePath}] failed!", response.Content);
                    }

                    // An empty body returns null without any attempt to parse it; the finally
                    // block still logs the attempt.
                    if (response.ContentLength == 0)
                    {
                        return null;
                    }
                    #endregion

                    // The body must be a JSON object. An array or non-JSON text makes
                    // deserialization throw an exception that is not a WebException, so it is
                    // never retried.
                    JObject jsonData = JsonConvert.DeserializeObject<JObject>(response.Content);

                    //处理status和code两种字段
                    int status = -1;
                    string info = string.Empty;
                    // Used only for the log line. status is taken from "status", or from "code"
                    // when "status" is absent, and stays -1 if neither exists. For example,
                    // {"code":5,"info":"x"} logs as [5]x. The returned object is not altered.
                    if (jsonData.TryGetValue("status", out JToken value))
                    {
                        status = value.Value<int>();
                    }
                    else if (jsonData.TryGetValue("code", out value))
                    {
                        status = value.Value<int>();
                    }

                    if (jsonData.TryGetValue("info", out value))
                    {
                        info = value.Value<string>();
                    }
                    sb.AppendFormat("RESPONSE:{0}", $"[{status}]{info}");
                    sb.AppendLine();
                    return jsonData;
                }
                catch (WebException ex)
                {
                    // With repeatTimes 0 the counter line is skipped and the exception is rethrown
                    // immediately.
                    if (repeatTimes > 0)
                    {
                        sb.AppendLine($"call times {times}/{repeatTimes}");
                        if (times < repeatTimes)
                        {
                            if (WebExceptionStatus.Timeout != ex.Status)
                            {
                                // ConfigureAwait(false) lets the retry resume on a pool thread
                                // instead of the caller's context.
                                await Task.Delay(NOT_TIME_OUT_REPEAT_INTERVAL_MS).ConfigureAwait(false);
                            }
                            continue;
                        }
                    }
                    throw;
                }
                finally
                {
                    sb.Append("========================================");
                    // Runs on return, continue and throw alike, so the buffered details reach the
                    // log even when the attempt fails.
                    logHelper.Debug(sb.ToString(), this.GetType().Name);
                }
            }
            return null;
        }

        /// <summary>
        /// 基于Get的Json Api调用
        /// </summary>
        /// <param name="url">完整Url地址</param>
        /// <param name="config">api调用参数配置</param>
        /// <param name="repeatTimes">失败重试次数</param>
        /// <returns>返回解析为Json的结果，请在自己的业务逻辑里解析返回值</returns>
        protected async Task<JObject> GetJson(string url, Action<RestSharp.IRestRequest> config, uint repeatTimes = 0)
        {
            // Mirrors PostJson step for step. The differences are the GET method, no default
            // Content-Type header, and "Get" instead of "Call" in the failure message. The retry
            // and logging rules are identical.
            RestSharp.RestClient client = new RestSharp.RestClient(url)
            {
                Timeout = TIMEOUT,
                //sets proxy
                Proxy = await GetProxy()
            };
            //set keepalive false
            //to aviod (503) The underlying connection was closed: The server committed a protocol violation. Section=ResponseStatusLine
            client.ConfigureWebRequest(r => r.KeepAlive = false);


            // No body or content type is set here; parameters come from the URL or from the
            // callback.
            RestSharp.RestRequest request = new RestSharp.RestRequest(RestSharp.Method.GET);


            //add params
            config?.Invoke(request);

            uint times = 0;
            // Same counting as PostJson: repeatTimes 3 allows at most three sends, and 0 or 1
            // allows one.
            while (times++ <= repeatTimes)     //times + 1 = actual call times
            {
                RestSharp.IRestResponse response = await client.ExecuteGetAsync(request);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("===============CertAPIHelper===============");
                sb.AppendFormat("URL:{0}", client.BaseUrl.AbsolutePath);
                sb.AppendLine();
                sb.AppendFormat("StatusCode:{0}", (int)response.StatusCode);
                sb.AppendLine();

                try
                {
                    #region     handle response
                    if (response.ErrorException != null)
                    {
                        sb.AppendLine("Respone Error");
                        sb.AppendLine(response.ErrorException.Message ?? "");
                        sb.AppendLine(response.ErrorException.StackTrace ?? "");
                        throw response.ErrorException;
                    }

                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        sb.AppendLine("Respone result is not OK");
                        sb.AppendLine($"{response.StatusCode}");
                        sb.AppendLine(response.Content);
                        throw new FenrinixApiServerException($"[{(int)response.StatusCode}]Get [{client.BaseUrl.AbsolutePath}] failed!", response.Content);
                    }

                    // An empty body returns null before any JSON parsing.
                    if (response.ContentLength == 0)
                    {
                        return null;
                    }
                    #endregion

                    JObject jsonData = JsonConvert.DeserializeObject<JObject>(response.Content);

                    //处理status和code两种字段
                    int status = -1;
                    string info = string.Empty;
                    if (jsonData.TryGetValue("status", out JToken value))
                    {
                        status = value.Value<int>();
                    }
                    else if (jsonData.TryGetValue("code", out value))
                    {
                        status = value.Value<int>();
                    }

                    if (jsonData.TryGetValue("info", out value))
                    {
                        info = value.Value<string>();
                    }
                    sb.AppendFormat("RESPONSE:{0}", $"[{status}]{info}");
                    sb.AppendLine();
                    return jsonData;
                }
                catch (WebException ex)
                {
                    if (repeatTimes > 0)
                    {
                        sb.AppendLine($"call times {times}/{repeatTimes}");
                        if (times < repeatTimes)
                        {
                            if (WebExceptionStatus.Timeout != ex.Status)
                            {
                                await Task.Delay(NOT_TIME_OUT_REPEAT_INTERVAL_MS).ConfigureAwait(false);
                            }
                            continue;
                        }
                    }
                    throw;
                }
                finally
                {
                    sb.Append("========================================");
                    logHelper.Debug(sb.ToString(), this.GetType().Name);
                }
            }
            return null;
        }

        /// <summary>
        /// 获取最新的采集器服务配置
        /// </summary>
        /// <returns></returns>
        protected async Task<string> GetRootPath(string @default)
        {
            // The "urls" config is read on every call. If the subclass override yields a non-empty
            // value, that value is returned. If it yields null or "", or the config itself is
            // null, @default is returned unchanged.
            UrlsConfig config = await configHelper.GetJsonFileConfigAsync<UrlsConfig>("urls");
            if (config != null)
            {
                string rootPath = GetCustomRootPath(config);
                return string.IsNullOrEmpty(rootPath) ? @default : rootPath;
            }
            return @default;
        }

        /// <summary>
        /// 获取全局配置的代理
        /// </summary>
        /// <returns></returns>
        protected virtual async Task<IWebProxy> GetProxy()
        {
            // Only a ProxyEnable value of exactly true builds a proxy, using the Http value as its
            // address. A missing config or any other flag value returns null.
            ProxyConfig proxy = await configHelper.GetJsonFileConfigAsync<ProxyConfig>("proxy");
            if (proxy?.ProxyEnable == true)
            {
                return new WebProxy(proxy.Http);
            }
            return null;
        }
        #endregion
    }
}
