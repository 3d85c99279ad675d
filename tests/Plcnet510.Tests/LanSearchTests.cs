using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Models;
using Fenrinix.Products.Plcnet510lib;
using Tests.Shared;
using Xunit;

namespace Plcnet510.Tests
{
    /// <summary>
    /// LAN search in two network namespaces of the test's own, joined by a veth pair: the app's side, and the
    /// stand-in's UDP gateway on the other end, so the broadcast to 255.255.255.255 never reaches the machine's
    /// own interfaces. The Plcnet510 and the Plcnet210 gateway both answer; only this part is installed.
    /// </summary>
    public class LanSearchTests : IDisposable
    {
        private readonly NetNs app = new NetNs(), lan = new NetNs();
        private readonly StandIn gateways;

        public LanSearchTests()
        {
            app.Exec($"link add veth0 type veth peer name veth1 netns {lan.Name}");
            app.Exec("addr add 10.77.0.1/24 dev veth0");
            app.Exec("link set veth0 up");
            lan.Exec("addr add 10.77.0.2/24 dev veth1");
            lan.Exec("link set veth1 up");
            lan.Exec("link set lo up");
            gateways = StandIn.Start("--udp-bind 0.0.0.0",
                seed => seed.Replace("\"groupId\": 1, \"online\": 1,", "\"groupId\": 1, \"online\": 1, \"lan\": true,"), lan.Name);
        }

        public void Dispose()
        {
            gateways.Dispose();
            app.Dispose();
            lan.Dispose();
        }

        [Fact]
        public async Task Search_finds_the_510_gateway_and_drops_one_no_plugin_matches()
        {
            var found = new ConcurrentQueue<DiscoveredDevice>();
            var cts = new CancellationTokenSource();
            var dm = App.Build(null, h => h.UseProducts(typeof(Plcnet510Product))).Resolve<IDeviceManager>();
            Task search = null;
            // The search's sockets are opened in the app's namespace; its broadcasters run on from there.
            app.Run(() => search = dm.StartSearch(cts.Token, d => { found.Enqueue(d); return Task.CompletedTask; }, null));
            // The 210 gateway's reply comes first: when the 510's is in, the other has been read.
            StandIn.Until(() => !found.IsEmpty, 10);
            cts.Cancel();
            await search;

            var device = Assert.Single(found);
            Assert.Equal("01401000000000000001", device.Sn);
            Assert.Equal(IPAddress.Parse("10.77.0.2"), device.IP);
            Assert.Contains(gateways.Output, l => l.Contains("UDP 10.77.0.1:8001 answered"));
        }
    }
}
