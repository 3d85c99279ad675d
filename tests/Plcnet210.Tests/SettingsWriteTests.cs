using System;
using System.Threading.Tasks;
using Fenrinix.Products.Plcnet210lib;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plcnet210.Tests
{
    /// <summary>The stand-in and an app signed in to it, linked to the Plcnet210 gateway.</summary>
    public sealed class App210 : SignedIn
    {
        public App210() : base(h => h.UseProducts(typeof(Plcnet210Product)), StandIn.Gateway210) { }
    }

    /// <summary>
    /// The write step of the settings cards (what their Write command runs after Verify and the
    /// device selection, both of which need WPF's Application), against the simulated gateway over MQTT.
    /// </summary>
    public class SettingsWriteTests : IClassFixture<App210>
    {
        private readonly App210 app;

        public SettingsWriteTests(App210 app) => this.app = app;

        private string Sn => app.Sn;

        /// <summary>Sets the card's properties in order, as the panel would, and runs its cloud write.</summary>
        private Task Write(string card, params (string, object)[] fields) =>
            SignedIn.Call(app.ViewModel(typeof(Plcnet210Product), "NewDeviceSetting.Categories." + card, fields), "WriteCloudDevInfo", Sn);

        private async Task<string[]> Get(string name) => (await app.Read(Sn, "plcnet210", name))[0];

        [Fact]
        public async Task UplinkPriority_WanFirstIsWritten()
        {
            await Write("BaseNetworkViewModel", ("Priority", 1));
            Assert.Equal(new[] { "WAN>LTE" }, await Get("get_netlevel"));
        }

        [Fact]
        public async Task WanStatic_ThenLanMode_WriteTheirOwnCommands()
        {
            await Write("WanViewModel", ("WAN_Mode", "wan"), ("Dhcp", 0), ("WAN_IP", "10.1.0.5"), ("WAN_Mask", "255.255.0.0"), ("WAN_GW", "10.1.0.1"), ("WAN_DNS1", "10.1.0.2"), ("WAN_DNS2", "10.1.0.3"));
            Assert.Equal(new[] { "0" }, await Get("get_wandhcp"));
            Assert.Equal(new[] { "10.1.0.5", "255.255.0.0", "10.1.0.1" }, await Get("get_wanns"));
            Assert.Equal(new[] { "10.1.0.2", "10.1.0.3" }, await Get("get_dnss"));

            // In LAN mode the same fields go to the LAN commands.
            await Write("WanViewModel", ("WAN_Mode", "lan"), ("Dhcp", 1), ("WAN_IP", "192.168.5.1"), ("WAN_Mask", "255.255.255.0"), ("WAN_DNS1", "192.168.5.2"), ("WAN_DNS2", "192.168.5.3"));
            Assert.Equal(new[] { "lan" }, await Get("get_wanmode"));
            Assert.Equal(new[] { "192.168.5.1" }, await Get("get_lanip"));
            Assert.Equal(new[] { "192.168.5.2", "192.168.5.3" }, await Get("get_dhcpddns"));
        }

        [Fact]
        public async Task LteApn_IsWrittenOnlyWithItsSwitch()
        {
            await Write("LTE_WIFIViewModel", ("LTEEnable", true), ("APNEnable", true), ("Ap", "cmiot"), ("UserName", "u1"), ("Password", "p1"), ("LteAuth", 2));
            Assert.Equal(new[] { "1", "cmiot", "u1", "p1", "2" }, await Get("get_apn"));

            // APN switched off: its fields are sent cleared, with auth 3.
            await Write("LTE_WIFIViewModel", ("LTEEnable", true), ("APNEnable", false), ("Ap", "cmiot"));
            Assert.Equal(new[] { "0", "", "", "", "3" }, await Get("get_apn"));
        }

        [Fact]
        public async Task PrivateCloud_IsSwitchedOnWithItsServer()
        {
            await Write("CloudViewModel", ("FenrinixPrivate", true), ("Host", "hub.plant.example"), ("Port", "7200"));
            Assert.Equal(new[] { "ON" }, await Get("get_privhuben"));
            Assert.Equal(new[] { "hub.plant.example", "7200" }, await Get("get_privhub"));
        }

        [Fact]
        public async Task GpsMode_IsWrittenAsL()
        {
            await Write("GPSViewModel", ("SelectedMode", 0));
            Assert.Equal(new[] { "L" }, await Get("get_positioning"));
        }
    }
}
