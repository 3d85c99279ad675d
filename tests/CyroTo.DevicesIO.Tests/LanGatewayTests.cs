using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.ATCommands;
using CyroTo.Utils.Extensions;
using Xunit;

namespace CyroTo.DevicesIO.Tests
{
    /// <summary>AT commands to a LAN gateway over UDP port 48899 (the stand-in's gateway on 127.0.0.2).</summary>
    [Collection("host")]
    public class LanGatewayTests
    {
        const string Sn = "01401000000000000001";
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
        readonly Host host;

        public LanGatewayTests(Host host) => this.host = host;

        /// <summary>The connector is added as DeviceManager's discovery callback adds it for a search reply.</summary>
        IDeviceManager Discovered(string ip, string sn)
        {
            // The other DiscoveredDevice fields are fixed; only ip and sn differ between the two
            // tests.
            host.Container.Resolve<ISocketDeviceManager>().AddNewConnector(new DiscoveredDevice(IPAddress.Parse(ip), "AC:12:34:56:78:01", sn, "PLC-510-A", "1.2.3"));
            return host.Container.Resolve<IDeviceManager>();
        }

        [Fact]
        public async Task QuerySetAndErrorReplies()
        {
            var dm = Discovered(Host.GatewayIp, Sn);

            // A query reply is parsed into QueryResults, and the value is expected to be 8 before
            // the set below.
            var q = await dm.SendSocketJsonATCmdParse(Sn, "AT+NTPZONE?", Timeout);
            Assert.Equal(ATCommandResultType.Query, q.Type);
            Assert.Equal(new[] { "8" }, q.QueryResults);

            // After the set returns OK, a fresh query must read 9, so the value is kept on the
            // gateway between commands.
            Assert.Equal(ATCommandResultType.OK, (await dm.SendSocketJsonATCmdParse(Sn, "AT+NTPZONE=9", Timeout)).Type);
            Assert.Equal(new[] { "9" }, (await dm.SendSocketJsonATCmdParse(Sn, "AT+NTPZONE?", Timeout)).QueryResults);

            // An ERROR reply surfaces as FenrinixATErrorException rather than as a result of type
            // ERR.
            await Assert.ThrowsAsync<FenrinixATErrorException>(() => dm.SendSocketJsonATCmdParse(Sn, "AT+NOSUCH?", Timeout));
            await dm.SendSocketJsonATCmdParse(Sn, "AT+RELD", Timeout);
        }

        [Fact]
        public async Task SilentDeviceTimesOutAfterThreeAttempts()
        {
            // A device that receives the frames and never answers.
            using (var silent = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 48899)))
            {
                var frames = 0;
                var cts = new CancellationTokenSource();
                // Each datagram adds one to frames; disposing the socket at the end of the using
                // block ends ReceiveAsync with ObjectDisposedException, which stops the loop.
                var counting = Task.Run(async () =>
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try { await silent.ReceiveAsync(); Interlocked.Increment(ref frames); }
                        catch (ObjectDisposedException) { return; }
                    }
                });
                var dm = Discovered("127.0.0.3", "SILENT0001");

                // With a 300 ms timeout the send retries and then fails with TaskCanceledException
                // or a type derived from it.
                await Assert.ThrowsAnyAsync<TaskCanceledException>(() => dm.SendSocketJsonATCmds("SILENT0001", TimeSpan.FromMilliseconds(300), null, "AT+NTPZONE?"));
                // The pause lets the last frame reach the counting loop before the count is read.
                await Task.Delay(200);
                Assert.Equal(3, frames);
                cts.Cancel();
            }
        }
    }
}
