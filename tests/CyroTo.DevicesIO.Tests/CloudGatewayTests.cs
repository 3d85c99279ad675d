/*
 * Drives gateways through the cloud connection: AT commands and their replies, an error answer to
 * a gateway request, online status events, recovery after the broker kicks the app, and a client
 * whose broker sign-in is refused. xUnit builds a new instance for every test, so the sign-in and
 * the registration of both gateways start only once. They run into the static registered task
 * under a lock on the type, and each test awaits that task first. Event tests subscribe a handler,
 * wait through Within and unsubscribe in finally.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Authorization;
using CyroTo.Events;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;
using CyroTo.Utils.Extensions;
using Newtonsoft.Json.Linq;
using Prism.Events;
using Xunit;

namespace CyroTo.DevicesIO.Tests
{
    /// <summary>Gateways over the cloud: hub lookup, broker connect with the user's credentials, AT over MQTT.</summary>
    [Collection("host")]
    public class CloudGatewayTests
    {
        /// <summary>
        /// Dev is the gateway that answers AT commands; OfflineDev is switched online only for the
        /// status test and switched back afterwards.
        /// </summary>
        const string Dev = "01401400000000000002", OfflineDev = "01401100000000000003";
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        static Task registered;
        readonly Host host;
        readonly IDeviceManager dm;
        readonly IEventAggregator events;

        public CloudGatewayTests(Host host)
        {
            this.host = host;
            dm = host.Container.Resolve<IDeviceManager>();
            events = host.Container.Resolve<IEventAggregator>();
            lock (typeof(CloudGatewayTests)) registered = registered ?? SignInAndRegister();
        }

        async Task SignInAndRegister()
        {
            var user = await host.Container.Resolve<LoginHelper>().LoginAsync(LoginType.EmailOrPhone, "alice", "alice-pass");
            host.Container.Resolve<IUserManager>().AddLoggedUser(user);
            await dm.RegisterDevices(new[] { Dev, OfflineDev });
        }

        /// <summary>
        /// Waits at most ten seconds; if the delay finishes first, Assert.Same fails rather than
        /// the test hanging.
        /// </summary>
        static async Task<T> Within<T>(TaskCompletionSource<T> tcs)
        {
            Assert.Same(tcs.Task, await Task.WhenAny(tcs.Task, Task.Delay(10000)));
            return tcs.Task.Result;
        }

        [Fact]
        public async Task AtCommandsGetTheGatewayReply()
        {
            await registered;
            Assert.Contains("+WFMODE:STA", await dm.SendCloudA_ATCmd(Dev, "AT+WFMODE?", Timeout));

            // Both commands go in one call. MatchResultString picks out each command's reply, and
            // the unknown command's reply must contain ERROR.
            var r = await dm.SendCloudA_ATCmds(Dev, Timeout, null, "AT+LANIP?", "AT+NOSUCH?");
            Assert.Contains("+LANIP:192.168.1.1", r.MatchResultString("AT+LANIP?", ""));
            Assert.Contains("ERROR", r.MatchResultString("AT+NOSUCH?", ""));
        }

        [Fact]
        public async Task GatewayErrorRaisesMqttError()
        {
            await registered;
            var request = Encoding.UTF8.GetBytes("{\"type\":\"usb\",\"req\":{\"option\":1,\"busid\":\"9-9\"}}");
            // The gateway's error answer to this USB request must surface as
            // FenrinixMqttErrorException rather than as a result.
            await Assert.ThrowsAsync<FenrinixMqttErrorException>(() =>
                host.Container.Resolve<IMqttManager>().PublishWait<JToken>(request, Dev, MqttFunc.Device, MqttDirection.Down, Timeout, true, 3));
        }

        [Fact]
        public async Task StatusMessagePublishesDeviceStatusChanged()
        {
            await registered;
            var seen = new TaskCompletionSource<DeviceStatusChangedEventArgs>();
            // Status events for other gateways can arrive meanwhile, so only OfflineDev's event
            // completes the wait.
            Action<DeviceStatusChangedEventArgs> handler = e => { if (e.Sn == OfflineDev) seen.TrySetResult(e); };
            events.GetEvent<DeviceStatusChangedEvent>().Subscribe(handler);
            try
            {
                host.Cloud.Post($"/standin/gateway/{OfflineDev}/online?value=1");
                Assert.Equal(DeviceMqttMessageStatus.Online, (await Within(seen)).Status);
            }
            finally
            {
                events.GetEvent<DeviceStatusChangedEvent>().Unsubscribe(handler);
                // Puts the gateway back offline whatever the outcome of the assertion.
                host.Cloud.Post($"/standin/gateway/{OfflineDev}/online?value=0");
            }
        }

        [Fact]
        public async Task DroppedConnectionReconnects()
        {
            await registered;
            var dropped = new TaskCompletionSource<bool>();
            var back = new TaskCompletionSource<bool>();
            Action<MqttConnectStatusChangedEventArgs> handler = e =>
            {
                // The first ConnectRepeat marks the drop; any other status that comes after it
                // counts as the reconnection.
                if (e.MqttConnectedStatus == MqttConnectedStatus.ConnectRepeat) dropped.TrySetResult(true);
                else if (dropped.Task.IsCompleted) back.TrySetResult(true);
            };
            events.GetEvent<MqttConnectStatusChangedEvent>().Subscribe(handler);
            try
            {
                // The kick targets a client id built as APP:, the manager's AppTag and the account
                // name, which must match the id the manager connects with for the broker to drop
                // that connection.
                var clientId = "APP:" + host.Container.Resolve<IMqttManager>().AppTag + "alice";
                host.Cloud.Post("/standin/mqtt/kick?clientId=" + Uri.EscapeDataString(clientId));
                await Within(dropped);
                await Within(back);
                // A reply after the reconnection shows that the new connection carries AT traffic
                // again.
                Assert.Contains("+WFMODE:STA", await dm.SendCloudA_ATCmd(Dev, "AT+WFMODE?", Timeout));
            }
            finally
            {
                events.GetEvent<MqttConnectStatusChangedEvent>().Unsubscribe(handler);
            }
        }

        [Fact]
        public async Task BrokerRefusingTheSignInLeavesTheClientUnavailable()
        {
            // A client built directly with a password the broker refuses: Start must return
            // without throwing, and IsAvailable must stay false.
            var client = new CyroTo.Mqtt.MqttClientWrapper("test", new Uri("tcp://127.0.0.1:" + host.Cloud.MqttPort), "alice", "p:wrong",
                "APP:refused", host.Container.Resolve<ISimpleLogger>(), default, host.Container.Resolve<CyroTo.Configurations.ConfigHelper>(), null);
            await client.Start();
            Assert.False(client.IsAvailable);
            client.Stop();
        }
    }
}
