using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace EltaTia.Tests
{
    /// <summary>
    /// Starts the cloud stand-in (stubs/CloudStandIn, built) on free ports of 127.0.0.1 and points
    /// EltaTia's config/config.json (beside the test's program) at it.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public readonly int HttpPort = FreePort(), MqttPort = FreePort();
        public string Http => "http://127.0.0.1:" + HttpPort;
        /// <summary>What the stand-in printed (HTTP calls, MQTT sign-ins).</summary>
        public readonly ConcurrentQueue<string> Output = new ConcurrentQueue<string>();
        private readonly Process process;
        private readonly string hostConfigDir;

        public StandIn()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "CloudStandIn")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            string dll = Directory.GetFiles(Path.Combine(dir, "stubs", "CloudStandIn", "bin"), "CloudStandIn.dll", SearchOption.AllDirectories).First();
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --http-port {HttpPort} --mqtt-port {MqttPort} --udp-port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (s, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            Until(() => Output.Contains("[standin] ready"), 30);

            // EltaTia reads config/config.json beside the program: here beside the test host for
            // the code run in this process, and beside EltaTia.exe for the program started.
            hostConfigDir = Path.Combine(Application.StartupPath, "config");
            foreach (string configDir in new[] { hostConfigDir, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config") })
            {
                Directory.CreateDirectory(configDir);
                File.WriteAllText(Path.Combine(configDir, "config.json"), $@"{{
  ""customTitle"": """", ""IsAuto"": false, ""IsPwd"": false, ""LastUser"": """", ""LastLoginType"": ""0"", ""Token"": """", ""Log"": 1,
  ""domin"": ""{Http}"", ""apiInter"": ""{Http}"", ""apiInterT"": ""{Http}"", ""updateUrl"": ""{Http}"",
  ""MqttUrl"": """", ""HisUrl"": """", ""updateCheckTime"": 0, ""ApiTimeOut"": 0, ""PLCNetAddr"": """"
}}");
            }
        }

        /// <summary>POSTs to one of the stand-in's own /standin/ endpoints (drives its gateways).</summary>
        public string Post(string pathAndQuery)
        {
            using (var web = new WebClient())
            {
                return web.UploadString(Http + pathAndQuery, "");
            }
        }

        public string Get(string pathAndQuery)
        {
            using (var web = new WebClient())
            {
                return web.DownloadString(Http + pathAndQuery);
            }
        }

        public static bool Until(Func<bool> done, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
            if (Path.GetFullPath(Application.StartupPath) != Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar))
            {
                Directory.Delete(hostConfigDir, true);
            }
        }
    }
}
