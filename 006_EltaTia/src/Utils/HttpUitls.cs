/*
 * Wraps HTTP calls to a cloud API and a hub server. Get and PostUrl do the transport and turn any
 * exception into a logged empty string. The API methods build JSON bodies by string concatenation
 * and pick a base address, where a non-empty config value overwrites the static field so later
 * calls keep it. They then parse the response into a JObject, and all except RefreshToken return
 * null when the response text is empty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using EltaTia.Configurations;
using EltaTia.Devices.Models;

namespace EltaTia.Utils
{

    public class HttpUitls
    {
        /// <summary>
        /// One shared ConfigHelper; GetConfigCoreAsync is called on every request, so config
        /// changes apply to the next call.
        /// </summary>
        static ConfigHelper configHelper = new ConfigHelper();
        /// <summary>
        /// Default hub base address, replaced by GetAddr when the config's domin is neither null
        /// nor empty.
        /// </summary>
        public static string hubServer = "https://hub.cloud.example:7100";
        /// <summary>
        /// Default cloud API base address, replaced by the config's apiInter in each cloud method
        /// when that value is non-empty.
        /// </summary>
        public  static string apiInter = "https://api.cloud.example";
        
        /// <summary>
        /// Sends a GET with no proxy and no keep-alive, accepts gzip, and reads the whole body as
        /// UTF-8. GetResponse throws WebException on error statuses, so those, like network
        /// failures, are logged and become "". Callers therefore cannot tell a failure from an
        /// empty body.
        /// </summary>
        public  static string Get(string Url)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(Url);
                req.Proxy = null;
                req.KeepAlive = false;
                req.Method = "GET";
                req.ContentType = "application/json; charset=UTF-8";
                req.AutomaticDecompression = DecompressionMethods.GZip;
                HttpWebResponse webresponse = (HttpWebResponse)req.GetResponse();
                Stream stream = webresponse.GetResponseStream();
                StreamReader sr = new StreamReader(stream, Encoding.UTF8);
                string resultText = sr.ReadToEnd();
                sr.Close();
                stream.Close();
                if (webresponse != null)
                {
                    webresponse.Close();
                }
                if (req != null)
                {
                    req.Abort();
                }

                return resultText;
            }
            catch (Exception e)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "Get--", e));
                return "";
            }
        }


        /// <summary>
        /// Posts postData as UTF-8 JSON, adding a "Token" header only when token is non-empty. Any
        /// exception is logged and yields "".
        /// </summary>
        public static string PostUrl(string url,string postData,string token="")
        {

             
            string responseFromServer = "";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                if (token != "")
                {
                    request.Headers.Add("Token", token);
                }
                request.ContentType = "application/json";
                // An ApiTimeOut of 0 means not set and falls back to 120000 ms, two minutes. Any
                // other value is used as milliseconds, as HttpWebRequest.Timeout expects.
                if(configHelper.GetConfigCoreAsync().ApiTimeOut == 0)
                {
                    request.Timeout = 120000;
                }
                else
                {
                    request.Timeout = configHelper.GetConfigCoreAsync().ApiTimeOut;
                }
                
                #region 添加Post 参数                
                byte[] data = Encoding.UTF8.GetBytes(postData);
                // ContentLength must be the UTF-8 byte count, not the character count, and must be
                // set before GetRequestStream. Non-ASCII text takes more than one byte per
                // character.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Close();
                }
                #endregion
                using (StreamReader sr = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream(), Encoding.UTF8))
                {
                    
                    responseFromServer = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "PostUrl----", e));
            }
            return responseFromServer;
        }


        /// <summary>
        /// Posts account and password to the login endpoint and returns the parsed reply. It
        /// returns null when no base address is set or the request failed.
        /// </summary>
        public static JObject Login_API(string fenrinixName, string pwd)
        {
            string responseFromServer = "";
            // The password is sent lower-cased, so "AbC1" goes out as "abc1".
            pwd = pwd.ToLower();
            string postdata = "{\"account\":\"" + fenrinixName + "\",\"password\":\"" + pwd + "\"}";
            string str1 = configHelper.GetConfigCoreAsync().apiInter;
            // If both the config value and the static field are empty, no request is sent and the
            // empty response leads to the null return.
            if (str1 !="")
            {
                HttpUitls.apiInter = str1;
            }
            if (HttpUitls.apiInter != "")
            {
                responseFromServer = PostUrl(HttpUitls.apiInter + @"/fenrinixCloud/user/login", postdata);
            } 
            if (responseFromServer == "")
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Warning, "登录请求失败！"));
                return null;
            }

            // The cast assumes the reply's top level is a JSON object.
            JObject JO = (JObject)JsonConvert.DeserializeObject(responseFromServer);
            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Verbose, $"Login_API--{DateTime.Now.ToString("HH:mm:ss:fff")}"));
            return JO;
        }
        /// <summary>
        /// Sends the token in the query string through Get, not in a body. Unlike the other methods
        /// there is no empty-response branch before parsing.
        /// </summary>
        public static JObject RefreshToken(string token)
        {
            string responseFromServer = "";
            string postdata = "{\"token\":\"" + token + "\"}";
            string str1 = configHelper.GetConfigCoreAsync().apiInter;
            if (str1 != "")
            {
                HttpUitls.apiInter = str1;
            }
            if (HttpUitls.apiInter != "")
            {
                responseFromServer = Get(HttpUitls.apiInter + "/fenrinixCloud/user/refreshToken?token=" + token);
            }

            JObject JO = (JObject)JsonConvert.DeserializeObject(responseFromServer);
            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Verbose, $"RefreshToken--{DateTime.Now.ToString("HH:mm:ss:fff")}"));
            return JO;
        }
        /// <summary>
        /// Posts the token in the JSON body to the device-list endpoint and logs the full reply at
        /// Verbose level.
        /// </summary>
        public static JObject GetDeciveList_API(string token,string seek="")
        {
            string responseFromServer="";
            string postdata = "{\"token\":\"" + token +  "\"}";
            string str1 = configHelper.GetConfigCoreAsync().apiInter;
            if (str1 != "")
            {
                HttpUitls.apiInter = str1;
            }
            if (HttpUitls.apiInter != "")
            {
                responseFromServer = PostUrl(HttpUitls.apiInter + @"/fenrinixCloud/dev/getDevs", postdata);
            } 
            if (responseFromServer == "")
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Warning,"获取设备列表请求失败！"));
                return null;
            }

            JObject JO = (JObject)JsonConvert.DeserializeObject(responseFromServer);
            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Verbose, $"GetDeciveList_API--{DateTime.Now.ToString("HH:mm:ss:fff")}:{JO.ToString()}"));
            return JO;
        }
        /// <summary>
        /// Asks the hub server for device server addresses, posting no token. JArray.ToString()
        /// yields JSON array text, so ids ["a","b"] with queryFlag 1 give a body with "type":1 and
        /// "deviceNos":["a","b"].
        /// </summary>
        public static JObject GetAddr(List<string> lisdeviceids, int queryFlag)
        {
            string responseFromServer = "";
            
            JArray deviceids = new JArray();
            for (int i = 0; i < lisdeviceids.Count; i++)
            {
                deviceids.Add(lisdeviceids[i]);
            }
            string postdata = "{\"type\":"+ queryFlag+",\"deviceNos\":"+ deviceids +"}";
            string str2 = configHelper.GetConfigCoreAsync().domin;
            // IsNullOrEmpty keeps the current hubServer for both null and empty config values.
            if(!string.IsNullOrEmpty( str2))
            {
                hubServer = str2;
            }
            responseFromServer = PostUrl(hubServer + @"/device/getDevServerAddr", postdata);
            if (responseFromServer == "")
            {
                  fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Warning,"查询服务器地址请求失败！"));
                return null;
            }

            JObject JO = (JObject)JsonConvert.DeserializeObject(responseFromServer);
            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Verbose, $"GetAddr--{DateTime.Now.ToString("HH:mm:ss:fff")}:{JO.ToString()}"));
            return JO;
        }

        public static JObject GetDataPoint_API( List<string> deviceIds,  string token)
        {
            string responseFromServer = "";
            JArray JAdeviceIds = new JArray();
            for (int i = 0; i < deviceIds.Count; i++)
            {
                JAdeviceIds.Add(deviceIds[i]);
            }
            // isGetEdgeJson is always 1 here; the token travels in the body rather than as a
            // header.
            string postdata = "{\"deviceIds\":" + JAdeviceIds + ",\"isGetEdgeJson\":1,\"token\":\"" + token + "\"}";
            string str1 = configHelper.GetConfigCoreAsync().apiInter;
            if (str1 != "")
            {
                HttpUitls.apiInter = str1;
            }
            if (HttpUitls.apiInter != "")
            {
                responseFromServer = PostUrl(HttpUitls.apiInter + "/fenrinixCloud/datadic/getDataPointInfoByDevice", postdata);
            }
           
            if (responseFromServer == "")
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Warning,"GetDataPointHisdpValue_API--获取数据点请求失败！"));
                return null;
            }

            JObject JO = (JObject)JsonConvert.DeserializeObject(responseFromServer);

            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Verbose, $"GetDataPoint_API--{DateTime.Now.ToString("HH:mm:ss:fff")}:{JO.ToString()}"));
            return JO;
        }
          /// <summary>
          /// Uses the base url supplied by the caller instead of config and sends the token as a
          /// header. Each DataPointInfo becomes one object in devDatapoints.
          /// </summary>
          public static JObject GetDataPointHisdpValue_API(List<DataPointInfo> lisdp,string url, string token)
        {
             
           string responseFromServer = "";
           JArray JAdlisdp = new JArray();
            for (int i = 0; i < lisdp.Count; i++)
            {
                // deviceNo and slaveIndex go in as strings, and datapointId as a number parsed
                // from DpId. For example DevId "D1", SlaveIndex 2 and DpId "15" give
                // "deviceNo":"D1","slaveIndex":"2","datapointId":15. A non-numeric DpId makes
                // int.Parse throw, and this method does not catch it.
                JObject dpObj = (JObject)JsonConvert.DeserializeObject("{\"deviceNo\":\"" + lisdp[i].DevId + "\",\"slaveIndex\":\"" + lisdp[i].SlaveIndex + "\",\"datapointId\":"+int.Parse(lisdp[i].DpId)+"}");
                JAdlisdp.Add(dpObj); 
            }
            string postdata = "{\"devDatapoints\":" + JAdlisdp + "}";
            JObject JOdata = (JObject)JsonConvert.DeserializeObject(postdata);
            responseFromServer = PostUrl(url+ "/history/lastDatapoint", postdata,token);
            // An empty reply, including one caused by a failed POST, returns null without parsing.
            if (responseFromServer == "")
            {
                fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Warning,"GetDataPointHisdpValue_API--获取数据点值请求失败！"));
                return null;
            }

            JObject JO = (JObject)JsonConvert.DeserializeObject(responseFromServer); 
            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Verbose, $"GetDataPointHisdpValue_API--{DateTime.Now.ToString("HH:mm:ss:fff")}:{JO.ToString()}"));
           
            return JO;
          
        }
 
    }
}
