using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Composition.Hosting;
using System.Threading;
using Autofac;
using CyroTo.Abstractions;
using CyroTo.Authorization;
using CyroTo.Configurations;
using CyroTo.DependencyInjection;
using CyroTo.DevicesIO.DependencyInjection;
using CyroTo.MEF.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plcnet310.Tests
{
    /// <summary>
    /// stubs/CloudStandIn on free 127.0.0.1 ports, and an app signed in to it with its services
    /// registered as app.cs registers them, the MQTT link to one simulated gateway up.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Gateway = "00000001401000000001";
        private readonly Process process;
        public readonly IDeviceManager DeviceManager;
        public readonly ISimpleLogger Logger;

        public StandIn()
        {
            int httpPort = FreePort(), mqttPort = FreePort();
            var dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/CloudStandIn/bin/Debug/net10.0/CloudStandIn.dll"));
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --http-port {httpPort} --mqtt-port {mqttPort} --udp-port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("[standin] ready")) { }
            if (line == null) throw new InvalidOperationException("stand-in did not start");
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();

            var dir = Path.Combine(Path.GetTempPath(), "plcnet310-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, ConfigHelper.CONFIG_DIR));
            File.WriteAllText(Path.Combine(dir, ConfigHelper.CONFIG_DIR, "config.json"), "{\"Lang\":\"en\"}");
            var url = $"http://127.0.0.1:{httpPort}";
            File.WriteAllText(Path.Combine(dir, ConfigHelper.CONFIG_DIR, "urls.json"), $"{{\"CloudAPI\":\"{url}\",\"CertAPI\":\"{url}\",\"HubAPI\":\"{url}\"}}");
            Environment.CurrentDirectory = dir;
            var host = new AutofacContainerHost().RegisterDefault();
            host.RegisterUserManagement();
            host.RegisterDeviceManagement();
            host.RegisterMQTTManagement((c, o) => o.AppNameForAppTag = "CalleVia");
            host.RegisterLocalDeviceManagement();
            // UsePlugInLib's MEF scan cannot read a WPF plug-in on Mono: the plug-in index is
            // composed over 004 alone, and the plug-in's command classes are loaded as assemblies.
            host.Register(b => b.RegisterInstance(new ContainerConfiguration().WithAssembly(typeof(IPluginIndex).Assembly).CreateContainer().GetExport<IPluginIndex>()));
            _ = typeof(Fenrinix.Products.Plcnet310lib.Plcnet310Product).Assembly;
            host.Build();

            var user = host.Resolve<LoginHelper>().LoginAsync(LoginType.EmailOrPhone, "alice", "alice-pass").GetAwaiter().GetResult();
            host.Resolve<IUserManager>().AddLoggedUser(user);
            var mqtt = host.Resolve<IMqttManager>();
            mqtt.RegisterDevices(new[] { Gateway }).GetAwaiter().GetResult();
            for (int i = 0; i < 100 && !mqtt.CheckIsConnected(Gateway); i++) Thread.Sleep(100);
            DeviceManager = host.Resolve<IDeviceManager>();
            Logger = host.Resolve<ISimpleLogger>();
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
