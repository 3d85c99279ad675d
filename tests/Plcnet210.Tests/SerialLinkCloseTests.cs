using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Models.APIResult;
using CyroTo.VirtualPcap.Utils;
using CyroTo.VirtualPort;
using CyroTo.VirtualPort.Abstractions;
using CyroTo.VirtualPort.Confirgration;
using Fenrinix.Products.Plcnet210lib;
using Tests.Shared;
using Xunit;

namespace Plcnet210.Tests
{
    /// <summary>The stand-in and an app signed in to it with the transmission services, linked to the Plcnet210 gateway.</summary>
    public sealed class App210Tran : SignedIn
    {
        /// <summary>The transmission tab's serial link, a private class of its view model.</summary>
        public static readonly Type LinkerType = typeof(Plcnet210Product).Assembly.GetType("Fenrinix.Products.Plcnet210lib.Modules.DeviceTransmission.DeviceTransmissionPanelViewModel+VPLinker", true);

        public App210Tran() : base(h => { h.UseProducts(typeof(Plcnet210Product)); h.RegisterTranManagement(); }, StandIn.Gateway210) { }

        /// <summary>A serial link to this gateway on the given port, with the services the tab hands it.</summary>
        public object Linker(string com, bool syncBaudRate) => Activator.CreateInstance(LinkerType, BindingFlags.Instance | BindingFlags.NonPublic, null,
            new object[] { com, Sn, syncBaudRate, false, Host.Resolve<IVirtualTranManager>(), Logger, DeviceManager, Host.Resolve<IMqttManager>(), new PackageConfig(false, 0, 0) }, null);

        public static Task Close(object linker) => (Task)LinkerType.GetMethod("Close").Invoke(linker, new object[] { false });
    }

    /// <summary>
    /// The transmission tab's serial linker closing (its Close needs no WPF; its Start builds the virtual
    /// port on the WPF dispatcher, so the adapter topic is subscribed here as the part's network linker does).
    /// </summary>
    public class SerialLinkCloseTests : IClassFixture<App210Tran>
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private readonly App210Tran app;

        public SerialLinkCloseTests(App210Tran app) => this.app = app;

        [Fact]
        public async Task Closing_the_serial_link_drops_the_adapter_topic_handler()
        {
            var sn = app.Sn;
            var mqtt = app.Host.Resolve<IMqttManager>();
            int received = 0;
            await mqtt.SubscribeTopic(sn + "_VALinker", sn, MqttFunc.MAC, MqttDirection.Up, mqtt.AppTag, _ => Interlocked.Increment(ref received));
            Assert.True(await mqtt.PublishA_MacRenewalCommand(sn, Timeout, 600));
            Assert.True(StandIn.Until(() => received > 0, 5));

            await App210Tran.Close(app.Linker("COM9", false));

            // The gateway still answers on the adapter topic, but nothing of the closed link hears it.
            Interlocked.Exchange(ref received, 0);
            Assert.True(await mqtt.PublishA_MacRenewalCommand(sn, Timeout, 600));
            await Task.Delay(500);
            Assert.Equal(0, received);
        }
    }
}
