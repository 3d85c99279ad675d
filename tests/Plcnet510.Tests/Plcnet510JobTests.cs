/*
 * Drives the Plcnet510 part's view models against a simulated gateway reached over the cloud,
 * without WPF. The App510 fixture is built once and shared by every test of Plcnet510JobTests.
 * Each write test builds a settings view model by reflection, sets its properties in the listed
 * order and invokes its private device method with the gateway's Sn. It then reads the part's
 * "plcnet510" commands back in one batch and compares the reply fields. Parallelization is
 * switched off for the assembly, so the tests run one after another against the same gateway.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.MEF.Abstractions;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet510lib;
using Tests.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plcnet510.Tests
{
    /// <summary>The stand-in and an app signed in to it, the plug-in index over this part, linked to the Plcnet510 gateway.</summary>
    public sealed class App510 : SignedIn
    {
        /// <summary>
        /// The plug-in index holds Plcnet510Product alone, and the linked gateway is the one named
        /// StandIn.Gateway510.
        /// </summary>
        public App510() : base(h => h.UseProducts(typeof(Plcnet510Product)), StandIn.Gateway510) { }
    }

    /// <summary>
    /// The part's own code where it runs without WPF: the MEF export that CalleVia matches by serial
    /// prefix, and the view models' device methods (their commands and dialogs need WPF's Application,
    /// which does not run here), against a simulated Plcnet510 gateway over the cloud.
    /// </summary>
    public class Plcnet510JobTests : IClassFixture<App510>
    {
        private readonly App510 standIn;

        public Plcnet510JobTests(App510 standIn) => this.standIn = standIn;

        private string Sn => standIn.Sn;

        /// <summary>
        /// Read returns one field array per command name; with a single name, [0] is that command's
        /// reply.
        /// </summary>
        private async Task<string[]> Get(string name) => (await standIn.Read(Sn, "plcnet510", name))[0];

        /// <summary>Sets the view model's fields as the panel would and runs its cloud write (or other device action).</summary>
        private Task Write(string type, string method, params (string, object)[] fields) =>
            SignedIn.Call(standIn.ViewModel(typeof(Plcnet510Product), "NewDeviceSetting.Categories." + type, fields), method, Sn);

        [Fact]
        public async Task A_Plcnet510_of_the_cloud_list_and_its_virtual_devices_select_this_part()
        {
            // MatchPlugin gives null when no plug-in claims the Sn, and otherwise puts the part's
            // name in name.
            Assert.NotNull(standIn.PluginIndex.MatchPlugin(Sn, out var name));
            Assert.Equal("Plcnet510", name);
            // As MainWindowViewModel keeps the list: entries whose Sn a plug-in matches; virtual devices join by SnGroup.
            var list = await standIn.DeviceManager.LoadDevNew();
            var gateway = list.List.Single(d => d.Sn == Sn);
            // Exactly two virtual devices carry the gateway's SnGroup as their Sn.
            Assert.Equal(2, list.VirtuaDevices.Count(j => j.Sn == gateway.SnGroup));
            // AllDevs is filtered to the entries the plug-in index matches, in the same way as the
            // main window's device list.
            var kept = list.AllDevs.Where(i => standIn.PluginIndex.MatchPlugin(i.Sn, out _) != null).Select(i => i.Devid).ToList();
            // kept must include the gateway's own Devid and its "-2" and "-U1" entries; other
            // matched entries are allowed.
            Assert.Superset(new HashSet<string> { gateway.Devid, gateway.Devid + "-2", gateway.Devid + "-U1" }, new HashSet<string>(kept));
            // The Plcnet210 gateway stays out because only this part is in the index.
            Assert.DoesNotContain(list.List.Single(d => d.Name == StandIn.Gateway210).Devid, kept);
        }

        [Fact]
        public async Task Serial_settings_are_written_and_read_back()
        {
            // Port 2's fields are set too, but only port 1's commands are read back below.
            await Write("SerialViewModel", "WriteCloudDevInfo",
                ("Serial1_Device", 1), ("BaudRate1", 19200), ("DataBits1", 7), ("Paritiy1", "EVEN"), ("StopBits1", 2), ("SerialTypes1", "RS232"), ("Interval1", "100"), ("Mtu1", "512"),
                ("BaudRate2", 9600), ("DataBits2", 8), ("Paritiy2", "NONE"), ("StopBits2", 1), ("SerialTypes2", "RS485"), ("Interval2", "50"), ("Mtu2", "1024"));

            Assert.Equal(new[] { "1" }, await Get("get_uart1hmi"));
            // get_uart1 replies with baud rate, data bits, parity, stop bits and line type, in
            // that order.
            Assert.Equal(new[] { "19200", "7", "EVEN", "2", "RS232" }, await Get("get_uart1"));
            // The interval is followed by the MTU, so Interval1 "100" and Mtu1 "512" come back as
            // 100,512.
            Assert.Equal(new[] { "100", "512" }, await Get("get_uartft1"));
        }

        [Fact]
        public async Task Lte_and_wifi_settings_are_written_and_read_back()
        {
            await Write("LTE_WIFIViewModel", "WriteCloudDevInfo", ("LTEEnable", true), ("APNEnable", true), ("Ap", "cmiot"), ("UserName", "u1"), ("Password", "p1"), ("LteAuth", 2),
                ("WifiEnable", true), ("Wifi_Mode", "wwan"), ("Wifi_SSID", "Plant"), ("Wifi_Pwd", "pw123456"), ("WifiDhcp", 0),
                ("Wifi_IP", "192.168.8.20"), ("Wifi_Mask", "255.255.255.0"), ("Wifi_GW", "192.168.8.1"), ("Wifi_DNS", "192.168.8.1"));

            // The APN reply is the enable flag, APN, user name, password and auth.
            Assert.Equal(new[] { "1", "cmiot", "u1", "p1", "2" }, await Get("get_apn"));
            Assert.Equal(new[] { "wwan" }, await Get("get_wfmode"));
            Assert.Equal(new[] { "Plant", "pw123456" }, await Get("get_wsta"));
            Assert.Equal(new[] { "0" }, await Get("get_wifidhcp"));
            Assert.Equal(new[] { "192.168.8.20", "255.255.255.0", "192.168.8.1", "192.168.8.1" }, await Get("get_wifins"));
        }

        [Fact]
        public async Task Private_cloud_is_switched_on_with_its_server()
        {
            await Write("CloudViewModel", "WriteCloudDevInfo", ("FenrinixPrivate", true), ("Host", "hub.plant.example"), ("Port", "7200"));

            Assert.Equal(new[] { "ON" }, await Get("get_privhuben"));
            Assert.Equal(new[] { "hub.plant.example", "7200" }, await Get("get_privhub"));
        }

        [Fact]
        public async Task Wan_lan_and_link_priority_are_written_and_read_back()
        {
            await Write("WanViewModel", "WriteCloudDevInfo", ("WAN_Mode", "wan"), ("Dhcp", 0), ("WAN_IP", "10.1.0.5"), ("WAN_Mask", "255.255.0.0"), ("WAN_GW", "10.1.0.1"),
                ("WAN_DNS1", "10.1.0.2"), ("WAN_DNS2", "10.1.0.3"));
            await Write("LanViewModel", "WriteCloudDevInfo", ("LAN_IP", "192.168.5.1"), ("LAN_Mask", "255.255.255.0"), ("DNS1", "192.168.5.2"), ("DNS2", "192.168.5.3"), ("LAN_DHCP", 0));
            // Priority 5 reads back as "LTE>WAN>WIFI" through get_netlevel below.
            await Write("BaseNetworkViewModel", "WriteCloudDevInfo", ("Priority", 5));

            Assert.Equal(new[] { "0" }, await Get("get_wandhcp"));
            Assert.Equal(new[] { "10.1.0.5", "255.255.0.0", "10.1.0.1" }, await Get("get_wanns"));
            Assert.Equal(new[] { "10.1.0.2", "10.1.0.3" }, await Get("get_dnss"));
            Assert.Equal(new[] { "192.168.5.1" }, await Get("get_lanip"));
            Assert.Equal(new[] { "192.168.5.2", "192.168.5.3" }, await Get("get_dhcpddns"));
            // LAN_DHCP 0 from the LAN card comes back here as "0".
            Assert.Equal(new[] { "0" }, await Get("get_dhcpen"));
            Assert.Equal(new[] { "LTE>WAN>WIFI" }, await Get("get_netlevel"));
        }

        [Fact]
        public async Task Gps_mode_is_written_and_usb_export_is_started()
        {
            // SelectedMode 3 reads back as "L" through get_positioning.
            await Write("GPSViewModel", "WriteCloudDevInfo", ("SelectedMode", 3));
            // No fields are set; Call passes the Sn and an empty MAC string.
            await Write("USBViewModel", "ExportCloudDevInfo");

            Assert.Equal(new[] { "L" }, await Get("get_positioning"));
            // AT+USBEXP is sent as raw text rather than through the command index, and MatchResult
            // picks its reply out of the batch as Read does.
            var r = await standIn.DeviceManager.SendCloudA_ATCmds(Sn, TimeSpan.FromSeconds(5), null, "AT+USBEXP");
            Assert.Equal(new[] { "1" }, r.MatchResult("AT+USBEXP", "no reply", "usbexp").QueryResults);
        }
    }
}
