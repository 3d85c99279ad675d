/*
 * Reads and writes a device's network priority, an ordering of WIFI, WAN and LTE, which it keeps
 * as an integer index from 0 to 5 in Priority. Read, Load, Active and Export all end in LoadPanel.
 * LoadPanel picks the cloud or the local socket AT-command transport from the selected device's
 * node type and maps the returned ordering string to an index. Write and Import map Priority back
 * through the same six strings and send set_netlevel over the matching transport. Each path first
 * asks the application for the selected device; Export and Import throw when there is none, while
 * the others just return.
 */
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.Models.APIResult;
using CyroTo.Models;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.Utils.Extensions;
using CyroTo.Models.ATCommands;
using System.Text;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using System.Collections.Generic;
using System.Composition;
using CyroTo.UI.Wpf;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using Fenrinix.Products.Plcnet510lib.Internals;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    internal class BaseNetworkViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        readonly IDeviceManager deviceManager;
        readonly ISimpleLogger logger;

        /// <summary>
        /// Shared by all instances and passed to both write transports as the encoding for the
        /// set_netlevel command.
        /// </summary>
        private static Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// Backing field for Priority; the write methods read this field directly, so the value
        /// they send is whatever was last stored here.
        /// </summary>
        private int priority = 0;

        public int Priority
        {
            get => this.priority;
            set => this.SetProperty(ref this.priority, value);
        }

        public BaseNetworkViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }
        /// <summary>
        /// The getter is expression-bodied, so each read of ReadCommand or WriteCommand creates a
        /// new AsyncCommand instance.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(this.Read);

        public ICommand WriteCommand => new AsyncCommand<object>(this.Write);


        /// <summary>
        /// The three flags are ignored; the calling thread blocks until Read has finished,
        /// including its progress dialog and the device round trip.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            this.Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits one second on a thread-pool thread, then loads the panel. ContinueWith has no
        /// options here, so fin is invoked on the application dispatcher whether the task completed
        /// or faulted.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                this.Active();
            }).ContinueWith((t) => Application.Current.Invoke(fin));
        }

        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// Resets Priority to 0 first, so an offline device or an unmatched node type leaves the
        /// default. The tag's type must match the node type: Dev for Device and DiscoveredDevice
        /// for LocalDevice, or the cast throws InvalidCastException.
        /// </summary>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            this.ClearPanel();
            // Only an explicit false stops loading; a null online state still goes on to query the
            // device.
            if (isOnline == false)
            {
                return;
            }
            else if (devType == DevTreeNodeType.Device)
            {
                var devInfo = ((Dev)tag);
                this.LoadCloudDevInfo(_sn, devInfo.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                var devInfo = ((DiscoveredDevice)tag);
                this.LoadLocalDevInfo(devInfo.Ver, _sn, devInfo.MAC);
            }
        }

        private void ClearPanel()
        {
            this.Priority = 0;
        }

        private void Active()
        {
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string e, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline)) { return; }
            Application.Current.ShowWhenThrowError(() =>
            {

                this.LoadPanel(_sn, devType, tag, isOnline);
            });
        }

        /// <summary>
        /// LoadPanel runs synchronously inside the progress dialog, so the lambda returns an
        /// already completed task only after the device has replied.
        /// </summary>
        private async Task Read(object e)
        {
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string errorMessage, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline)) { return; }
            await Application.Current.ShowProgressDialogTask(() => { this.LoadPanel(_sn, devType, tag, isOnline); return Task.CompletedTask; }, null);
        }

        private async Task Write(object e)
        {
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string errorMessage, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline)) { return; }
            // Only a known offline state shows the message and stops; a null state lets the write
            // go ahead.
            if (isOnline.HasValue && !isOnline.Value)
            {
                Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online") as string);
                return;
            }
            // The last callback logs the failure together with the message it receives, under this
            // class's name.
            await Application.Current.ShowProgressDialogTask(async () =>
            {
                this.Verify();
                if (devType == DevTreeNodeType.Device)
                {
                    var devInfo = ((Dev)tag);
                    await this.WriteCloudDevInfo(_sn, devInfo.Mac);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    var devInfo = ((DiscoveredDevice)tag);
                    await this.WriteLocalDevInfo(_sn, devInfo.MAC);
                }
            }, null, (ex) => ex.GetFriendlyError(1), (ex, errorMessage) => { logger.Error("Send AT command failed!" + errorMessage, ex, nameof(BaseNetworkViewModel)); });
        }
        /// <summary>
        /// Sends get_netlevel through the cloud transport with a five-second timeout and blocks for
        /// the reply. MatchResult takes a formatted not-found message built with "netlevel". Only
        /// the first query result is used.
        /// </summary>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            var cmdPriority = ATCmdIndex.Get("get_netlevel", "plcnet510").ToCmd();
            var result = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, cmdPriority).ConfigureAwait(false).GetAwaiter().GetResult();
            var resultPriority = result.MatchResult(cmdPriority, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "netlevel"), "get netlevel");

            // This table must stay the exact inverse of the one in the write methods, so that a
            // read followed by a write round-trips. For example, "WAN>LTE>WIFI" becomes 3, and any
            // unlisted string becomes 0.
            this.Priority = resultPriority.QueryResults[0] switch
            {
                "WIFI>LTE>WAN" => 0,
                "WIFI>WAN>LTE" => 1,
                "WAN>WIFI>LTE" => 2,
                "WAN>LTE>WIFI" => 3,
                "LTE>WIFI>WAN" => 4,
                "LTE>WAN>WIFI" => 5,
                _ => 0
            };
        }

        /// <summary>
        /// Same query and mapping as the cloud version, but sent over the local socket JSON
        /// transport.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var cmdPriority = ATCmdIndex.Get("get_netlevel", "plcnet510").ToCmd();
            var result = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, cmdPriority).ConfigureAwait(false).GetAwaiter().GetResult();
            var resultPriority = result.MatchResult(cmdPriority, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "netlevel"), "get netlevel");

            this.Priority = resultPriority.QueryResults[0] switch
            {
                "WIFI>LTE>WAN" => 0,
                "WIFI>WAN>LTE" => 1,
                "WAN>WIFI>LTE" => 2,
                "WAN>LTE>WIFI" => 3,
                "LTE>WIFI>WAN" => 4,
                "LTE>WAN>WIFI" => 5,
                _ => 0
            };

        }

        private void Verify()
        {
        }

        /// <summary>
        /// Turns the index back into the set_netlevel parameter; for example, 4 becomes
        /// "LTE&gt;WIFI&gt;WAN". Any value outside 0–5 falls back to index 0's ordering. The send
        /// expects an OK result type within five seconds.
        /// </summary>
        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            var cmdPriority = ATCmdIndex.Get("set_netlevel", "plcnet510");
            var cmd = cmdPriority.ToCmd(this.priority switch
            {
                0 => "WIFI>LTE>WAN",
                1 => "WIFI>WAN>LTE",
                2 => "WAN>WIFI>LTE",
                3 => "WAN>LTE>WIFI",
                4 => "LTE>WIFI>WAN",
                5 => "LTE>WAN>WIFI",
                _ => "WIFI>LTE>WAN"
            });
            await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Local counterpart of WriteCloudDevInfo; it uses the same mapping and fallback but sends
        /// over the socket JSON transport.
        /// </summary>
        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            var cmdPriority = ATCmdIndex.Get("set_netlevel", "plcnet510");
            var cmd = cmdPriority.ToCmd(this.priority switch
            {
                0 => "WIFI>LTE>WAN",
                1 => "WIFI>WAN>LTE",
                2 => "WAN>WIFI>LTE",
                3 => "WAN>LTE>WIFI",
                4 => "LTE>WIFI>WAN",
                5 => "LTE>WAN>WIFI",
                _ => "WIFI>LTE>WAN"
            });
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }


        /// <summary>
        /// Runs on a thread-pool thread. LoadPanel and then Load each read the device, so the
        /// exported value comes from the second read. Without a selectable device it throws the
        /// localized must-be-online message.
        /// </summary>
        public Task<IDictionary<string, object>> Export()
        {
            return Task.Run(() =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string e, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    this.LoadPanel(_sn, devType, tag, isOnline);
                    ((ICategoryViewModel)this).Load(true, false, false);
                    this.Verify();
                    IDictionary<string, object> dict = new Dictionary<string, object>();
                    // This key must match the one Import reads; the value is stored as the int
                    // index, not as the ordering string.
                    dict.Add("System_Priority", this.priority);
                    return dict;
                }
                throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
            });
        }

        /// <summary>
        /// Unlike Write, this path does not check the online state. It writes whatever Priority
        /// holds after GetValueFromSetting runs its callback, using the transport chosen by the
        /// node type.
        /// </summary>
        public Task Import(IDictionary<string, object> dict)
        {
            return Task.Run(async () =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string e, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    // The key must match the one Export writes; the setting is read as an int and
                    // assigned through the Priority setter.
                    dict.GetValueFromSetting<int>("System_Priority", (v) => this.Priority = v);
                    this.Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        var devInfo = ((Dev)tag);
                        await this.WriteCloudDevInfo(_sn, devInfo.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var devInfo = ((DiscoveredDevice)tag);
                        await this.WriteLocalDevInfo(_sn, devInfo.MAC);
                    }
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }
    }
}
