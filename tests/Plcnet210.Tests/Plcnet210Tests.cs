using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.MEF.Abstractions;
using Fenrinix.Products.Plcnet210lib;
using Tests.Shared;
using Xunit;

namespace Plcnet210.Tests
{
    /// <summary>
    /// WPF does not run here and every view model of the part reaches Application.Current on its
    /// command paths (device selection, progress dialog, texts), so only the parts of those paths
    /// that stay clear of WPF are driven: the plug-in's export as the host's plug-in index reads it,
    /// and the serial settings card's write to a gateway of the stand-in over MQTT.
    /// </summary>
    public class Plcnet210Tests
    {
        [Fact]
        public void PluginIndex_MatchesPlcnet210ByDeviceTypePrefix()
        {
            // The host composes the whole assembly; here only the two parts, since composing every
            // type of a WPF assembly needs WPF.
            var index = ComposePluginIndex();
            index.MatchPlugin("01401400000000000002", out var name);
            Assert.Equal("Plcnet210", name);
            index.MatchPlugin("01402100000000000009", out name);
            Assert.Equal("Plcnet210", name);
            Assert.Null(index.MatchPlugin("01401000000000000001", out name));
        }

        internal static IPluginIndex ComposePluginIndex()
        {
            using (var container = new System.Composition.Hosting.ContainerConfiguration()
                .WithParts(typeof(PluginIndex), typeof(Plcnet210Product)).CreateContainer())
                return container.GetExport<IPluginIndex>();
        }

        [Fact]
        public async Task SerialSettings_WriteReachesTheCloudGateway()
        {
            using (var cloud = new StandIn())
            {
                var host = cloud.SignIn(h => h.UseProducts(typeof(Plcnet210Product)), StandIn.Gateway210, out var sn);
                var dm = host.Resolve<IDeviceManager>();

                var vmType = typeof(Plcnet210Product).Assembly.GetType("Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories.SerialViewModel");
                var vm = Activator.CreateInstance(vmType, dm, host.Resolve<ISimpleLogger>());
                foreach (var (name, value) in new (string, object)[] { ("Serial1_Device", 1), ("BaudRate1", 19200), ("Paritiy1", "EVEN"), ("SerialTypes1", "RS232"), ("Interval1", "20"), ("Mtu1", "512") })
                    vmType.GetProperty(name).SetValue(vm, value);

                // The write step of SerialViewModel.Write, after Verify and the device selection.
                var write = vmType.GetMethod("WriteCloudDevInfo", BindingFlags.NonPublic | BindingFlags.Instance);
                await (Task)write.Invoke(vm, new object[] { sn, "AC:12:34:56:78:02" });

                var state = cloud.Get("/standin/gateway/" + sn);
                Assert.Contains("\"UART1HMI\":\"1\"", state);
                Assert.Contains("\"UART1\":\"19200,8,EVEN,1,RS232\"", state);
                Assert.Contains("\"UARTFT1\":\"20,512\"", state);
                Assert.Contains("\"UART2\":\"9600,8,NONE,1,NONE\"", state);
            }
        }
    }
}
