/*
 * Shows the network status of the selected device in a category panel. The ICategoryViewModel
 * hooks Load and Active first check that a device is selected and can connect. LoadPanel then
 * clears the bindable fields and, based on the tree node type, takes either a cloud path or a
 * local path. Each path sends one batch of AT queries for LAN address, LAN mask, WAN mode and
 * passthrough, and in WAN mode it sends more queries for the WAN DHCP flag and the matching
 * address set. Every network call blocks until its task ends, and query failures are thrown to
 * whichever wrapper called LoadPanel.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using Fenrinix.Products.Plcnet310lib.Modules.Categories;
using CyroTo.Utils.Extensions;
using CyroTo.UI.Wpf;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Categories
{
    internal class NetViewModel : BaseViewModel, ICategoryViewModel
    {
        private readonly IDeviceManager deviceManager;
        /// <summary>
        /// Shared UTF-8 encoding passed to the single-command follow-up queries; the two initial
        /// batches pass null instead.
        /// </summary>
        static System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        public NetViewModel(IDeviceManager deviceManager)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));

        }
        /// <summary>
        /// Every text field starts at the placeholder "------", and ClearPanel restores it, so any
        /// value not yet read shows as dashes.
        /// </summary>
        private string net_Transmission = "------";
        public string Net_Transmission
        {
            get => net_Transmission;
            set => SetProperty(ref net_Transmission, value);
        }

        private Visibility delayVisibility = Visibility.Collapsed;
        public Visibility DelayVisibility
        {
            get => delayVisibility;
            set => SetProperty(ref delayVisibility, value);
        }
        private int? delay;
        public int? Delay
        {
            get => delay;
            set => SetProperty(ref delay, value);
        }
        private string wan_Mode = "------";
        public string WAN_Mode
        {
            get => wan_Mode;
            set => SetProperty(ref wan_Mode, value);
        }
        private string wan_ip = "------";
        public string WAN_IP
        {
            get => wan_ip;
            set => SetProperty(ref wan_ip, value);
        }
        private string wan_mask = "------";
        public string WAN_Mask
        {
            get => wan_mask;
            set => SetProperty(ref wan_mask, value);
        }
        private string wan_gw = "------";
        public string WAN_GW
        {
            get => wan_gw;
            set => SetProperty(ref wan_gw, value);
        }
        private string wan_dhcp = "------";
        public string WAN_DHCP
        {
            get => wan_dhcp;
            set => SetProperty(ref wan_dhcp, value);
        }
        private string lan_ip = "------";
        public string LAN_IP
        {
            get => lan_ip;
            set => SetProperty(ref lan_ip, value);
        }
        private string lan_mask = "------";
        public string LAN_Mask
        {
            get => lan_mask;
            set => SetProperty(ref lan_mask, value);
        }
        private string lan_gw = "------";
        public string LAN_GW
        {
            get => lan_gw;
            set => SetProperty(ref lan_gw, value);
        }

        /// <summary>
        /// Marked obsolete as an error, so any new reference to LAN_DHCP fails to compile;
        /// ClearPanel does not touch it.
        /// </summary>
        [Obsolete("", true)]
        private string lan_dhcp = "------";
        [Obsolete("", true)]
        public string LAN_DHCP
        {
            get => lan_dhcp;
            set => SetProperty(ref lan_dhcp, value);
        }
        /// <summary>
        /// Raw passthrough value last given to DisplayTransmissionStatus, kept so OnChangeLang can
        /// redo the text. Because it starts at "0", a language change before any load shows the
        /// Close text rather than dashes.
        /// </summary>
        private string transmissionstatus_stateNet = "0";
        /// <summary>
        /// Entry point for an explicit reload; it blocks the caller until the progress dialog task
        /// has finished.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // When no device is selected or it cannot connect, nothing is loaded and the panel
            // keeps its current values.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var err, out var _sn, out var devType, out var tag, out var isOnline))
            {
                // LoadPanel runs synchronously inside the delegate, so the returned task is
                // already complete; the outer GetResult waits for the dialog task as a whole.
                Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(noClean, _sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, null, null, null, showError, showProgress).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }
        /// <summary>
        /// Runs the load on a pool thread so activation does not block the caller. The fin callback
        /// is always reported back through the application.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            // ContinueWith without options fires whether the task ran to completion or faulted, so
            // fin is invoked even when no device was selectable.
            Task.Run(() =>
            {
                // Fixed one-second pause before reading the current selection.
                Task.Delay(1000).Wait();
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var err, out var _sn, out var devType, out var tag, out var isOnline))
                    Application.Current.ShowWhenThrowError(() =>
                    {
                        // Passes noClean as false, so the panel is always cleared before the new
                        // values arrive.
                        LoadPanel(false, _sn, devType, tag, isOnline);
                    });
            }).ContinueWith((t) => Application.Current.Invoke(fin));
        }
        void ICategoryViewModel.Deactivate()
        {
        }
        /// <summary>
        /// Shared by Load and Active: it optionally clears the panel, stops for a device known to
        /// be offline, and otherwise dispatches by node type.
        /// </summary>
        private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            #region verify
            if (!noClean)
            {
                ClearPanel();
            }

            // A null isOnline means unknown and still loads; only an explicit false stops. For
            // example, noClean false with isOnline false leaves every field at dashes.
            if (isOnline is not null && !(bool)isOnline)
            {
                return;
            }

            #endregion


            // The tag is cast directly, so it must be a Dev for Device nodes and a
            // DiscoveredDevice for LocalDevice nodes, or the cast throws. Any other node type
            // loads nothing.
            if (devType is DevTreeNodeType.Device)
            {
                Dev dev = (Dev)tag;
                LoadCloudDevInfo(dev.OnlineStatus == 1, _sn, dev.Mac);
            }
            else if (devType is DevTreeNodeType.LocalDevice)
            {
                DiscoveredDevice dev = (DiscoveredDevice)tag;
                LoadLocalDevInfo(dev.Ver, _sn, dev.MAC);
            }
        }

        private void ClearPanel()
        {
            // Passing null also resets the stored passthrough state, so a later language change
            // keeps the dashes.
            DisplayTransmissionStatus(null);
            DelayVisibility = Visibility.Collapsed;
            Delay = null;
            WAN_Mode = "------";
            WAN_IP = "------";
            WAN_Mask = "------";
            WAN_GW = "------";
            WAN_DHCP = "------";
            LAN_IP = "------";
            LAN_Mask = "------";
            LAN_GW = "------";
        }

        /// <summary>
        /// Reads the network settings of a cloud-connected device through the cloud AT channel and
        /// fills the LAN, WAN and passthrough fields.
        /// </summary>
        private void LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {

            string lanip = ATCmdIndex.Get("get_lanip", "plcnet310").ToCmd();
            string lanmask = ATCmdIndex.Get("get_lanmask", "plcnet310").ToCmd();
            string wanmode = ATCmdIndex.Get("get_wanmode", "plcnet310").ToCmd();
            string dhcpen = ATCmdIndex.Get("get_dhcpen", "plcnet310").ToCmd();
            string passthrough = ATCmdIndex.Get("get_passthrough", "plcnet310").ToCmd();
            // One cloud request carries all five queries with a five-second timeout. Each reply is
            // then looked up by passing its own command to MatchResult, so the order of the array
            // does not decide which field it fills.
            var task = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5),
                 encoding: null,
                 cmds: new string[] { wanmode, lanip, lanmask, dhcpen, passthrough });
            var results = task.ConfigureAwait(false).GetAwaiter().GetResult();
            // The not-found message comes from a localized format string with the short query name
            // in slot zero; only the first query value is used.
            var result_lanip = results.MatchResult(lanip, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.ToString()!, "lanip"), "get lanip");
            LAN_IP = result_lanip.QueryResults[0];
            var result_lanmask = results.MatchResult(lanmask, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.ToString()!, "lanmask"), "get lanmask");
            LAN_Mask = result_lanmask.QueryResults[0];/*2024.12.01由于设备的一些问题，lan-gw没法从设备中读取所以以iplan进行代替*/
            LAN_GW = LAN_IP;
            // The LAN values are assigned before the mode check because the "lan" branch copies
            // them into the WAN fields.
            var result_wanmode = results.MatchResult(wanmode, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.ToString()!, "wanmode"), "get wanmode");// param without prefix AT+
            WAN_Mode = result_wanmode.QueryResults[0];
            // This reads the backing field that was just set through WAN_Mode. The match is exact
            // and case-sensitive, and any other mode leaves the WAN fields as they were, which is
            // dashes after a clear.
            if (wan_Mode.Equals("wan"))
            {
                LoadWanWanMode();
            }
            else if (wan_Mode.Equals("lan"))
            {
                WAN_DHCP = "------";
                WAN_IP = LAN_IP;
                WAN_Mask = LAN_Mask;
                WAN_GW = LAN_GW;
            }
            // Reached only when the WAN path did not throw; after a failed follow-up query,
            // Net_Transmission keeps its previous text.
            var result_passthrough = results.MatchResult(passthrough, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.ToString()!, "passthrough"), "get passthrough");// param without prefix AT+
            DisplayTransmissionStatus(result_passthrough.QueryResults[0]);

            // Reads the WAN DHCP flag and then, depending on it, one of two address queries, each
            // sent as its own cloud command with a five-second timeout.
            void LoadWanWanMode()
            {
                string dhcpen_wan = ATCmdIndex.Get("get_wandhcp", "plcnet310").ToCmd();
                var taskdhcpen = deviceManager.TrySendCloudATCmdParse(sn, dhcpen_wan, TimeSpan.FromSeconds(5),
                                        encoding: encoding);
                (bool Success, ATCommandResult Result, Exception ex) resultdhcpen = taskdhcpen.ConfigureAwait(false).GetAwaiter().GetResult();
                if (resultdhcpen.Success)
                {
                    // int.Parse throws on a non-numeric reply. Values other than 0 and 1 leave
                    // WAN_DHCP and the WAN address fields unchanged.
                    int dhcpwan_enable = int.Parse(resultdhcpen.Result.QueryResults[0]);
                    if (dhcpwan_enable == 0)
                    {
                        // The as-cast yields null when the resource is missing or is not a string.
                        WAN_DHCP = Application.Current.FindResourceSafe("Btn_Disable") as string;
                        LoadDhcpDisable();
                    }
                    else if (dhcpwan_enable == 1)
                    {
                        WAN_DHCP = Application.Current.FindResourceSafe("Btn_Enable") as string;
                        LoadDhcpEnable();
                    }
                }
                else
                {
                    // Wraps the reported exception with the query name as a prefix, which ends the
                    // whole load.
                    throw new Exception($"get wandhcp {resultdhcpen.ex!.Message}", resultdhcpen.ex);
                }

                void LoadDhcpEnable()
                {
                    string params_get_wandhcp_wan = ATCmdIndex.Get("get_wannd", "plcnet310").ToCmd();

                    var task_params_get_wandhcp_wan = deviceManager.TrySendCloudATCmdParse(sn, params_get_wandhcp_wan, TimeSpan.FromSeconds(5),
                                          encoding: encoding);
                    (bool Success, ATCommandResult Result, Exception ex) result_params_get_wandhcp_wan = task_params_get_wandhcp_wan.ConfigureAwait(false).GetAwaiter().GetResult();
                    if (result_params_get_wandhcp_wan.Success)
                    {
                        // The reply must hold at least three values, read in the order address,
                        // mask, gateway.
                        WAN_IP = result_params_get_wandhcp_wan.Result.QueryResults[0];
                        WAN_Mask = result_params_get_wandhcp_wan.Result.QueryResults[1];
                        WAN_GW = result_params_get_wandhcp_wan.Result.QueryResults[2];
                    }
                    else
                    {
                        throw new Exception($"get wannd {result_params_get_wandhcp_wan.ex!.Message}", result_params_get_wandhcp_wan.ex);
                    }
                }
                void LoadDhcpDisable()
                {
                    // Same layout as LoadDhcpEnable, but it sends the get_wanns query when the
                    // DHCP flag is 0.
                    string params_get_wanndhcp_wan = ATCmdIndex.Get("get_wanns", "plcnet310").ToCmd();

                    var task_params_get_wanndhcp_wan = deviceManager.TrySendCloudATCmdParse(sn, params_get_wanndhcp_wan, TimeSpan.FromSeconds(5),
                                          encoding: encoding);
                    (bool Success, ATCommandResult Result, Exception ex) result_params_get_wanndhcp_wan = task_params_get_wanndhcp_wan.ConfigureAwait(false).GetAwaiter().GetResult();
                    if (result_params_get_wanndhcp_wan.Success)
                    {
                        WAN_IP = result_params_get_wanndhcp_wan.Result.QueryResults[0];
                        WAN_Mask = result_params_get_wanndhcp_wan.Result.QueryResults[1];
                        WAN_GW = result_params_get_wanndhcp_wan.Result.QueryResults[2];
                    }
                    else
                    {
                        throw new Exception($"get wanns {result_params_get_wanndhcp_wan.ex!.Message}", result_params_get_wanndhcp_wan.ex);
                    }
                }
            }

        }
        /// <summary>
        /// Mirrors LoadCloudDevInfo step for step, but sends over the local socket JSON channel
        /// instead of the cloud path, with the same timeouts, branches and exceptions.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            string lanip = ATCmdIndex.Get("get_lanip", "plcnet310").ToCmd();
            string lanmask = ATCmdIndex.Get("get_lanmask", "plcnet310").ToCmd();
            string wanmode = ATCmdIndex.Get("get_wanmode", "plcnet310").ToCmd();
            string dhcpen = ATCmdIndex.Get("get_dhcpen", "plcnet310").ToCmd();
            string passthrough = ATCmdIndex.Get("get_passthrough", "plcnet310").ToCmd();
            // One socket request carries all five queries, and each reply is looked up by its
            // command.
            var task = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5),
                 encoding: null,
                 cmds: new string[] { wanmode, lanip, lanmask, dhcpen, passthrough });
            var results = task.ConfigureAwait(false).GetAwaiter().GetResult();
            var result_lanip = results.MatchResult(lanip, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.ToString()!, "lanip"), "get lanip");
            LAN_IP = result_lanip.QueryResults[0];
            var result_lanmask = results.MatchResult(lanmask, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.ToString()!, "lanmask"), "get lanmask");
            LAN_Mask = result_lanmask.QueryResults[0];/*2024.12.01由于设备的一些问题，lan-gw没法从设备中读取所以以iplan进行代替*/
            LAN_GW = LAN_IP;
            var result_wanmode = results.MatchResult(wanmode, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.ToString()!, "wanmode"), "get wanmode");// param without prefix AT+
            WAN_Mode = result_wanmode.QueryResults[0];
            // The same exact, case-sensitive mode match as the cloud path; the LAN fields must
            // already be set for the "lan" branch.
            if (wan_Mode.Equals("wan"))
            {
                LoadWanWanMode();
            }
            else if (wan_Mode.Equals("lan"))
            {
                WAN_DHCP = "------";
                WAN_IP = LAN_IP;
                WAN_Mask = LAN_Mask;
                WAN_GW = LAN_GW;
            }
            var result_passthrough = results.MatchResult(passthrough, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.ToString()!, "passthrough"), "get passthrough");// param without prefix AT+
            DisplayTransmissionStatus(result_passthrough.QueryResults[0]);


            // Local counterpart of the cloud WAN reader, using TrySendSocketJsonATCmdParse for
            // each follow-up query.
            void LoadWanWanMode()
            {

                string dhcpen_wan = ATCmdIndex.Get("get_wandhcp", "plcnet310").ToCmd();
                var taskdhcpen = deviceManager.TrySendSocketJsonATCmdParse(sn, dhcpen_wan, TimeSpan.FromSeconds(5),
                                        encoding: encoding);
                (bool Success, ATCommandResult Result, Exception ex) resultdhcpen = taskdhcpen.ConfigureAwait(false).GetAwaiter().GetResult();
                if (resultdhcpen.Success)
                {
                    // A non-numeric reply throws here; a value such as 2 leaves the WAN fields
                    // untouched.
                    int dhcpwan_enable = int.Parse(resultdhcpen.Result.QueryResults[0]);
                    if (dhcpwan_enable == 0)
                    {
                        WAN_DHCP = Application.Current.FindResourceSafe("Btn_Disable") as string;
                        LoadDhcpDisable();
                    }
                    else if (dhcpwan_enable == 1)
                    {
                        WAN_DHCP = Application.Current.FindResourceSafe("Btn_Enable") as string;
                        LoadDhcpEnable();
                    }

                }
                else
                {
                    throw new Exception($"get wandhcp {resultdhcpen.ex!.Message}", resultdhcpen.ex);
                }

                void LoadDhcpEnable()
                {
                    string params_get_wandhcp_wan = ATCmdIndex.Get("get_wannd", "plcnet310").ToCmd();

                    var task_params_get_wandhcp_wan = deviceManager.TrySendSocketJsonATCmdParse(sn, params_get_wandhcp_wan, TimeSpan.FromSeconds(5),
                                          encoding: encoding);
                    (bool Success, ATCommandResult Result, Exception ex) result_params_get_wandhcp_wan = task_params_get_wandhcp_wan.ConfigureAwait(false).GetAwaiter().GetResult();
                    if (result_params_get_wandhcp_wan.Success)
                    {
                        WAN_IP = result_params_get_wandhcp_wan.Result.QueryResults[0];
                        WAN_Mask = result_params_get_wandhcp_wan.Result.QueryResults[1];
                        WAN_GW = result_params_get_wandhcp_wan.Result.QueryResults[2];
                    }
                    else
                    {
                        throw new Exception($"get wannd {result_params_get_wandhcp_wan.ex!.Message}", result_params_get_wandhcp_wan.ex);
                    }
                }
                void LoadDhcpDisable()
                {
                    string params_get_wanndhcp_wan = ATCmdIndex.Get("get_wanns", "plcnet310").ToCmd();

                    var task_params_get_wanndhcp_wan = deviceManager.TrySendSocketJsonATCmdParse(sn, params_get_wanndhcp_wan, TimeSpan.FromSeconds(5),
                                          encoding: encoding);
                    (bool Success, ATCommandResult Result, Exception ex) result_params_get_wanndhcp_wan = task_params_get_wanndhcp_wan.ConfigureAwait(false).GetAwaiter().GetResult();
                    if (result_params_get_wanndhcp_wan.Success)
                    {
                        WAN_IP = result_params_get_wanndhcp_wan.Result.QueryResults[0];
                        WAN_Mask = result_params_get_wanndhcp_wan.Result.QueryResults[1];
                        WAN_GW = result_params_get_wanndhcp_wan.Result.QueryResults[2];
                    }
                    else
                    {
                        throw new Exception($"get wanns {result_params_get_wanndhcp_wan.ex!.Message}", result_params_get_wanndhcp_wan.ex);
                    }
                }
            }
        }
        /// <summary>
        /// 将透传状态显示在Net_Transmission
        /// </summary>
        /// <param name="transmissionStatusNet"></param>
        private void DisplayTransmissionStatus(string transmissionStatusNet)
        {
            // Null is the cleared state and shows the placeholder.
            if (transmissionStatusNet == null)
            {
                Net_Transmission = "------";
            }
            else
            {
                // Only the exact string "1" counts as open; "0", an empty string or any other
                // value shows the Close text.
                if (transmissionStatusNet.Equals("1"))
                {
                    Net_Transmission = Application.Current.FindResourceSafe("Common_Open") as string;
                }
                else
                {
                    Net_Transmission = Application.Current.FindResourceSafe("Common_Close") as string;
                }
            }
            // The raw value is stored, not the localized text, so a language change can look up
            // the resource again.
            transmissionstatus_stateNet = transmissionStatusNet;
        }
        /// <summary>
        /// Rebuilds the passthrough text from the stored raw value before the base class handles
        /// the language change.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            DisplayTransmissionStatus(transmissionstatus_stateNet);
            base.OnChangeLang(e);
        }
    }
}
