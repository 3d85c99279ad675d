/*
 * Runs the MQTT side of serial, USB and network-adapter transmission against a simulated gateway.
 * SignedInApp is one class fixture for all three tests: its SignedIn base is given the
 * transmission and product registrations and StandIn.Gateway510, and the tests use its Host, Sn
 * and Cloud. Each test resolves IVirtualTranManager or IMqttManager and checks the gateway's
 * replies, and the serial test also reads the gateway's state back over the cloud's HTTP endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Models.APIResult;
using CyroTo.Usbip.Utils;
using CyroTo.VirtualPcap.Utils;
using CyroTo.VirtualPort;
using CyroTo.VirtualPort.Abstractions;
using Newtonsoft.Json.Linq;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroTo.Transmission.Tests
{
    /// <summary>
    /// The MQTT side of the transmission jobs against a simulated gateway, through the services as app.cs
    /// registers them. (The virtual COM port itself is hosted on the WPF dispatcher, which does not run here.)
    /// </summary>
    public class GatewayLinkTests : IClassFixture<GatewayLinkTests.SignedInApp>
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private readonly SignedInApp app;

        public GatewayLinkTests(SignedInApp app) => this.app = app;

        public sealed class SignedInApp : SignedIn
        {
            public SignedInApp() : base(h => { h.RegisterTranManagement(); h.UseProducts(); }, StandIn.Gateway510) { }
        }

        [Fact]
        public async Task Serial_link_enters_mode_carries_bytes_syncs_and_exits()
        {
            var tran = app.Host.Resolve<IVirtualTranManager>();
            var mqtt = app.Host.Resolve<IMqttManager>();
            var sn = app.Sn;
            var received = new BlockingCollection<byte[]>();
            // The mode change must succeed before any bytes go out on the transmission topic.
            Assert.True(await tran.SendCloudChangeMode(sn, Timeout));
            // As VPLinker does: what the gateway's serial line sends comes in on the transmission topic.
            await mqtt.SubscribeTopic(sn + "_VPLinker", sn, MqttFunc.Transmission, MqttDirection.Up, null, m => received.Add(m.Skip(2).ToArray()));
            // The gateway echoes downward bytes back up; the handler above drops the first two
            // bytes of each message, so the echo must equal the sent text exactly.
            await mqtt.Publish(Encoding.ASCII.GetBytes("read 40001"), sn, MqttFunc.Transmission, MqttDirection.Down);
            // Waits up to 5000 ms for the echo.
            Assert.True(received.TryTake(out var echo, 5000));
            Assert.Equal("read 40001", Encoding.ASCII.GetString(echo));

            // Parity value 2 in System.IO.Ports is Even, so the name sent is EVEN, which matches
            // the stored serialParams checked below.
            Assert.True(await tran.SyncSerialParam(sn, Timeout, 9600, Enum.GetName(typeof(Parity), 2).ToUpper(), 8, 1));
            Assert.True(await tran.ToDeviceRenewal(sn, Timeout, 600));
            Assert.True(await tran.ExitExclusiveMode(sn, Timeout));
            // The synced parameters stay stored after the exit, and serialMode must be false.
            var state = JObject.Parse(app.Cloud.Get("/standin/gateway/" + sn));
            Assert.Equal("[9600,\"EVEN\",8,1]", state["serialParams"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.False((bool)state["serialMode"]);
            // Unsubscribes with the same id, serial, function and direction used to subscribe.
            await mqtt.UnSubscribeTopic(sn + "_VPLinker", sn, MqttFunc.Transmission, MqttDirection.Up);
        }

        [Fact]
        public async Task Usb_devices_are_listed_bound_and_unbound()
        {
            var mqtt = app.Host.Resolve<IMqttManager>();
            var sn = app.Sn;

            var mac = await mqtt.PublishU_MacCommand(sn, Timeout, (600, "null", null, 0));
            Assert.Equal("192.168.100.1", mac.InnerIpAddr);
            var buses = (await mqtt.PublishU_ListCommand(sn, Timeout)).Buses;
            Assert.Contains(buses, b => b.BusId == "1-1" && b.Product == "USB Serial");

            // Bind and unbind return the gateway's code, 0 on success; a second unbind of the same
            // bus must return a non-zero code.
            Assert.Equal(0, await mqtt.PublishU_BindCommand(sn, "1-1", Timeout));
            Assert.Equal(0, await mqtt.PublishU_UnbindCommand(sn, "1-1", Timeout));
            // The gateway's error code is handed back, not thrown.
            Assert.NotEqual(0, await mqtt.PublishU_UnbindCommand(sn, "1-1", Timeout));
        }

        [Fact]
        public async Task Adapter_link_gets_broker_and_address_renews_and_closes()
        {
            var mqtt = app.Host.Resolve<IMqttManager>();
            var sn = app.Sn;

            // The broker port in the reply must equal the cloud's MQTT port, and the reply's
            // Iptype, Mipaddr and Mport are passed unchanged into the MAC request.
            var (code, maddr) = await mqtt.PublishA_MaddrCommand(sn, Timeout);
            Assert.Equal(0, code);
            Assert.Equal(app.Cloud.MqttPort, maddr.Mport);
            var mac = await mqtt.PublishA_MacCommand(sn, Timeout, (600, maddr.Iptype, maddr.Mipaddr, maddr.Mport));
            Assert.Equal("192.168.100.2", mac.Ipaddr);
            Assert.Equal("255.255.255.0", mac.Netmask);
            // Renewal reports success as a bool. Close returns nothing to check, so the test only
            // requires that it does not throw.
            Assert.True(await mqtt.PublishA_MacRenewalCommand(sn, Timeout, 600));
            await mqtt.PublishA_MacCloseCommand(sn, Timeout);
        }
    }
}
