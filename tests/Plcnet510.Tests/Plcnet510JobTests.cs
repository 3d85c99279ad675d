using System;
using System.Reflection;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.MEF.Abstractions;
using CyroTo.Models.ATCommands;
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
        public App510() : base(h => h.UseProducts(typeof(Plcnet510Product)), StandIn.Gateway510) { }
    }

    /// <summary>
    /// The part's own code where it runs without WPF: the MEF export that CalleVia matches by serial
    /// prefix, and the view models' device methods (their commands and dialogs need WPF's Application,
    /// which does not run here), against a simulated Plcnet510 gateway over the cloud.
    /// </summary>
    public class Plcnet510JobTests : IClassFixture<App510>
    {
        private const string Sn = StandIn.Gateway510;
        private readonly App510 standIn;

        public Plcnet510JobTests(App510 standIn) => this.standIn = standIn;

        private object ViewModel(string type, params object[] args) =>
            Activator.CreateInstance(typeof(Plcnet510Product).Assembly.GetType("Fenrinix.Products.Plcnet510lib.Modules." + type, true), args);

        private static object Call(object vm, string method, params object[] args) =>
            vm.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vm, args);

        private async Task<string[]> Get(string name)
        {
            var cmd = ATCmdIndex.Get(name, "plcnet510").ToCmd();
            var r = await standIn.DeviceManager.SendCloudA_ATCmds(Sn, TimeSpan.FromSeconds(5), null, cmd);
            return r.MatchResult(cmd, "no reply", name).QueryResults;
        }

        [Fact]
        public void A_Plcnet510_serial_prefix_selects_this_part()
        {
            Assert.NotNull(standIn.PluginIndex.MatchPlugin("01401000000001", out var name));
            Assert.Equal("Plcnet510", name);
            Assert.Null(standIn.PluginIndex.MatchPlugin("01401400000002", out _));
        }

        [Fact]
        public async Task Serial_settings_are_written_and_read_back()
        {
            var vm = ViewModel("NewDeviceSetting.Categories.SerialViewModel", standIn.DeviceManager, standIn.Logger);
            foreach (var (p, v) in new (string, object)[] {
                ("Serial1_Device", 1), ("BaudRate1", 19200), ("DataBits1", 7), ("Paritiy1", "EVEN"), ("StopBits1", 2), ("SerialTypes1", "RS232"), ("Interval1", "100"), ("Mtu1", "512"),
                ("BaudRate2", 9600), ("DataBits2", 8), ("Paritiy2", "NONE"), ("StopBits2", 1), ("SerialTypes2", "RS485"), ("Interval2", "50"), ("Mtu2", "1024") })
                vm.GetType().GetProperty(p).SetValue(vm, v);

            await (Task)Call(vm, "WriteCloudDevInfo", Sn, "");

            Assert.Equal(new[] { "1" }, await Get("get_uart1hmi"));
            Assert.Equal(new[] { "19200", "7", "EVEN", "2", "RS232" }, await Get("get_uart1"));
            Assert.Equal(new[] { "100", "512" }, await Get("get_uartft1"));
        }
    }
}
