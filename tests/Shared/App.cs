using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autofac;
using CyroTo.Abstractions;
using CyroTo.Authorization;
using CyroTo.DependencyInjection;
using CyroTo.DevicesIO.DependencyInjection;
using CyroTo.MEF.Abstractions;
using CyroTo.Models.ATCommands;
using CyroTo.Utils.Extensions;

namespace Tests.Shared
{
    /// <summary>Test helper: the program's container, registered as 005's app.cs registers it, against the stand-in.</summary>
    public static class App
    {
        /// <summary>
        /// Builds the container in a fresh work folder made the current directory (the config files are read from
        /// there, as the program reads them beside itself), with config/urls.json pointing at the stand-in.
        /// </summary>
        public static AutofacContainerHost Build(StandIn cloud, Action<AutofacContainerHost> register = null)
        {
            var dir = Path.Combine(Path.GetTempPath(), "cvtests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            File.WriteAllText(Path.Combine(dir, "config", "config.json"), "{\"Lang\":\"en\"}");
            if (cloud != null)
                File.WriteAllText(Path.Combine(dir, "config", "urls.json"), $"{{\"CloudAPI\":\"{cloud.Http}\",\"CertAPI\":\"{cloud.Http}\",\"HubAPI\":\"{cloud.Http}\"}}");
            Environment.CurrentDirectory = dir;
            var host = new AutofacContainerHost().RegisterDefault();
            host.RegisterUserManagement();
            host.RegisterDeviceManagement();
            host.RegisterMQTTManagement((c, o) => o.AppNameForAppTag = "CalleVia");
            host.RegisterLocalDeviceManagement();
            register?.Invoke(host);
            host.Build();
            return host;
        }

        /// <summary>
        /// Builds the container, signs in as alice and links the named gateway over MQTT as the device tree does: its
        /// entry of the cloud list (LoadDevNew) registered by Devid. Gives the entry's Sn, the id the panels send to.
        /// </summary>
        public static AutofacContainerHost SignIn(this StandIn cloud, Action<AutofacContainerHost> register, string gateway, out string sn)
        {
            var host = Build(cloud, register);
            var user = host.Resolve<LoginHelper>().LoginAsync(LoginType.EmailOrPhone, "alice", "alice-pass").GetAwaiter().GetResult();
            host.Resolve<IUserManager>().AddLoggedUser(user);
            var entry = host.Resolve<IDeviceManager>().LoadDevNew().GetAwaiter().GetResult().List.Single(d => d.Name == gateway);
            var mqtt = host.Resolve<IMqttManager>();
            mqtt.RegisterDevices(new[] { entry.Devid }).GetAwaiter().GetResult();
            StandIn.Until(() => mqtt.CheckIsConnected(entry.Devid), 10);
            sn = entry.Sn;
            return host;
        }

        /// <summary>
        /// The plug-in index over the given product parts. UsePlugInLib composes whole assemblies, which Mono
        /// cannot do for WPF ones; the index is composed here from the same parts it finds in the program.
        /// </summary>
        public static void UseProducts(this AutofacContainerHost host, params Type[] products) =>
            host.Register(b => b.RegisterInstance(new System.Composition.Hosting.ContainerConfiguration()
                .WithParts(products.Concat(new[] { typeof(PluginIndex) })).CreateContainer().GetExport<IPluginIndex>()).As<IPluginIndex>());
    }

    /// <summary>A class fixture: the stand-in and one app signed in to it, linked to the named gateway.</summary>
    public abstract class SignedIn : IDisposable
    {
        public readonly StandIn Cloud = new StandIn();
        public readonly AutofacContainerHost Host;
        /// <summary>The gateway's Sn in the cloud list.</summary>
        public readonly string Sn;
        public IDeviceManager DeviceManager => Host.Resolve<IDeviceManager>();
        public ISimpleLogger Logger => Host.Resolve<ISimpleLogger>();
        public IPluginIndex PluginIndex => Host.Resolve<IPluginIndex>();

        protected SignedIn(Action<AutofacContainerHost> register, string gateway)
        {
            try { Host = Cloud.SignIn(register, gateway, out Sn); }
            catch { Cloud.Dispose(); throw; }
        }

        /// <summary>A view model of a product part (namespace below its Modules), made as the part makes it, with its fields set as the panel would.</summary>
        public object ViewModel(Type product, string name, params (string, object)[] fields)
        {
            var vm = Activator.CreateInstance(product.Assembly.GetType(product.Namespace + ".Modules." + name, true), DeviceManager, Logger);
            foreach (var (p, v) in fields)
                vm.GetType().GetProperty(p).SetValue(vm, v);
            return vm;
        }

        /// <summary>Runs one of a view model's device methods (sn, mac), as its command does after the checks that need WPF.</summary>
        public static Task Call(object vm, string method, string sn) =>
            (Task)vm.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vm, new object[] { sn, "" });

        /// <summary>As the view models read: the part's (target's) commands in one batch, each reply picked out by its command text.</summary>
        public async Task<string[][]> Read(string sn, string target, params string[] names)
        {
            var cmds = names.Select(n => ATCmdIndex.Get(n, target).ToCmd()).ToArray();
            var results = await DeviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, cmds);
            return cmds.Select(c => results.MatchResult(c, "no reply to " + c, c).QueryResults).ToArray();
        }

        public void Dispose()
        {
            Host.Stop();
            Cloud.Dispose();
        }
    }
}
