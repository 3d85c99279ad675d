using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyroTo.Abstractions;
using CyroTo.Authorization;
using CyroTo.Configurations;
using CyroTo.DependencyInjection;
using CyroTo.DevicesIO.DependencyInjection;
using System.Composition.Hosting;
using Autofac;
using CyroTo.MEF.Abstractions;
using Fenrinix.Products.Plcnet510lib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plcnet510.Tests
{
    /// <summary>
    /// stubs/CloudStandIn on free 127.0.0.1 ports and an app signed in to it, its services registered as
    /// app.cs registers them, with the MQTT link to the Plcnet510 gateway up.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Gateway = "00000001401000000001";
        private readonly Process process;
        public readonly IDeviceManager DeviceManager;
        public readonly ISimpleLogger Logger;
        public readonly IPluginIndex PluginIndex;

        public StandIn()
        {
            int httpPort = FreePort(), mqttPort = FreePort();
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "CloudStandIn"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var dll = Path.Combine(root, "stubs/CloudStandIn/bin/Debug/net10.0/CloudStandIn.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --http-port {httpPort} --mqtt-port {mqttPort} --udp-port 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("[standin] ready")) { }
            if (line == null) throw new InvalidOperationException("stand-in did not start");
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            try { (DeviceManager, Logger, PluginIndex) = SignIn(httpPort); }
            catch { Dispose(); throw; }
        }

        private (IDeviceManager, ISimpleLogger, IPluginIndex) SignIn(int httpPort)
        {
            var dir = Path.Combine(Path.GetTempPath(), "plcnet510-tests-" + Guid.NewGuid().ToString("N"));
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
            // UsePlugInLib scans whole assemblies, which Mono cannot do for WPF ones; the index is composed
            // here from the same parts it finds in the program.
            host.Register(b => b.RegisterInstance(new ContainerConfiguration().WithParts(typeof(PluginIndex), typeof(Plcnet510Product))
                .CreateContainer().GetExport<IPluginIndex>()).As<IPluginIndex>());
            host.Build();

            var user = host.Resolve<LoginHelper>().LoginAsync(LoginType.EmailOrPhone, "alice", "alice-pass").GetAwaiter().GetResult();
            host.Resolve<IUserManager>().AddLoggedUser(user);
            var mqtt = host.Resolve<IMqttManager>();
            mqtt.RegisterDevices(new[] { Gateway }).GetAwaiter().GetResult();
            for (int i = 0; i < 100 && !mqtt.CheckIsConnected(Gateway); i++) Thread.Sleep(100);
            return (host.Resolve<IDeviceManager>(), host.Resolve<ISimpleLogger>(), host.Resolve<IPluginIndex>());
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
