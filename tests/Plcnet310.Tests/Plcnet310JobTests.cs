using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Models.ATCommands;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet310lib;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plcnet310.Tests
{
    /// <summary>
    /// The stand-in and an app signed in to it, linked to one simulated gateway. The plug-in index is composed
    /// over 004 alone, and the plug-in's command classes are loaded as an assembly.
    /// </summary>
    public sealed class App310 : SignedIn
    {
        public App310() : base(h => h.UseProducts(), StandIn.Gateway510) => _ = typeof(Plcnet310Product).Assembly;
    }

    /// <summary>
    /// The Plcnet310 jobs against a simulated gateway over the cloud. The view models' device
    /// methods run here where they do without WPF (writes, export, eject); their reads format
    /// their messages and labels through WPF's Application, which does not run here, so those
    /// are sent as the view models send them: one batch of the part's "plcnet310" commands.
    /// </summary>
    public class Plcnet310JobTests : IClassFixture<App310>
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private readonly App310 standIn;

        public Plcnet310JobTests(App310 standIn) => this.standIn = standIn;

        private string Sn => standIn.Sn;

        private object ViewModel(string type, params (string, object)[] fields) => standIn.ViewModel(typeof(Plcnet310Product), type, fields);

        private static string Cmd(string name) => ATCmdIndex.Get(name, "plcnet310").ToCmd();

        private Task<string[][]> Read(params string[] names) => standIn.Read(Sn, "plcnet310", names);

        [Fact]
        public async Task Lan_settings_are_written_and_read_back()
        {
            var vm = ViewModel("NewDeviceSetting.Categories.LanViewModel",
                ("LAN_IP", "192.168.8.1"), ("LAN_Mask", "255.255.0.0"), ("DNS1", "1.1.1.1"), ("DNS2", "8.8.4.4"), ("LAN_DHCP", 0));

            // What Write and Import send after Verify.
            await SignedIn.Call(vm, "WriteCloudDevInfo", Sn);

            // What Read and Export read back.
            var r = await Read("get_dhcpen", "get_lanip", "get_lanmask", "get_dhcpddns");
            Assert.Equal(new[] { "0", "192.168.8.1", "255.255.0.0", "1.1.1.1" }, r.Select(i => i[0]));
            Assert.Equal("8.8.4.4", r[3][1]);
        }

        [Fact]
        public async Task Usb_drive_status_is_read_and_export_and_eject_are_sent()
        {
            // The gateway reports a drive plugged in and nothing exported (USB code, export code).
            await standIn.DeviceManager.SendCloudATCmdParse(Sn, "AT+USBEXPSTAT=1,0", Timeout, Encoding.UTF8);
            Assert.Equal(new[] { "1", "0" }, (await Read("get_usbexpstat"))[0]);

            var vm = ViewModel("NewDeviceSetting.Categories.USBViewModel");
            await SignedIn.Call(vm, "ExportCloudDevInfo", Sn);
            await SignedIn.Call(vm, "PullCloudDevInfo", Sn);

            Assert.Equal("1", (await standIn.DeviceManager.SendCloudATCmdParse(Sn, "AT+USBEXP", Timeout)).QueryResults[0]);
            Assert.Equal("1", (await standIn.DeviceManager.SendCloudATCmdParse(Sn, "AT+SELFEXITUSB", Timeout)).QueryResults[0]);
        }

        [Fact]
        public async Task Network_status_is_read_from_the_wan_and_lan_commands()
        {
            var r = await Read("get_wanmode", "get_lanip", "get_lanmask", "get_dhcpen", "get_passthrough");
            Assert.All(r, i => Assert.NotEmpty(i[0]));

            // The WAN details: the DHCP flag, then the address set that matches it.
            var dhcp = await standIn.DeviceManager.TrySendCloudATCmdParse(Sn, Cmd("get_wandhcp"), Timeout, Encoding.UTF8);
            Assert.True(dhcp.Item1);
            var wan = await standIn.DeviceManager.TrySendCloudATCmdParse(Sn, Cmd(dhcp.Item2.QueryResults[0] == "1" ? "get_wannd" : "get_wanns"), Timeout, Encoding.UTF8);
            Assert.True(wan.Item1);
        }

        [Fact]
        public async Task Overview_is_read_in_one_batch()
        {
            var r = await Read("get_gettime", "get_mac", "get_netmode", "get_cloudol", "get_passthrough");
            Assert.Equal("AC1234567801", r[1][0].Replace(":", "").ToUpper());
            Assert.Equal("1", r[3][0]);
        }
    }
}
