/*
 * Asks an update server for the latest released version, decides whether it is newer than the
 * running build, and acts on the server's advice. CheckUpdate drives the flow. It reads the
 * current product version and calls CheckUpdateResult, which POSTs the query and deserializes an
 * UpdateResult. It then passes VersionNum to the static CheckVersionNewer comparer. A forced
 * update tells the user and ends the process, while any other newer version is reported back as
 * true. The ConfigHelper field is static, so every UpdateAPI constructed replaces the helper that
 * all instances read.
 */
using Newtonsoft.Json;
using RestSharp;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using EltaTia.Configrations;
using EltaTia.Configurations;
using EltaTia.Exceptions;
using EltaTia.Utils;

namespace EltaTia.AutoUpdate
{
    public class UpdateAPI
    {
        /// <summary>
        /// Used only when the configured updateUrl is null or empty.
        /// </summary>
        const string API_HOST = "http://update.pc.cloudvendor.example:8100";
        /// <summary>
        /// Timeout in milliseconds (three minutes), used when the configured ApiTimeOut is 0.
        /// </summary>
        protected const int TIMEOUT = 180000;
        /// <summary>
        /// Placeholder 0 takes the host and placeholder 1 the version string, which CheckUpdate
        /// prefixes with "v".
        /// </summary>
        const string checkUpdateUri = "{0}/update/operates/getParam?softName=OPC&version={1}";

        static ConfigHelper configHelper;
        public UpdateAPI()
        {
            configHelper = new ConfigHelper();
        }
        public UpdateResult CheckUpdateResult(string version)
        {
            InternalConfig Settings = configHelper.GetConfigCoreAsync();
            // The whole query, version included, goes in the URL; the POST below carries no body.
            RestClient client = new RestClient(new Uri(string.Format(checkUpdateUri, string.IsNullOrEmpty(Settings.updateUrl) ? API_HOST : Settings.updateUrl, version)));
            client.Timeout = Settings.ApiTimeOut == 0 ? TIMEOUT : Settings.ApiTimeOut;//超时时间

            // With KeepAlive off, each connection is closed after its response.
            client.ConfigureWebRequest(r =>
            {
                //解决并发的链接的大量Time_Wait问题
                r.KeepAlive = false;
            });//创建链接，url指API
            var request = new RestRequest(Method.POST);//设置请求方式

            //执行请求！
            IRestResponse response = client.Execute(request);
            // Transport failures are rethrown unchanged, so CheckUpdate's catch receives the
            // original exception.
            if (response.ErrorException != null)
            {
                throw response.ErrorException;
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {

                // Any status other than 200 becomes an exception holding the numeric code, the
                // path with query, and the body, e.g. "[500]Call [...] failed!Content is ...".
                throw new FenrinixApiException(String.Format("[{0}]Call [{1}] failed!Content is {2}",
                    (int)response.StatusCode,
                    client.BaseUrl.PathAndQuery,
                    response.Content));
            }
            // The raw body is logged at Verbose before parsing, so it is still recorded if
            // deserialization throws.
            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Verbose, response.Content));
            // The JSON keys path, version and advice map onto UpdateResult through its
            // JsonProperty attributes.
            UpdateResult RESPONSE_DATA = JsonConvert.DeserializeObject<UpdateResult>(response.Content);
            fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Information, string.Format("version:{0},Advice:{1}", RESPONSE_DATA.Version, RESPONSE_DATA.Advice)));

            return RESPONSE_DATA;

        }

        public static bool CheckVersionNewer(string version, string currentVersion)
        {
            bool isNewResult = false;
            string[] newVersionStr;
            string[] currentVersionStr;
            if (version.Contains("-"))
            {
                // Example: "2.0.1-rc" becomes ["2","0","1"].
                newVersionStr = version.Substring(0, version.IndexOf('-')).Split(new char[] { '.' });
            }
            else
            {
                newVersionStr = version.Split(new char[] { '.' });
            }
            if (currentVersion.Contains("-"))
            {
                currentVersionStr = currentVersion.Substring(0, currentVersion.IndexOf('-')).Split(new char[] { '.' });
            }
            else
            {
                currentVersionStr = currentVersion.Split(new char[] { '.' });
            }
            if (int.TryParse(newVersionStr[0], out int num1))
            {
                if (num1 > int.Parse(currentVersionStr[0]))
                {

                    isNewResult = true;
                }
                else if (num1 == int.Parse(currentVersionStr[0]))
                {
                    if (int.TryParse(newVersionStr[1], out int num2))
                    {
                        if (num2 > int.Parse(currentVersionStr[1]))
                        {
                            isNewResult = true;
                        }
                        else if (num2 == int.Parse(currentVersionStr[1]))
                        {
                            if (int.TryParse(newVersionStr[2], out int num3))
                            {
                                if (num3 > int.Parse(currentVersionStr[2]))
                                {
                                    isNewResult = true;
                                }
                                else if (num3 == int.Parse(currentVersionStr[2]))
                                {
                                    // Equal fourth parts fall into the else below, so identical
                                    // versions never count as newer.
                                    if (int.TryParse(newVersionStr[3], out int num4))
                                    {
                                        if (num4 > int.Parse(currentVersionStr[3]))
                                        {
                                            isNewResult = true;
                                        }
                                        else
                                        {
                                            isNewResult = false;
                                        }
                                    }
                                    else
                                    {
                                        isNewResult = false;
                                    }
                                }

                            }
                            else
                            {
                                isNewResult = false;
                            }
                        }
                    }
                    else
                    {
                        isNewResult = false;
                    }
                }
            }
            else
            {
                isNewResult = false;
            }
            return isNewResult;
        }



        /// <summary>
        /// When flag is 1, a forced update also starts a background thread that calls
        /// frmMain.CloseData before the user is told. Returns true only for a newer version whose
        /// advice is not "force". Returns false when no newer version exists, or when any step
        /// throws, after logging the error.
        /// </summary>
        public bool CheckUpdate(int flag)
        {
            try
            {
                bool isUpdateSoftware = false;
                InternalConfig Settings = configHelper.GetConfigCoreAsync();
                string productVersion = Application.ProductVersion.ToString();
                UpdateResult updateResult = CheckUpdateResult("v" + productVersion);//有更新
                if (CheckVersionNewer(updateResult.VersionNum, productVersion))
                {
                    // The match is exact and case-sensitive, so "Force" would be handled as an
                    // optional update.
                    if (updateResult.Advice.Equals("force"))
                    {
                        if (flag == 1)
                        {
                            // IsBackground lets the process exit without waiting for this thread.
                            new Thread(() =>
                            {
                                frmMain.CloseData();
                            })
                            {
                                IsBackground = true
                            }.Start();
                        }
                        // MessageBox.Show blocks until the user closes it, so the browser launch
                        // and the exit come only afterwards.
                        MessageBox.Show("软件有新版本，请下载新的上位机软件进行升级！");
                        // Only ProductModel 0 opens a download page; other models exit straight
                        // away.
                        if (Settings.ProductModel == 0)//板卡
                        {
                            string plcNetAddr = Settings.PLCNetAddr;
                            // An empty PLCNetAddr falls back to the built-in download page.
                            if (plcNetAddr != "")
                            {
                                Process.Start(plcNetAddr);//跳转自定义官网
                            }
                            else
                            {
                                Process.Start("http://www.cloudvendor.example/Download/827.html");
                            }

                        }
                        // The process ends here with code 0, so the method never returns for a
                        // forced update.
                        Environment.Exit(0);//强制退出
                    }
                    else
                    {
                        isUpdateSoftware = true;
                    }
                }
                return isUpdateSoftware;
            }
            catch (Exception ex)
            {
                // Network, HTTP, parsing and version-format errors all end up here and turn into a
                // logged false, so the caller keeps running.
                fenrinixCommon.logInfosQueue.Add(new LogInfo(LogEventLevel.Error, "CheckUpdate", ex));
                return false;
            }


        }
    }





    /// <summary>
    /// Update server reply holding a path, a version that may carry a "v" prefix, and an advice
    /// string.
    /// </summary>
    public class UpdateResult
    {
       
        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("advice")]
        public string Advice { get; set; }

        public string VersionNum => Version.TrimStart('v');
    }
}
