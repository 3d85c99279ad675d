/*
 * Shared HTTP plumbing for the cloud API clients. PostJson and GetJson send one RestSharp request,
 * log every attempt, and retry WebExceptions up to a count the caller gives. They return the
 * parsed JSON object and leave status checks to the caller. Subclasses supply their host through
 * GetCustomRootPath, and GetRootPath prefers that value over a built-in default when it is
 * non-empty. Configuration is loaded once in the constructor and supplies the POST timeout and the
 * root path override. Each attempt's log text is built in a StringBuilder and queued in a finally
 * block, so successes and failures are both recorded.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Serilog.Events;
using System;
using System.Net;
using System.Text;
using System.Threading;
using EltaTia.Configrations;
using EltaTia.Configurations;
using EltaTia.Exceptions;
using EltaTia.Utils;

namespace EltaTia.CloudAPIs
{
    /// <summary>
    /// Derived classes must implement GetCustomRootPath; the protected constructor means only
    /// subclasses create instances.
    /// </summary>
    public abstract class BaseAPI
    {
        protected ConfigHelper configHelper;
        /// <summary>
        /// Milliseconds (three minutes); PostJson uses it only when ApiTimeOut is 0, while GetJson
        /// always uses it.
        /// </summary>
        protected const int TIMEOUT = 180000;
        /// <summary>
        /// Read once per instance, so configuration changes made after construction are not seen by
        /// that instance.
        /// </summary>
        protected InternalConfig internalConfig;

        /// <summary>
        /// 非超时异常，再次调用的间隔时间
        /// </summary>
        private const int NOT_TIME_OUT_REPEAT_INTERVAL_MS = 3000;

        protected BaseAPI()
        {
            this.configHelper = new ConfigHelper();
            internalConfig = configHelper.GetConfigCoreAsync();
        }

        /// <summary>
        /// Builds the client and request once and lets acRestRequest add headers and body. It then
        /// loops: each pass waits one second, executes, logs, and either returns the parsed object,
        /// returns null for an empty body, or throws. Only WebException is retried. With
        /// repeatTimes 3, attempts 1 and 2 continue and attempt 3 rethrows, so at most three
        /// attempts are made; repeatTimes 0 or 1 means a single attempt. Any other exception,
        /// including JSON parse errors, propagates at once.
        /// </summary>
        protected JObject PostJson(string url, Action<IRestRequest> acRestRequest, uint repeatTimes = 0)
        {
            #region 创建单个远端链接配置，然后建立远端链接

            RestClient client = new RestClient(url);
            // A configured ApiTimeOut of 0 means the built-in default.
            client.Timeout = internalConfig.ApiTimeOut!=0? internalConfig.ApiTimeOut:TIMEOUT;//超时时间
            client.ConfigureWebRequest(r =>
            {
                //解决并发的链接的大量Time_Wait问题
                r.KeepAlive = false;
            });//创建链接，url指API
            #endregion
            var request = new RestRequest(Method.POST);//设置请求方式

            //acAddHeader AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            if (acRestRequest != null)
            {
                // Runs once, before the loop, so every retry re-sends the same request object with
                // the same headers and body.
                acRestRequest(request);//属于此API的自定义header

            }


            //设置调用次数，多次调用
            uint index = 0;

            while (true)
            {
                // This one-second pause comes before every attempt, the first one included.
                Thread.Sleep(1000);
                index++;

                //执行请求！
                IRestResponse response = client.Execute(request);
                //在线日志
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("===============API===============");
                sb.AppendFormat("URL:{0}", client.BaseUrl.AbsolutePath);
                sb.AppendLine();
                sb.AppendFormat("StatusCode:{0}", (int)(response.StatusCode));
                sb.AppendLine();

                try
                {
                    #region response返回前的异常处理
                    //response返回前的异常处理
                    if (response.ErrorException != null)
                    {
                        sb.AppendLine("Respone Error");
                        sb.AppendLine(response.ErrorException.Message ?? "");
                        sb.AppendLine(response.ErrorException.StackTrace ?? "");
                        // The error is thrown inside the try so that a WebException reaches the
                        // retry handler below and the finally block still logs.
                        throw response.ErrorException;
                    }


                    // A non-200 status is only logged; processing continues and the body is still
                    // parsed.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        sb.AppendLine("Respone result is not OK");
                        sb.AppendLine(string.Format("{0}", response.StatusCode));
                        sb.AppendLine(response.Content);
                    }

                    #endregion


                    // An empty body would fail JSON parsing, so null is returned instead, and
                    // callers check for null.
                    if (response.ContentLength == 0)
                        return null;//httpcode2xx 没有内容

                    // A body that is not a JSON object makes this throw, and that exception is not
                    // retried.
                    JObject jobj = JsonConvert.DeserializeObject<JObject>(response.Content);//获取Object类型结果
                    //***************************************
                    //是否返回非正常结果 status!=0
                    //***************************************
                    int status = -1;
                    // status and info feed only the log line; the returned object is left
                    // untouched.
                    string info = string.Empty;
                    JToken tokenValue;
                    // Services report their result under "status" or, failing that, "code"; status
                    // stays -1 when neither key is present.
                    if (jobj.TryGetValue("status", out tokenValue))
                    {
                        status = tokenValue.Value<int>();
                    }
                    else
                    {
                        if (jobj.TryGetValue("code", out tokenValue))
                        {
                            status = tokenValue.Value<int>();
                        }
                    }

                    JToken tokenInfoValue;
                    if (jobj.TryGetValue("info", out tokenInfoValue))
                    {
                        info = tokenInfoValue.Value<string>();
                    }

                    // Logged as "[status]info", e.g. "RESPONSE:[-1]" when the body has neither a
                    // status nor an info key.
                    sb.AppendFormat("RESPONSE:{0}", string.Format("[{0}]{1}", status, info));
                    sb.AppendLine();

                    return jobj;
                }
                catch (System.Net.WebException webEx)
                {
                    //请求超时的用重试处理，其余略过逻辑
                    if (repeatTimes > 0)
                    {
                        sb.AppendLine(string.Format("call times {0}/{1}", index, repeatTimes));
                        // index counts attempts from 1, so with repeatTimes 3, retries happen only
                        // after attempts 1 and 2.
                        if (index < repeatTimes)
                        {
                            // A timeout has already waited out the full client timeout, so only
                            // other network errors add the extra three-second pause.
                            if (WebExceptionStatus.Timeout != webEx.Status)
                            {
                                //1.当前次数小于规定次数。2.并不是Timeout
                                Thread.Sleep(NOT_TIME_OUT_REPEAT_INTERVAL_MS);//规避性等待        
                            }
                            // continue still runs the finally block, so each failed attempt gets
                            // its own log entry.
                            continue;//重试逻辑
                        }
                    }
                    // A bare throw keeps the original stack trace, and the finally block logs
                    // before the exception leaves.
                    throw;//将这个异常跑抛出去。异常要在日志记录
                }
                finally
                {

                    sb.Append("========================================");
                    // Queued at Information level whether the attempt succeeded, returned null or
                    // threw.
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Information, sb.ToString()));
                }
            }


        }





        /// <summary>
        /// Same flow as PostJson but with a GET request. It differs in two ways: it uses the fixed
        /// TIMEOUT instead of the configured one, and it does not pause one second before each
        /// attempt.
        /// </summary>
        protected JObject GetJson(string url, Action<IRestRequest> acRestRequest, uint repeatTimes = 0)
        {
            #region 创建单个远端链接配置，然后建立远端链接

            RestClient client = new RestClient(url);
            client.Timeout = TIMEOUT;//超时时间
            client.ConfigureWebRequest(r =>
            {
                //解决并发的链接的大量Time_Wait问题
                r.KeepAlive = false;
            });//创建链接，url指API


            #endregion
            var request = new RestRequest(Method.GET);//设置请求方式

            //acAddHeader AddHeader函数在调用时 header的键必须和IRestRequest接口设计一致
            if (acRestRequest != null)
            {
                // As in PostJson, applied once and reused by every attempt.
                acRestRequest(request);//属于此API的自定义header

            }


            //设置调用次数，多次调用
            uint index = 0;

            while (true)
            {
                index++;

                //执行请求！
                IRestResponse response = client.Execute(request);
                //在线日志
                StringBuilder sb = new StringBuilder();
                sb.AppendLine();
                sb.AppendLine("===============API===============");
                sb.AppendFormat("URL:{0}", client.BaseUrl.AbsolutePath);
                sb.AppendLine();
                sb.AppendFormat("StatusCode:{0}", (int)(response.StatusCode));
                sb.AppendLine();

                try
                {
                    #region response返回前的异常处理
                    //response返回前的异常处理
                    if (response.ErrorException != null)
                    {
                        sb.AppendLine("Respone Error");
                        sb.AppendLine(response.ErrorException.Message ?? "");
                        sb.AppendLine(response.ErrorException.StackTrace ?? "");
                        throw response.ErrorException;
                    }


                    // A non-200 status is logged only, not thrown.
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        sb.AppendLine("Respone result is not OK");
                        sb.AppendLine(string.Format("{0}", response.StatusCode));
                        sb.AppendLine(response.Content);
                    }

                    #endregion


                    #region IRestResponse 返回对象类型的异常处理
                    //当API未返回Content属性Content属性
                    //无异常信息，返回null
                    //Error：Unexpected character encountered while parsing value: <. Path '', line 0, position 0.错误！
                    //由上面信息可以看出此API，无Content返回，固我们单独判断Response.ContentLength
                    if (response.ContentLength == 0)
                        return null;//httpcode2xx 没有内容

                    #endregion

                    JObject jobj = JsonConvert.DeserializeObject<JObject>(response.Content);//获取Object类型结果
                    //***************************************
                    //是否返回非正常结果 status!=0
                    //***************************************
                    int status = -1;
                    string info = string.Empty;
                    JToken tokenValue;
                    // Same status-then-code lookup as PostJson, used only for the log line.
                    if (jobj.TryGetValue("status", out tokenValue))
                    {
                        status = tokenValue.Value<int>();
                    }
                    else
                    {
                        if (jobj.TryGetValue("code", out tokenValue))
                        {
                            status = tokenValue.Value<int>();
                        }
                    }

                    JToken tokenInfoValue;
                    if (jobj.TryGetValue("info", out tokenInfoValue))
                    {
                        info = tokenInfoValue.Value<string>();
                    }

                    sb.AppendFormat("RESPONSE:{0}", string.Format("[{0}]{1}", status, info));
                    sb.AppendLine();

                    return jobj;
                }
                catch (System.Net.WebException webEx)
                {

                    //请求超时的用重试处理，其余略过逻辑
                    if (repeatTimes > 0)
                    {
                        sb.AppendLine(string.Format("call times {0}/{1}", index, repeatTimes));
                        // Same attempt counting as PostJson: repeatTimes 2 allows two attempts in
                        // total.
                        if (index < repeatTimes)
                        {
                            if (WebExceptionStatus.Timeout != webEx.Status)
                            {
                                //1.当前次数小于规定次数。2.并不是Timeout
                                Thread.Sleep(NOT_TIME_OUT_REPEAT_INTERVAL_MS);//规避性等待        
                            }
                            continue;//重试逻辑
                        }
                    }
                    throw;//将这个异常跑抛出去。异常要在日志记录
                }
                finally
                {

                    sb.Append("========================================");
                    fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Information, sb.ToString()));
                }
            }


        }
        protected string GetRootPath(string @default)
        {
            var result = GetCustomRootPath(internalConfig);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }
            return @default;
        }

        /// <summary>
        /// Each subclass chooses which InternalConfig field overrides its host.
        /// </summary>
        protected abstract string GetCustomRootPath(InternalConfig config);


    }



}
