/*
 * Shows a device's LAN, WAN and passthrough settings as bindable strings for the network status
 * panel. The view model reads the current selection from the application. LoadPanel then clears
 * the fields and, depending on whether the device came from the cloud tree or local discovery,
 * sends one batch of AT queries over the cloud or over a socket JSON channel. LAN values are
 * filled first because the WAN mode decides whether the WAN fields copy them or come from a DHCP
 * query and a further address query. Each send blocks its thread until the reply arrives, and a
 * failed follow-up query throws.
 */
using System;
using System.Composition;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Abstractions;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using Prism.Events;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// View model for the network category; each display property raises change notification
    /// through SetProperty, so the loaders below update the view just by assigning it.
    /// </summary>
    class NetViewModel : BaseViewModel, ICategoryViewModel
    {
        readonly IDeviceManager deviceManager;

        /// <summary>
        /// Placeholder "------" is what every string field shows before a load and after
        /// ClearPanel.
        /// </summary>
        private string net_Transmission = "------";

        /// <summary>
        /// Raw passthrough value last shown, kept so OnChangeLang can translate it again; with the
        /// initial "0", a language change before any load shows the Close text.
        /// </summary>
        private string transmissionstatus_stateNet = "0";
        /// <summary>
        /// Delay starts empty and hidden; in this class only ClearPanel assigns Delay and
        /// DelayVisibility, back to null and Collapsed.
        /// </summary>
        private int? delay = null;
        private Visibility delayVisibility = Visibility.Collapsed;
        private string wan_Mode = "------";
        private string wan_ip = "------";
        private string wan_mask = "------";
        private string wan_gw = "------";
        private string wan_dhcp = "------";
        private string lan_ip = "------";
        private string lan_mask = "------";
        private string lan_gw = "------";
        [Obsolete("", true)]
        private string lan_dhcp = "------";
        public NetViewModel(IDeviceManager deviceManager)
        {
            // Null is rejected up front because every load path sends its commands through this
            // manager.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }
        public string Net_Transmission
        {
            get => this.net_Transmission;
            set => SetProperty(ref this.net_Transmission, value);
        }
        public Visibility DelayVisibility
        {
            get => this.delayVisibility;
            set => SetProperty(ref this.delayVisibility, value);
        }
        public int? Delay
        {
            get => this.delay;
            set => SetProperty(ref this.delay, value);
        }
        public string WAN_Mode
        {
            get => this.wan_Mode;
            set => SetProperty(ref this.wan_Mode, value);
        }
        public string WAN_IP
        {
            get => this.wan_ip;
            set => SetProperty(ref this.wan_ip, value);
        }
        public string WAN_Mask
        {
            get => this.wan_mask;
            set => SetProperty(ref this.wan_mask, value);
        }
        public string WAN_GW
        {
            get => this.wan_gw;
            set => SetProperty(ref this.wan_gw, value);
        }
        public string WAN_DHCP
        {
            get => this.wan_dhcp;
            set => SetProperty(ref this.wan_dhcp, value);
        }
        public string LAN_IP
        {
            get => this.lan_ip;
            set => SetProperty(ref this.lan_ip, value);
        }
        public string LAN_Mask
        {
            get => this.lan_mask;
            set => SetProperty(ref this.lan_mask, value);
        }
        public string LAN_GW
        {
            get => this.lan_gw;
            set => SetProperty(ref this.lan_gw, value);
        }
        [Obsolete("", true)]
        public string LAN_DHCP
        {
            get => this.lan_dhcp;
            set => SetProperty(ref this.lan_dhcp, value);
        }

        /// <summary>
        /// Loads synchronously: if a device is selected and connectable, LoadPanel runs inside the
        /// progress dialog task and this method blocks until it ends; otherwise nothing changes.
        /// showError and showProgress are passed through to the dialog helper.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out var devType, out var tag, out var isOnline))
            {
                Application.Current.ShowProgressDialogTask(
                    () =>
                    {
                        LoadPanel(noClean, _sn, devType, tag, isOnline);
                        // LoadPanel does its work synchronously, so the delegate just returns an
                        // already finished task.
                        return Task.CompletedTask;
                    }, null, null, null, showError, showProgress
                ).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Runs the load on a thread-pool task so the caller is not blocked, then reports
        /// completion through fin.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                // Waits one second before reading the selection, so the load uses whatever device
                // is selected at that moment.
                Task.Delay(1000).Wait();
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out var devType, out var tag, out var isOnline))
                {
                    Application.Current.ShowWhenThrowError(() =>
                    {
                        // noClean is false here, so the panel is cleared before loading.
                        LoadPanel(false, _sn, devType, tag, isOnline);
                    });
                }

            }).ContinueWith(t =>
            {
                // ContinueWith without options runs whether the load finished or threw, so fin is
                // invoked through Application.Current in either case.
                Application.Current.Invoke(fin);
            });
        }

        void ICategoryViewModel.Deactivate()
        {
        }


        /// <summary>
        /// Dispatches on the tree node type; tag must be a cloud Dev for Device and a
        /// DiscoveredDevice for LocalDevice, or the cast throws. Any other node type loads nothing.
        /// </summary>
        private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            if (!noClean)
            {
                this.ClearPanel();
            }
            // An offline device (isOnline false) keeps the cleared placeholders; null counts as
            // unknown and the load goes on.
            if (isOnline.HasValue && !isOnline.Value)
            {
                return;
            }
            if (devType == DevTreeNodeType.Device)
            {
                var dev = (CyroTo.Models.APIResult.Dev)tag;
                this.LoadCloudDevInfo(dev.OnlineStatus == 1, _sn, dev.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                var dev = (CyroTo.Models.DiscoveredDevice)tag;
                this.LoadLocalDevInfo(dev.Ver, _sn, dev.MAC);
            }
        }

        /// <summary>
        /// Resets every non-obsolete display property to its starting value; the stored raw
        /// passthrough value becomes null through DisplayTransmissionStatus.
        /// </summary>
        private void ClearPanel()
        {
            this.DisplayTransmissionStatus(null);
            this.DelayVisibility = Visibility.Collapsed;
            this.Delay = null;
            this.WAN_Mode = "------";
            this.WAN_IP = "------";
            this.WAN_Mask = "------";
            this.WAN_GW = "------";
            this.WAN_DHCP = "------";
            this.LAN_IP = "------";
            this.LAN_Mask = "------";
            this.LAN_GW = "------";
        }

        /// <summary>
        /// Sends the five query commands in one cloud batch with a 5-second timeout, then picks
        /// each reply out with MatchResult by its command string, passing a localized not-found
        /// text that names the setting. Only the first query value of each reply is read here.
        /// </summary>
        private void LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {
            string atLanip = ATCmdIndex.Get("get_lanip", "plcnet510").ToCmd();
            string atLanMask = ATCmdIndex.Get("get_lanmask", "plcnet510").ToCmd();
            string atWanMode = ATCmdIndex.Get("get_wanmode", "plcnet510").ToCmd();
            string atdhcpen = ATCmdIndex.Get("get_dhcpen", "plcnet510").ToCmd();
            string atpassthrough = ATCmdIndex.Get("get_passthrough", "plcnet510").ToCmd();

            var results = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, atWanMode, atLanip, atLanMask, atdhcpen, atpassthrough).ConfigureAwait(false).GetAwaiter().GetResult();
            // 0 lanip
            var lanipResult = results.MatchResult(atLanip, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "lanip"), "get lanip");
            this.LAN_IP = lanipResult.QueryResults[0];
            // 1 lanmask
            var maskResult = results.MatchResult(atLanMask, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "lanmask"), "get lanmask");
            // LAN_GW is then set to LAN_IP, so the gateway shown is the device's own LAN address.
            this.LAN_Mask = maskResult.QueryResults[0];
            // 2 lan gw
            this.LAN_GW = LAN_IP;
            // 3 wanmode
            var wanModeResult = results.MatchResult(atWanMode, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "wanmode"), "get wanmode");
            // WAN_Mode is assigned before the comparisons below, which read the field this setter
            // updates.
            this.WAN_Mode = wanModeResult.QueryResults[0];
            // Mode "wan" leads to separate DHCP and address queries; "lan" mirrors the LAN values.
            // Any other mode leaves the WAN fields as they were: placeholders after a clear, or
            // the previous values when noClean is true.
            if (wan_Mode.Equals("wan"))
            {/// 联网模式
                this.CloudDev_4_DhcpIfIsWanMode(sn);
            }
            else if (this.wan_Mode.Equals("lan"))
            {/// 非联网（中继）模式
                // In lan mode the WAN fields copy the LAN values, so those must be set above
                // first; since LAN_GW equals LAN_IP, WAN_GW ends up as the LAN IP too.
                this.WAN_DHCP = "------";
                this.WAN_IP = this.LAN_IP;
                this.WAN_Mask = this.LAN_Mask;
                this.WAN_GW = this.LAN_GW;
            }
            // 4 透传状态
            var transmissionResult = results.MatchResult(atpassthrough, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            // The passthrough reply becomes Open or Close text, and its raw value is kept for
            // language changes.
            this.DisplayTransmissionStatus(transmissionResult.QueryResults[0]);
        }

        /// <summary>
        /// Same steps as LoadCloudDevInfo, but the batch goes through SendSocketJsonATCmds and wan
        /// mode calls the local DHCP reader.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            string atLanip = ATCmdIndex.Get("get_lanip", "plcnet510").ToCmd();
            string atLanMask = ATCmdIndex.Get("get_lanmask", "plcnet510").ToCmd();
            string atWanMode = ATCmdIndex.Get("get_wanmode", "plcnet510").ToCmd();
            string atdhcpen = ATCmdIndex.Get("get_dhcpen", "plcnet510").ToCmd();
            string atpassthrough = ATCmdIndex.Get("get_passthrough", "plcnet510").ToCmd();

            var results = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, atWanMode, atLanip, atLanMask, atdhcpen, atpassthrough).ConfigureAwait(false).GetAwaiter().GetResult();
            // 0 lanip
            var lanipResult = results.MatchResult(atLanip, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "lanip"), "get lanip");
            this.LAN_IP = lanipResult.QueryResults[0];
            // 1 lanmask
            var maskResult = results.MatchResult(atLanMask, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "lanmask"), "get lanmask");
            this.LAN_Mask = maskResult.QueryResults[0];
            // 2 lan gw
            this.LAN_GW = LAN_IP;
            // 3 wanmode
            var wanModeResult = results.MatchResult(atWanMode, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "wanmode"), "get wanmode");
            this.WAN_Mode = wanModeResult.QueryResults[0];
            if (wan_Mode.Equals("wan"))
            {/// 联网模式
                this.LocalDev_4_DhcpIfIsWanMode(sn);
            }
            else if (this.wan_Mode.Equals("lan"))
            {/// 非联网（中继）模式
                this.WAN_DHCP = "------";
                this.WAN_IP = this.LAN_IP;
                this.WAN_Mask = this.LAN_Mask;
                this.WAN_GW = this.LAN_GW;
            }
            // 4 透传状态
            var transmissionResult = results.MatchResult(atpassthrough, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            this.DisplayTransmissionStatus(transmissionResult.QueryResults[0]);
        }

        /// <summary>
        /// Maps the raw passthrough value to display text: null gives "------", "1" gives the
        /// Common_Open resource, and anything else, e.g. "0", gives Common_Close. The raw value is
        /// stored afterwards so a later language switch can repeat the mapping.
        /// </summary>
        private void DisplayTransmissionStatus(string transmissionStatusNet)
        {
            if (transmissionStatusNet == null)
            {
                this.Net_Transmission = "------";
            }
            else if (transmissionStatusNet.Equals("1"))
            {
                this.Net_Transmission = Application.Current.FindResourceSafe<string>("Common_Open");
            }
            else
            {
                this.Net_Transmission = Application.Current.FindResourceSafe<string>("Common_Close");
            }
            this.transmissionstatus_stateNet = transmissionStatusNet;
        }


        /// <summary>
        /// Translates the passthrough text again from the stored raw value before the base language
        /// handling runs.
        /// </summary>
        protected override void OnChangeLang(CyroTo.UI.Events.SettingChangedEventArgs e)
        {
            this.DisplayTransmissionStatus(transmissionstatus_stateNet);
            base.OnChangeLang(e);
        }

        /// <summary>
        /// Text encoding passed to every single-command parse call below.
        /// </summary>
        static Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// 读取云端设备 dhcp 是否启用
        /// </summary>
        private void CloudDev_4_DhcpIfIsWanMode(string sn)
        {
            // Queries get_wandhcp alone and parses its first value as an integer: 0 sets the
            // Disable text and reads get_wanns, 1 sets the Enable text and reads get_wannd. Any
            // other number leaves WAN_DHCP and the address fields unchanged.
            var (isSuccess, parsedResult, e) = this.deviceManager.TrySendCloudATCmdParse(sn, ATCmdIndex.Get("get_wandhcp", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
            if (isSuccess)
            {
                // int.Parse throws on a non-numeric value, and that exception leaves this method
                // just like the failure branch below.
                int isEnabled = int.Parse(parsedResult.QueryResults[0]);
                if (isEnabled == 0)
                {
                    this.WAN_DHCP = Application.Current.FindResourceSafe<string>("Btn_Disable");
                    this.CloudDev_5_4wannsif0(sn);
                }
                else if (isEnabled == 1)
                {
                    this.WAN_DHCP = Application.Current.FindResourceSafe<string>("Btn_Enable");
                    this.CloudDev_6_4wanndif1(sn);
                }
            }
            else
            {
                // On failure the error is rethrown with the command name prefixed and the original
                // as inner exception, so it propagates out of LoadPanel to the caller's wrapper.
                throw new Exception("get wandhcp " + e.Message, e);
            }
        }
        /// <summary>
        /// 读取云端设备 wann 模式下的参数
        /// </summary>
        private void CloudDev_6_4wanndif1(string sn)
        {
            var (isSuccess1, parsedResult1, e1) = this.deviceManager.TrySendCloudATCmdParse(sn, ATCmdIndex.Get("get_wannd", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
            if (isSuccess1)
            {
                // The reply is read as three values in order: IP, mask, gateway; a reply with
                // fewer values makes the indexing throw.
                this.WAN_IP = parsedResult1.QueryResults[0];
                this.WAN_Mask = parsedResult1.QueryResults[1];
                this.WAN_GW = parsedResult1.QueryResults[2];
            }
            else
            {
                throw new Exception("get wannd " + e1.Message, e1);
            }
        }
        /// <summary>
        /// 读取云端设备 wann 模式下的参数
        /// </summary>
        private void CloudDev_5_4wannsif0(string sn)
        {
            var (isSuccess2, parsedResult2, e2) = this.deviceManager.TrySendCloudATCmdParse(sn, ATCmdIndex.Get("get_wanns", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
            if (isSuccess2)
            {
                // Same three-value layout as the get_wannd reply: IP, mask, gateway.
                this.WAN_IP = parsedResult2.QueryResults[0];
                this.WAN_Mask = parsedResult2.QueryResults[1];
                this.WAN_GW = parsedResult2.QueryResults[2];
            }
            else
            {
                throw new Exception("get wanns " + e2.Message, e2);
            }
        }
        /// <summary>
        /// 读取本机设备 dhcp 是否启用
        /// </summary>
        private void LocalDev_4_DhcpIfIsWanMode(string sn)
        {
            // Local counterpart of CloudDev_4_DhcpIfIsWanMode: the same 0/1 handling, sent through
            // TrySendSocketJsonATCmdParse.
            var (isSuccess, parsedResult, e) = this.deviceManager.TrySendSocketJsonATCmdParse(sn, ATCmdIndex.Get("get_wandhcp", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
            if (isSuccess)
            {
                int isEnabled = int.Parse(parsedResult.QueryResults[0]);
                if (isEnabled == 0)
                {
                    this.WAN_DHCP = Application.Current.FindResourceSafe<string>("Btn_Disable");
                    this.LocalDev_5_4wannsif0(sn);
                }
                else if (isEnabled == 1)
                {
                    this.WAN_DHCP = Application.Current.FindResourceSafe<string>("Btn_Enable");
                    this.LocalDev_6_4wanndif1(sn);
                }
            }
            else
            {
                throw new Exception("get wandhcp " + e.Message, e);
            }
        }
        /// <summary>
        /// 读取本机设备 wann 模式下的参数
        /// </summary>
        private void LocalDev_6_4wanndif1(string sn)
        {
            var (isSuccess1, parsedResult1, e1) = this.deviceManager.TrySendSocketJsonATCmdParse(sn, ATCmdIndex.Get("get_wannd", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
            if (isSuccess1)
            {
                // Same IP, mask, gateway layout as the cloud get_wannd reply.
                this.WAN_IP = parsedResult1.QueryResults[0];
                this.WAN_Mask = parsedResult1.QueryResults[1];
                this.WAN_GW = parsedResult1.QueryResults[2];
            }
            else
            {
                throw new Exception("get wannd " + e1.Message, e1);
            }
        }
        /// <summary>
        /// 读取本机设备 wann 模式下的参数
        /// </summary>
        private void LocalDev_5_4wannsif0(string sn)
        {
            var (isSuccess2, parsedResult2, e2) = this.deviceManager.TrySendSocketJsonATCmdParse(sn, ATCmdIndex.Get("get_wanns", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
            if (isSuccess2)
            {
                // Same layout as the cloud get_wanns reply.
                this.WAN_IP = parsedResult2.QueryResults[0];
                this.WAN_Mask = parsedResult2.QueryResults[1];
                this.WAN_GW = parsedResult2.QueryResults[2];
            }
            else
            {
                throw new Exception("get wanns " + e2.Message, e2);
            }
        }
    }

    /// <summary>
    /// Attributes carry the category's metadata: the panel and view model types, an ID, sort order
    /// 1, a name and the tab header resource key, within the DeviceStatus module.
    /// </summary>
    [Category(typeof(NetworkPanel), typeof(NetworkViewModel))]
    [CategoryMetadata("ID", "{D7598B3E-A437-4015-9530-A47778D7C2B5}")]
    [CategoryMetadata("SORT", 1)]
    [CategoryMetadata("NAME", "Network")]
    [CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Status_Network")]
    [CategoryMetadata("MODULE", nameof(DeviceStatus))]
    class NetworkCategory
    {
    }
}
