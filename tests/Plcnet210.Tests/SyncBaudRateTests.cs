using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using AxVSPortLib;
using CyroTo.Abstractions;
using CyroTo.VirtualPort;
using CyroTo.VirtualPort.Abstractions;
using CyroTo.VirtualPort.Confirgration;
using Fenrinix.Products.Plcnet210lib;
using Newtonsoft.Json.Linq;
using Tests.Shared;
using Xunit;

namespace Plcnet210.Tests
{
    /// <summary>
    /// The serial link of the transmission tab with "sync baud rate" on: the far end of the virtual port changes its
    /// line settings, the link's handlers pass them on to the gateway. VPLinker.Start makes the port on the WPF
    /// dispatcher, which does not run here: the port is made as the driver makes it, and the link's handlers and
    /// sync task are hooked to it as Start hooks them.
    /// </summary>
    public class SyncBaudRateTests
    {
        [Fact]
        public async Task LineSettingsSetAtTheFarEnd_ReachTheGatewayUart()
        {
            using (var cloud = new StandIn())
            {
                var host = cloud.SignIn(h => { h.UseProducts(typeof(Plcnet210Product)); h.RegisterTranManagement(); }, StandIn.Gateway210, out var sn);
                var tran = host.Resolve<IVirtualTranManager>();
                var type = typeof(Plcnet210Product).Assembly.GetType("Fenrinix.Products.Plcnet210lib.Modules.DeviceTransmission.DeviceTransmissionPanelViewModel+VPLinker", true);
                var linker = Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { "COM91", sn, true, false, tran,
                    host.Resolve<ISimpleLogger>(), host.Resolve<IDeviceManager>(), host.Resolve<IMqttManager>(), new PackageConfig(false, 0, 0) }, null);
                Delegate Handler(string name, Type t) => type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(t, linker);

                // Without its control part: a WinForms control needs an X display on Mono, and the port's events don't.
                var port = (AxVSPortAx)FormatterServices.GetUninitializedObject(typeof(AxVSPortAx));
                Assert.True(port.CreatePort("COM91"));
                try
                {
                    Assert.True(await tran.SendCloudChangeMode(sn, TimeSpan.FromSeconds(5)));
                    _ = Task.Run(() => type.GetMethod("SyncBaudRatePublishTask", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(linker, null));
                    port.OnBaudRate += (_IVSPortAxEvents_OnBaudRateEventHandler)Handler("AxVSPortAx_OnBaudRate", typeof(_IVSPortAxEvents_OnBaudRateEventHandler));
                    port.OnLineControl += (_IVSPortAxEvents_OnLineControlEventHandler)Handler("AxVSPortAx_OnLineControl", typeof(_IVSPortAxEvents_OnLineControlEventHandler));

                    using (var stty = Process.Start("stty", $"-F {AxVSPortAx.PortPath("COM91")} 9600 cstopb")) stty.WaitForExit();
                    string Uart() => JObject.Parse(cloud.Get("/standin/gateway/" + sn))["serialParams"]?.ToString(Newtonsoft.Json.Formatting.None);
                    Assert.True(StandIn.Until(() => Uart() == "[9600,\"NONE\",8,2]", 10), "gateway UART: " + Uart());
                }
                finally
                {
                    await (Task)type.GetMethod("Close").Invoke(linker, new object[] { false });
                    port.Delete();
                    host.Stop();
                }
            }
        }
    }
}
