using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyroTo.Abstractions;
using CyroTo.Authorization;
using CyroTo.DependencyInjection;
using CyroTo.DevicesIO.DependencyInjection;

namespace CyroTo.Transmission.Tests
{
    /// <summary>
    /// stubs/CloudStandIn on free 127.0.0.1 ports, and an app signed in to it as app.cs registers its
    /// services, with the MQTT link to one gateway up.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Gateway = "00000001401000000001";
        private readonly Process process;
        public readonly int HttpPort = FreePort(), MqttPort = FreePort();

        public StandIn()
        {
            var dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/CloudStandIn/bin/Debug/net10.0/CloudStandIn.dll"));
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --http-port {HttpPort} --mqtt-port {MqttPort} --udp-port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("[standin] ready")) { }
            if (line == null) throw new InvalidOperationException("stand-in did not start");
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Builds the app's container with the given registrations, signs in and links the gateway over MQTT.
        /// </summary>
        public AutofacContainerHost SignIn(Action<AutofacContainerHost> register)
        {
            var url = $"http://127.0.0.1:{HttpPort}";
            var host = TestHost.Build(h =>
            {
                File.WriteAllText(Path.Combine("config", "urls.json"), $"{{\"CloudAPI\":\"{url}\",\"CertAPI\":\"{url}\",\"HubAPI\":\"{url}\"}}");
                h.RegisterUserManagement();
                h.RegisterDeviceManagement();
                h.RegisterMQTTManagement((c, o) => o.AppNameForAppTag = "CalleVia");
                register(h);
            });
            var user = host.Resolve<LoginHelper>().LoginAsync(LoginType.EmailOrPhone, "alice", "alice-pass").GetAwaiter().GetResult();
            host.Resolve<IUserManager>().AddLoggedUser(user);
            var mqtt = host.Resolve<IMqttManager>();
            mqtt.RegisterDevices(new[] { Gateway }).GetAwaiter().GetResult();
            for (int i = 0; i < 100 && !mqtt.CheckIsConnected(Gateway); i++) Thread.Sleep(100);
            return host;
        }

        /// <summary>
        /// The simulated gateway's state, as the stand-in reports it.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject GatewayState(string sn)
        {
            using (var web = new WebClient())
            {
                return Newtonsoft.Json.Linq.JObject.Parse(web.DownloadString($"http://127.0.0.1:{HttpPort}/standin/gateway/{sn}"));
            }
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
