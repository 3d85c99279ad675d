/*
 * Talks to an update service and fetches packages: CheckUpdate (RestSharp, per instance) or
 * CheckUpdateStatic (HttpClient) POST the current version and deserialize the reply into
 * CheckUpdateApiResult. The package named in the reply can then be fetched with DownloadFileFtp or
 * DownloadFileHttp, which stream it into a local file and report integer percent progress.
 * CheckIfDownload combines the reply's advice with CheckVersionNewer, a three-segment numeric
 * comparison, to decide whether to download now. The methods share no mutable state, only the
 * constants below.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace CyroTo.AutoUpdate
{
    public class UpdateServiceAPI
    {
        /// <summary>
        /// Default host, used by CheckUpdate only when its apiHost argument is null.
        /// </summary>
        private const string API_HOST = "http://update.example:8100";
        /// <summary>
        /// Fallback FTP login and password, taken by the newer DownloadFileFtp when credentials are
        /// requested but login or passwd is null or empty.
        /// </summary>
        private const string FTP_USER = "<ftp-user>";
        private const string FTP_PWD = "<ftp-password>";
        private const string checkUpdateUri2 = "{0}/update/operates/getParam?softName=Plc510&version={1}";
        /// <summary>
        /// Used both as the FileStream buffer size and as the minimum size of the pooled read
        /// buffer; a rented array may be larger, so reads use bytes.Length.
        /// </summary>
        private const int BUFFER_SIZE = 16384;

        /// <summary>
        /// Registers the default host with the logger as sensitive; the instance keeps no reference
        /// to the logger.
        /// </summary>
        public UpdateServiceAPI(Abstractions.ISimpleLogger logger)
        {
            logger.AddSensitive(API_HOST);
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        /// <param name="apiHost"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        /// <exception cref="HttpRequestException"></exception>
        public async Task<CheckUpdateApiResult> CheckUpdate(string apiHost, string version)
        {
            // The whole query URL becomes the client's base URL, so the request carries no extra
            // resource; the timeout is in milliseconds (30 s).
            var client = new RestSharp.RestClient(new Uri(string.Format(checkUpdateUri2, apiHost ?? API_HOST, version)))
            {
                Timeout = 30000
            };
            // Disables keep-alive, so the connection is not held open for reuse after this call.
            client.ConfigureWebRequest(r => r.KeepAlive = false);
            var request = new RestSharp.RestRequest(RestSharp.Method.POST);
            var cResponse = await client.ExecutePostAsync(request);
            // Transport failures such as timeouts or refused connections are rethrown unchanged.
            if (cResponse.ErrorException != null)
            {
                throw cResponse.ErrorException;
            }
            // Any status other than 200 becomes a FenrinixApiServerException carrying the status
            // code, the called path and query, and the raw body.
            if (cResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new Exceptions.FenrinixApiServerException(
                    $"[{(int)cResponse.StatusCode}]Call [{client.BaseUrl.PathAndQuery}] failed!",
                    cResponse.Content);
            }
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<CheckUpdateApiResult>(cResponse.Content);
            return result;
        }



        /// <summary>
        /// Static variant with a 3-second timeout and an empty POST body; EnsureSuccessStatusCode
        /// throws HttpRequestException on any non-2xx status, and a new HttpClient is created on
        /// each call.
        /// </summary>
        public static async Task<CheckUpdateApiResult> CheckUpdateStatic(Uri apiUri, string version)
        {
            var client = new System.Net.Http.HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(3)
            };
            var response = await client.PostAsync(new Uri(string.Format(checkUpdateUri2, apiUri.ToString(), version)),
                new StringContent(""));
            response.EnsureSuccessStatusCode();
            var result = Newtonsoft.Json.JsonConvert.DeserializeObject<CheckUpdateApiResult>(
                await response.Content.ReadAsStringAsync());
            return result;
        }

        /// <summary>
        /// Marked obsolete as an error, so any call to this overload fails to compile.
        /// </summary>
        [Obsolete("", true)]
        public static async Task<string> DownloadFileFtp(Uri url, Uri proxyUrl, NetworkCredential credential, Action<double> progress = null)
        {
            // GetTempFileName creates a zero-byte file; the URL's extension is appended to that
            // name, e.g. "tmp1A2B.tmp" plus ".zip" gives "tmp1A2B.tmp.zip".
            string fileName = Path.GetTempFileName() + Path.GetExtension(url.LocalPath);
            using (var outputFileStream = File.Create(fileName, BUFFER_SIZE))
            {
                var ftpRequest = (FtpWebRequest)WebRequest.Create(url);
                if (null != proxyUrl)
                    ftpRequest.Proxy = new WebProxy(proxyUrl);
                ftpRequest.UseBinary = true;
                ftpRequest.UsePassive = true;
                ftpRequest.EnableSsl = false;
                ftpRequest.Method = "RETR";
                if (credential != null)
                    ftpRequest.Credentials = credential;
                using (var response = (FtpWebResponse)await ftpRequest.GetResponseAsync())
                {
                    long recvCount = 0;
                    byte[] bytes = ArrayPool<byte>.Shared.Rent(BUFFER_SIZE);
                    using (var responseStream = response.GetResponseStream())
                    {
                        int length;
                        do
                        {
                            length = responseStream.Read(bytes, 0, bytes.Length);
                            outputFileStream.Write(bytes, 0, length);
                            recvCount += length;
                            // Integer percent before conversion to double: 5000 of 16384 bytes
                            // gives 500000 / 16384 = 30.
                            progress?.Invoke(recvCount * 100 / response.ContentLength);
                        } while (length > 0);
                    }
                    ArrayPool<byte>.Shared.Return(bytes);
                }
            }
            return fileName;
        }

        /// <summary>
        /// Ftp下载升级文件
        /// </summary>
        /// <param name="url">下载地址</param>
        /// <param name="proxyUrl">代理Url</param>
        /// <param name="credential">是否需要凭据验证</param>
        /// <param name="login"></param>
        /// <param name="passwd"></param>
        /// <param name="progressAction">下载进度回调</param>
        /// <returns></returns>
        public static async Task<string> DownloadFileFtp(Uri url, Uri proxyUrl = null, bool? credential = null, string login = null, string passwd = null, Action<long> progressAction = null)
        {
            // A null or true credential flag builds credentials from login/passwd or the fallback
            // constants; false sends none.
            NetworkCredential ftpCredential = null;
            if (credential == null || credential.Value)
            {
                ftpCredential = new NetworkCredential(string.IsNullOrEmpty(login) ? FTP_USER : login, string.IsNullOrEmpty(passwd) ? FTP_PWD : passwd);
            }
            string fileName = Path.GetTempFileName() + Path.GetExtension(url.LocalPath);
            using var outputFileStream = File.Create(fileName, BUFFER_SIZE);
            var ftpRequest = (FtpWebRequest)WebRequest.Create(url);
            if (null != proxyUrl)
                ftpRequest.Proxy = new WebProxy(proxyUrl);
            ftpRequest.UseBinary = true;
            ftpRequest.UsePassive = true;
            ftpRequest.EnableSsl = false;
            if (ftpCredential != null)
                ftpRequest.Credentials = ftpCredential;
            //读取文件大小
            ftpRequest.Method = "SIZE";
            long fileSize;
            // First request issues SIZE so the total is known before downloading; its
            // ContentLength carries the file size.
            using (var response = (FtpWebResponse)await ftpRequest.GetResponseAsync())
            {
                fileSize = response.ContentLength;
            }

            // A second request object is needed because a WebRequest instance cannot be sent
            // twice; it repeats the proxy, binary, passive and credential settings before RETR.
            var ftpRequestDownload = (FtpWebRequest)WebRequest.Create(url);
            if (null != proxyUrl)
                ftpRequestDownload.Proxy = new WebProxy(proxyUrl);
            ftpRequestDownload.UseBinary = true;
            ftpRequestDownload.UsePassive = true;
            ftpRequestDownload.EnableSsl = false;
            if (ftpCredential != null)
                ftpRequestDownload.Credentials = ftpCredential;
            ftpRequestDownload.Method = "RETR";
            using (var response = (FtpWebResponse)await ftpRequestDownload.GetResponseAsync())
            {
                long recvCount = 0;
                byte[] bytes = ArrayPool<byte>.Shared.Rent(BUFFER_SIZE);
                using (var responseStream = response.GetResponseStream())
                {
                    int length;
                    // Holds the last reported percent, starting at 0, so a 0% report is never
                    // sent.
                    long p = 0;
                    do
                    {
                        // The loop ends when Read returns 0; that last pass writes nothing and
                        // leaves the percent unchanged.
                        length = responseStream.Read(bytes, 0, bytes.Length);
                        outputFileStream.Write(bytes, 0, length);
                        recvCount += length;
                        var old = p;
                        // Progress fires only when the integer percent rises: a 1000-byte file
                        // read in a single chunk gives one call with 100, and at most 100 calls
                        // are made overall.
                        p = recvCount * 100 / fileSize;
                        if (p > old)
                            progressAction?.Invoke(p);
                    } while (length > 0);
                }
                ArrayPool<byte>.Shared.Return(bytes);
            }
            return fileName;

        }

        /// <summary>
        /// Downloads over HTTP into a "temp" folder relative to the current working directory,
        /// created on demand; progress is computed as in the obsolete FTP overload.
        /// </summary>
        public static async Task<string> DownloadFileHttp(Uri url, Uri proxyUrl, string outputFilePath = null,
            Action<double> progress = null)
        {
            if (!Directory.Exists("temp"))
            {
                Directory.CreateDirectory("temp");
            }

            // The file name comes from outputFilePath, or else from the last segment of the URL
            // path; File.Create overwrites an existing file of that name.
            string fileName = Path.Combine("temp",
                outputFilePath ?? Path.GetFileName(url.LocalPath));
            using (var outputFileStream = File.Create(fileName, BUFFER_SIZE))
            {
                var httpRequest = WebRequest.Create(url);
                if (null != proxyUrl)
                    httpRequest.Proxy = new WebProxy(proxyUrl);
                using (var response = await httpRequest.GetResponseAsync())
                {
                    long recvCount = 0;
                    byte[] bytes = ArrayPool<byte>.Shared.Rent(BUFFER_SIZE);
                    using (var responseStream = response.GetResponseStream())
                    {
                        int length;
                        do
                        {
                            length = responseStream.Read(bytes, 0, bytes.Length);
                            outputFileStream.Write(bytes, 0, length);
                            recvCount += length;
                            progress?.Invoke(recvCount * 100 / response.ContentLength);
                        } while (length > 0);
                    }
                    ArrayPool<byte>.Shared.Return(bytes);
                }
            }
            return fileName;
        }

        //检查是否下载需要更新
        [Obsolete("弃用")]
        public static bool CheckIfDownload(string version, string currentVersion, bool isStart = false)
        {
            // Compares major, then minor, then patch: a greater major or minor returns true at
            // once, while a greater patch returns true only when isStart is set.
            var versionNums = version.Split('.');
            var currentVersionNums = currentVersion.Split('.');
            if (int.TryParse(versionNums[0], out var num0))
            {
                if (num0 > int.Parse(currentVersionNums[0]))
                {
                    return true;
                }

                if (int.TryParse(versionNums[1], out var num1))
                {
                    if (num1 > int.Parse(currentVersionNums[1]))
                    {
                        return true;
                    }

                    if (int.TryParse(versionNums[2], out var num2))
                    {
                        if (num2 > int.Parse(currentVersionNums[2]))
                        {
                            //检查是否启动时
                            if (!isStart) return false;
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// A newer version with advice exactly "force" (case-sensitive) downloads at once; any
        /// other newer version downloads only at start; a version that is not newer never
        /// downloads.
        /// </summary>
        public static bool CheckIfDownload(string advice, string version, string currentVersion, bool isStart = false)
        {
            if (CheckVersionNewer(version, currentVersion))
            {
                if ("force".Equals(advice))
                {
                    return true;
                }
                return isStart;
            }
            return false;
        }

        public static bool CheckVersionNewer(string version, string currentVersion)
        {
            bool r = false;
            //去掉-后的内容
            string[] versionNums;
            // Everything from the first '-' is dropped, so "1.2.10-beta" is compared as 1, 2, 10.
            if (version.Contains("-"))
            {
                versionNums = version.Substring(0, version.IndexOf('-')).Split('.');
            }
            else
            {
                versionNums = version.Split('.');
            }
            string[] currentVersionNums;
            if (currentVersion.Contains("-"))
            {
                currentVersionNums = currentVersion.Substring(0, currentVersion.IndexOf('-')).Split('.');
            }
            else
            {
                currentVersionNums = currentVersion.Split('.');
            }
            // Segments are compared numerically, each only when the previous ones are equal:
            // "1.2.10" against "1.2.9" is newer, and an equal version gives false. A non-numeric
            // segment in version gives false, while int.Parse throws FormatException on a
            // non-numeric segment of currentVersion, and fewer than three segments throw
            // IndexOutOfRangeException when reached.
            if (int.TryParse(versionNums[0], out var num0))
            {
                if (num0 > int.Parse(currentVersionNums[0]))
                {
                    r = true;
                }
                else if (num0 == int.Parse(currentVersionNums[0]))
                {//第一段相等，需要检查第二段
                    if (int.TryParse(versionNums[1], out var num1))
                    {
                        if (num1 > int.Parse(currentVersionNums[1]))
                        {
                            r = true;
                        }
                        else if (num1 == int.Parse(currentVersionNums[1]))
                        {//第二段相等，需要检查第三段
                            if (int.TryParse(versionNums[2], out var num2))
                            {
                                if (num2 > int.Parse(currentVersionNums[2]))
                                {
                                    r = true;
                                }
                                else
                                {
                                    r = false;
                                }
                            }
                            else
                            {
                                r = false;
                            }
                        }
                    }
                    else
                    {
                        r = false;
                    }
                }
            }
            else
            {
                r = false;
            }
            return r;
        }
    }
}
