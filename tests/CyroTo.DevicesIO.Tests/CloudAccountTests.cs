/*
 * Exercises the account side of the cloud client against the shared host fixture: password, SMS
 * and cloud-user sign-in, token refresh, the device, project, group and template lists, adding a
 * device, and the hub's broker lookup. Each test resolves its services from the fixture's
 * container. The SignIn helper also registers the user with IUserManager, and the device test
 * signs in that way before calling LoadDev and LoadDevNew, which take no token.
 */
using System.Linq;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Authorization;
using CyroTo.CloudAPIs;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyroTo.DevicesIO.Tests
{
    /// <summary>Sign-in, token refresh and the cloud lists, through the services as app.cs registers them.</summary>
    [Collection("host")]
    public class CloudAccountTests
    {
        readonly Host host;

        public CloudAccountTests(Host host) => this.host = host;

        T Get<T>() => host.Container.Resolve<T>();

        /// <summary>
        /// Signs in, makes the result the logged user and checks that IUserManager now returns that
        /// very object as CurrentUser.
        /// </summary>
        async Task<ILoggedUser> SignIn(LoginType type, string account, string key)
        {
            var user = await Get<LoginHelper>().LoginAsync(type, account, key);
            Get<IUserManager>().AddLoggedUser(user);
            Assert.Same(user, Get<IUserManager>().CurrentUser);
            return user;
        }

        [Fact]
        public async Task PasswordSignInBecomesCurrentUserAndAWrongOneIsRefusedWithTheServersMessage()
        {
            var user = await SignIn(LoginType.EmailOrPhone, "alice@example.test", "alice-pass");
            Assert.Equal(1001, user.Uid);

            // A wrong password must surface as FenrinixApiException whose message carries the
            // server's own text.
            var e = await Assert.ThrowsAsync<FenrinixApiException>(() => Get<LoginHelper>().LoginAsync(LoginType.EmailOrPhone, "alice", "nope"));
            Assert.Contains("wrong account or password", e.Message);
        }

        [Fact]
        public async Task SmsCodeThenPhoneSignIn()
        {
            await Get<CertAPI>().SendVerificationCodeAsync("13800000001");
            // No SMS is read: the code just sent is fetched from the cloud server's test endpoint
            // for that phone number, then used as the sign-in key.
            var code = (string)JObject.Parse(host.Cloud.Get("/standin/lastcode?username=13800000001"))["code"];

            var user = await SignIn(LoginType.Phone, "13800000001", code);
            Assert.Equal("alice", user.Account);
            // A code is good once.
            await Assert.ThrowsAsync<FenrinixApiException>(() => Get<LoginHelper>().LoginAsync(LoginType.Phone, "13800000001", code));
        }

        [Fact]
        public async Task CloudUserSignInAndItsRefreshedTokenIsAccepted()
        {
            var user = await Get<LoginHelper>().LoginAsync(LoginType.UserName, "ccuser", "cc-pass");
            Assert.IsType<LoginByCcUserResult>(user);

            // Refreshing must yield a different token, and that new token must still be accepted
            // by the device list call.
            var token = await Get<CCLoginAPI>().RefreshToken(user.UToken, true);
            Assert.NotEqual(user.UToken, token);
            Assert.Contains((await Get<CloudAPI>().GetAllDevsAsync(token)).Dev, d => d.Sn == "01401000000000000001");
        }

        [Fact]
        public async Task DeviceListsProjectsGroupsTemplatesAndAddDevice()
        {
            var token = (await SignIn(LoginType.EmailOrPhone, "alice", "alice-pass")).UToken;
            var dm = Get<IDeviceManager>();
            var cloud = Get<CloudAPI>();

            // Before adding, LoadDev returns three devices, and one virtual device carries its
            // gateway serial plus a -U1 suffix and is grouped under that serial.
            var old = await dm.LoadDev();
            Assert.Equal(3, old.Dev.Count);
            Assert.Contains(old.VirtuaDevices, d => d.Devid == "01401000000000000001-U1" && d.SnGroup == "01401000000000000001");

            // After MergeGroupToList the groups are reached through each project's GroupList, so
            // Cell 1 of project 1 is found there and its Parent must be group 11.
            var projects = (await cloud.GetAllProjectsAndGroupsAsync(token)).MergeGroupToList();
            var cell = projects.List.Single(p => p.Id == 1).GroupList.Single(g => g.Title == "Cell 1");
            Assert.Equal(11, cell.Parent.Id);
            Assert.Equal(new long[] { 11, 12, 13 }, (await cloud.GetDevGroupsAsync(token, 1)).GroupList.Select(g => g.Id).OrderBy(i => i));
            Assert.Equal(new[] { "Modbus RTU", "Modbus TCP" }, (await cloud.GetAllDeviceTempl(token, 1)).List.Select(t => t.TemplateName));

            Assert.True(await dm.AddDevice(token, 1, 101, "AC:12:34:56:78:09", "01401000000000000009", 13, "New 510", true));
            var now = await dm.LoadDevNew();
            Assert.Contains(now.List, d => d.Sn == "01401000000000000009" && d.GroupName == "Line 2");
            Assert.Contains(now.VirtuaDevices, d => d.Devid == "01401000000000000001-2");
            Assert.Equal(new long[] { 1, 2 }, now.ProjectsTree.Children.Select(p => p.Id));
        }

        [Fact]
        public async Task HubGivesTheBrokerOfKnownGateways()
        {
            // Of the three serials, the unknown one is left out and the two known gateways share
            // one broker. Exactly one address therefore comes back, and it points at the fixture's
            // MQTT port.
            var servers = await Get<HubAPI>().GetDevServerAddr(new[] { "01401000000000000001", "01401400000000000002", "99999999999999999999" }, HubGetDevServerAddrQueryFlag.Mqtt);
            var server = Assert.Single(servers);
            Assert.Equal("tcp://127.0.0.1:" + host.Cloud.MqttPort, server.Url);
            Assert.Equal(new[] { "01401000000000000001", "01401400000000000002" }, server.DeviceNos);
        }
    }
}
