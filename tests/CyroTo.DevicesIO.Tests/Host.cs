using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Autofac;
using CyroTo.AutoUpdate;
using CyroTo.DependencyInjection;
using CyroTo.DevicesIO.DependencyInjection;
using CyroTo.MEF.Abstractions;
using Xunit;

namespace CyroTo.DevicesIO.Tests
{
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host> { }

    /// <summary>
    /// Starts stubs/CloudStandIn (HTTP, MQTT, UDP gateway on 127.0.0.2) and pyftpdlib on free loopback ports,
    /// writes the program's config files into a work folder and builds the container as 005's app.cs does.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string GatewayIp = "127.0.0.2";
        public const string FtpUser = "upd", FtpPwd = "upd-pass";
        public readonly int HttpPort = FreePort(), MqttPort = FreePort(), FtpPort = FreePort();
        public readonly string WorkDir = Path.Combine(Path.GetTempPath(), "cvio-" + Guid.NewGuid().ToString("N"));
        public readonly AutofacContainerHost Container;
        readonly Process standIn, ftp;

        public Host()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "CalleVia.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var standInDir = Path.Combine(root, "stubs", "CloudStandIn");
            var dll = Directory.GetFiles(Path.Combine(standInDir, "bin"), "CloudStandIn.dll", SearchOption.AllDirectories).FirstOrDefault();

            Directory.CreateDirectory(Path.Combine(WorkDir, "config"));
            Directory.CreateDirectory(Path.Combine(WorkDir, "ftp"));
            File.WriteAllText(Path.Combine(WorkDir, "seed.json"),
                File.ReadAllText(Path.Combine(standInDir, "seed.json")).Replace("127.0.0.1:2121", "127.0.0.1:" + FtpPort));
            var http = "http://127.0.0.1:" + HttpPort;
            File.WriteAllText(Path.Combine(WorkDir, "config", "config.json"), "{\"Lang\":\"en\"}");
            File.WriteAllText(Path.Combine(WorkDir, "config", "urls.json"), $"{{\"CloudAPI\":\"{http}\",\"CertAPI\":\"{http}\",\"HubAPI\":\"{http}\"}}");
            File.WriteAllText(Path.Combine(WorkDir, "config", "update.json"),
                $"{{\"en\":true,\"api\":\"{http}\",\"credential\":true,\"ftpuser\":\"{FtpUser}\",\"ftppwd\":\"{FtpPwd}\"}}");

            standIn = Start("dotnet", $"\"{dll}\" --http-port {HttpPort} --mqtt-port {MqttPort} --udp-bind {GatewayIp} --seed \"{Path.Combine(WorkDir, "seed.json")}\"");
            ftp = Start("/usr/bin/python3", $"\"{Path.Combine(root, "tests", "CyroTo.DevicesIO.Tests", "ftpserver.py")}\" 127.0.0.1 {FtpPort} \"{Path.Combine(WorkDir, "ftp")}\" {FtpUser} {FtpPwd}");
            WaitPort(HttpPort);
            WaitPort(MqttPort);
            WaitPort(FtpPort);

            // ConfigHelper and the loggers work relative to the current directory, as the program does.
            Environment.CurrentDirectory = WorkDir;
            Container = new AutofacContainerHost();
            Container.RegisterDefault();
            Container.RegisterUserManagement();
            Container.RegisterDeviceManagement();
            Container.RegisterMQTTManagement((c, o) => o.AppNameForAppTag = "CalleVia");
            Container.RegisterLocalDeviceManagement();
            Container.Register(b => b.RegisterType<UpdateServiceAPI>());
            Container.UsePlugInLib();
            Container.Build();
        }

        public string StandInUrl(string pathAndQuery) => $"http://127.0.0.1:{HttpPort}{pathAndQuery}";

        public void StandInPost(string pathAndQuery)
        {
            using (var wc = new WebClient()) wc.UploadString(StandInUrl(pathAndQuery), "");
        }

        static Process Start(string file, string args)
        {
            var p = new Process { StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true } };
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static void WaitPort(int port)
        {
            for (var i = 0; i < 300; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new TimeoutException("stand-in port " + port);
        }

        public void Dispose()
        {
            foreach (var p in new[] { standIn, ftp })
            {
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
            Container.Stop();
            try { Directory.Delete(WorkDir, true); } catch { }
        }
    }
}
