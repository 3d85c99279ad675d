using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using AxVSPortLib;
using CyroTo.VirtualPort.Abstractions;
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
    public class SyncBaudRateTests : IClassFixture<App210Tran>
    {
        private readonly App210Tran app;

        public SyncBaudRateTests(App210Tran app) => this.app = app;

        [Fact]
        public async Task LineSettingsSetAtTheFarEnd_ReachTheGatewayUart()
        {
            var sn = app.Sn;
            var linker = app.Linker("COM91", true);
            Delegate Handler(string name, Type t) => App210Tran.LinkerType.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(t, linker);

            // Without its control part: a WinForms control needs an X display on Mono, and the port's events don't.
            var port = (AxVSPortAx)FormatterServices.GetUninitializedObject(typeof(AxVSPortAx));
            Assert.True(port.CreatePort("COM91"));
            try
            {
                Assert.True(await app.Host.Resolve<IVirtualTranManager>().SendCloudChangeMode(sn, TimeSpan.FromSeconds(5)));
                _ = Task.Run(() => App210Tran.LinkerType.GetMethod("SyncBaudRatePublishTask", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(linker, null));
                port.OnBaudRate += (_IVSPortAxEvents_OnBaudRateEventHandler)Handler("AxVSPortAx_OnBaudRate", typeof(_IVSPortAxEvents_OnBaudRateEventHandler));
                port.OnLineControl += (_IVSPortAxEvents_OnLineControlEventHandler)Handler("AxVSPortAx_OnLineControl", typeof(_IVSPortAxEvents_OnLineControlEventHandler));

                using (var stty = Process.Start("stty", $"-F {AxVSPortAx.PortPath("COM91")} 9600 cstopb")) stty.WaitForExit();
                string Uart() => JObject.Parse(app.Cloud.Get("/standin/gateway/" + sn))["serialParams"]?.ToString(Newtonsoft.Json.Formatting.None);
                Assert.True(StandIn.Until(() => Uart() == "[9600,\"NONE\",8,2]", 10), "gateway UART: " + Uart());
            }
            finally
            {
                await App210Tran.Close(linker);
                port.Delete();
            }
        }
    }
}
