/*
 * Checks what SelectedDeviceChangeEventArgsBuilder produces from its With calls. A remote
 * selection is online, takes its serial from the SN argument and collects the Devid of each
 * sub-device. A local selection is offline, uses its device id as Sn and keeps its address and
 * version. With no With call, IsNull is true and Build returns null.
 */
using System.Net;
using CyroTo.Models.APIResult;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Mvvm.Models;
using Xunit;

namespace CyroTo.UI.Tests
{
    public class SelectedDeviceChangeEventArgsBuilderTests
    {
        [Fact]
        public void A_cloud_device_selection_is_online_and_lists_its_sub_devices_once()
        {
            // WithSubDev is called before WithRemote here, and Devids must still list A and B
            // exactly once each.
            var builder = new SelectedDeviceChangeEventArgsBuilder()
                .WithSubDev(new[] { new Dev { Devid = "A" }, new Dev { Devid = "B" } })
                .WithRemote(DevTreeNodeType.Device, "d_A", "A", "SN1", "AA:BB", "1.0", 1, SubDevTreeNodeType.Physical)
                .WithPluginName("Plcnet510");

            var args = builder.Build();

            Assert.True(builder.IsOnline);
            Assert.Equal(new[] { "A", "B" }, builder.Devids);
            Assert.Equal("SN1", args.Sn);
            Assert.True(args.OnlineStatus);
            Assert.Equal("Plcnet510", args.PluginName);
        }

        [Fact]
        public void A_local_device_selection_uses_its_id_as_serial_and_is_not_online()
        {
            var builder = new SelectedDeviceChangeEventArgsBuilder()
                .WithLocal(DevTreeNodeType.LocalDevice, "l_A", "DEV1", "AA:BB", IPAddress.Loopback, "2.0");

            var args = builder.Build();

            Assert.False(builder.IsOnline);
            Assert.Empty(builder.Devids);
            Assert.Equal("DEV1", args.Sn);
            Assert.False(args.OnlineStatus);
            Assert.Equal(IPAddress.Loopback, args.OP);
            Assert.Equal("2.0", args.Ver);
        }

        [Fact]
        public void Nothing_selected_builds_nothing()
        {
            var builder = new SelectedDeviceChangeEventArgsBuilder();

            Assert.True(builder.IsNull());
            Assert.Null(builder.Build());
        }
    }
}
