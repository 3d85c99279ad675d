using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Authorization;
using CyroTo.DependencyInjection;
using CyroTo.DevicesIO.DependencyInjection;
using CyroTo.MEF.Abstractions;
using Fenrinix.Products.Plcnet210lib;
using Xunit;

namespace Plcnet210.Tests
{
    /// <summary>
    /// WPF does not run here and every view model of the part reaches Application.Current on its
    /// command paths (device selection, progress dialog, texts), so only the parts of those paths
    /// that stay clear of WPF are driven: the plug-in's export as the host's plug-in index reads it,
    /// and the serial settings card's write to a gateway of the stand-in over MQTT.
    /// </summary>
    public class Plcnet210Tests
    {
        [Fact]
        public void PluginIndex_MatchesPlcnet210ByDeviceTypePrefix()
        {
            // The host composes the whole assembly; here only the two parts, since composing every
            // type of a WPF assembly needs WPF.
            var index = ComposePluginIndex();
            index.MatchPlugin("01401400000002", out var name);
            Assert.Equal("Plcnet210", name);
            index.MatchPlugin("01402100000009", out name);
            Assert.Equal("Plcnet210", name);
            Assert.Null(index.MatchPlugin("01401000000001", out name));
        }

        internal static IPluginIndex ComposePluginIndex()
        {
            using (var container = new System.Composition.Hosting.ContainerConfiguration()
                .WithParts(typeof(PluginIndex), typeof(Plcnet210Product)).CreateContainer())
                return container.GetExport<IPluginIndex>();
        }

        [Fact]
        public async Task SerialSettings_WriteReachesTheCloudGateway()
        {
            using (var host = new StandInHost())
            {
                var dm = host.Container.Resolve<IDeviceManager>();
                var user = await host.Container.Resolve<LoginHelper>().LoginAsync(LoginType.EmailOrPhone, "alice", "alice-pass");
                host.Container.Resolve<IUserManager>().AddLoggedUser(user);
                await dm.RegisterDevices(new[] { StandInHost.Dev });

                var vmType = typeof(Plcnet210Product).Assembly.GetType("Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories.SerialViewModel");
                var vm = Activator.CreateInstance(vmType, dm, host.Container.Resolve<ISimpleLogger>());
                foreach (var (name, value) in new (string, object)[] { ("Serial1_Device", 1), ("BaudRate1", 19200), ("Paritiy1", "EVEN"), ("SerialTypes1", "RS232"), ("Interval1", "20"), ("Mtu1", "512") })
                    vmType.GetProperty(name).SetValue(vm, value);

                // The write step of SerialViewModel.Write, after Verify and the device selection.
                var write = vmType.GetMethod("WriteCloudDevInfo", BindingFlags.NonPublic | BindingFlags.Instance);
                await (Task)write.Invoke(vm, new object[] { StandInHost.Dev, "AC:12:34:56:78:02" });

                var state = host.GatewayState(StandInHost.Dev);
                Assert.Contains("\"UART1HMI\":\"1\"", state);
                Assert.Contains("\"UART1\":\"19200,8,EVEN,1,RS232\"", state);
                Assert.Contains("\"UARTFT1\":\"20,512\"", state);
                Assert.Contains("\"UART2\":\"9600,8,NONE,1,NONE\"", state);
            }
        }
    }

    /// <summary>
    /// Starts stubs/CloudStandIn on free loopback ports and builds the container as the program's
    /// app.cs does, in a fresh work folder with the config files pointing at the stand-in.
    /// </summary>
    sealed class StandInHost : IDisposable
    {
        public const string Dev = "00000001401400000002";
        readonly int httpPort = FreePort(), mqttPort = FreePort();
        readonly string workDir = Path.Combine(Path.GetTempPath(), "plcnet210-" + Guid.NewGuid().ToString("N"));
        readonly Process standIn;
        public readonly AutofacContainerHost Container;

        public StandInHost()
        {
            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "CalleVia.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var standInDir = Path.Combine(root, "stubs", "CloudStandIn");
            var dll = Directory.GetFiles(Path.Combine(standInDir, "bin"), "CloudStandIn.dll", SearchOption.AllDirectories).First();
            Directory.CreateDirectory(Path.Combine(workDir, "config"));
            var http = "http://127.0.0.1:" + httpPort;
            File.WriteAllText(Path.Combine(workDir, "config", "config.json"), "{\"Lang\":\"en\"}");
            File.WriteAllText(Path.Combine(workDir, "config", "urls.json"), $"{{\"CloudAPI\":\"{http}\",\"CertAPI\":\"{http}\",\"HubAPI\":\"{http}\"}}");

            standIn = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --http-port {httpPort} --mqtt-port {mqttPort} --udp-port 0 --seed \"{Path.Combine(standInDir, "seed.json")}\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            standIn.OutputDataReceived += (s, e) => { };
            standIn.ErrorDataReceived += (s, e) => { };
            standIn.BeginOutputReadLine();
            standIn.BeginErrorReadLine();
            WaitPort(httpPort);
            WaitPort(mqttPort);

            Environment.CurrentDirectory = workDir;
            Container = new AutofacContainerHost();
            Container.RegisterDefault();
            Container.RegisterUserManagement();
            Container.RegisterDeviceManagement();
            Container.RegisterMQTTManagement((c, o) => o.AppNameForAppTag = "CalleVia");
            Container.RegisterLocalDeviceManagement();
            // In place of UsePlugInLib, which composes every type of the loaded assemblies.
            Container.Register(b => Autofac.RegistrationExtensions.RegisterInstance(b, Plcnet210Tests.ComposePluginIndex()).As<IPluginIndex>());
            Container.Build();
        }

        public string GatewayState(string devid)
        {
            using (var wc = new WebClient()) return wc.DownloadString($"http://127.0.0.1:{httpPort}/standin/gateway/{devid}");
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
            try { standIn.Kill(); standIn.WaitForExit(3000); } catch { }
            Container.Stop();
            try { Directory.Delete(workDir, true); } catch { }
        }
    }
}
