/*
 * Reads and writes a device's WAN settings (mode, DHCP flag, IP, mask, gateway and two DNS
 * servers) by sending AT commands, over the cloud path for cloud-tree devices or the socket JSON
 * path for locally discovered devices. Read, Active and Export all go through LoadPanel, which
 * resets the properties to defaults and then fills them from the device's query replies. Write and
 * Import take the current property values, run Verify, then send set commands in a fixed order.
 * The PropertyChanged handler is detached while loading and writing and reattached in finally
 * blocks, so it is restored even when a step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using MahApps.Metro.Controls.Dialogs;
using Fenrinix.Products.Plcnet510lib.Internals;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Usbip;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// 代表WAN视图模型。
    /// </summary>
    class WanViewModel : BaseViewModel,
           ICategoryViewModel, IExportable
    {

        #region 属性

        private readonly IDeviceManager deviceManager;

        private readonly ISimpleLogger logger;

        /// <summary>
        /// UTF-8 encoding handed to every set-command parse call in both write paths.
        /// </summary>
        static Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// Placeholder shown only until the first LoadPanel, whose ClearPanel replaces it with
        /// "wan".
        /// </summary>
        private string wAN_Mode = "------";

        /// <summary>
        /// 0 selects static addressing: the static query and set commands and the address checks in
        /// Verify. Any other value takes the dynamic query branch and skips the address writes.
        /// </summary>
        private int dhcp = 0;

        private string wAN_IP = "";

        private string wAN_Mask = "";

        private string wAN_GW = "";

        private string wAN_DNS1 = "";

        private string wAN_DNS2 = "";


        /// <summary>
        /// 模式列表。
        /// </summary>
        public ComboxItem<string>[] Modes
        {
            // Builds a new array on every access. Value is the string stored in WAN_Mode and sent
            // with set_wanmode, and Name is the display text.
            get => new ComboxItem<string>[]{
                   new ComboxItem<string>() { Value = "wan", Name = "WAN" },
                   new ComboxItem<string>() { Value = "lan", Name = "LAN" },
            };
        }

        /// <summary>
        /// wAN_Mode。
        /// </summary>
        public string WAN_Mode
        {
            get => wAN_Mode;
            set => SetProperty(ref wAN_Mode, value);
        }

        /// <summary>
        /// Integer parsed from the device's wandhcp reply and sent back unchanged with set_wandhcp.
        /// </summary>
        public int Dhcp
        {
            get => dhcp;
            set => SetProperty(ref dhcp, value);
        }

        /// <summary>
        /// WAN_IP。
        /// </summary>
        public string WAN_IP
        {
            get => wAN_IP;
            set => SetProperty(ref wAN_IP, value);
        }

        /// <summary>
        /// WAN_Mask。
        /// </summary>
        public string WAN_Mask
        {
            get => wAN_Mask;
            set => SetProperty(ref wAN_Mask, value);
        }

        /// <summary>
        /// WAN_GW。
        /// </summary>
        public string WAN_GW
        {
            get => wAN_GW;
            set => SetProperty(ref wAN_GW, value);
        }

        /// <summary>
        /// WAN_DNS1。
        /// </summary>
        public string WAN_DNS1
        {
            get => wAN_DNS1;
            set => SetProperty(ref wAN_DNS1, value);
        }

        /// <summary>
        /// WAN_DNS2。
        /// </summary>
        public string WAN_DNS2
        {
            get => wAN_DNS2;
            set => SetProperty(ref wAN_DNS2, value);
        }

        #endregion

        /// <summary>
        /// 初始化一个WanViewModel类的新实例。
        /// </summary>
        /// <param name="deviceManager"></param>
        /// <param name="logger"></param>
        public WanViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            // Both dependencies are required up front, because every load and write goes through
            // deviceManager and every failure is logged through logger.
            this.deviceManager = deviceManager
                 ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger
                 ?? throw new ArgumentNullException(nameof(logger));
            // Attached once here. Write and LoadPanel remove it for their duration and add it back
            // in finally.
            this.PropertyChanged += WanViewModel_PropertyChanged;
        }

        #region 功能按钮

        /// <summary>
        /// 读命令。
        /// </summary>
        public ICommand ReadCommand
        {
            // Each access creates a new AsyncCommand around Read. The command parameter is passed
            // through but Read does not use it.
            get => new AsyncCommand<object>(Read);
        }

        /// <summary>
        /// 写命令。
        /// </summary>
        public ICommand WriteCommand
        {
            get => new AsyncCommand<object>(Write);
        }

        /// <summary>
        /// Runs Read to completion by blocking on its task. The three flags are not passed on to
        /// Read.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 读命令。
        /// </summary>
        private async Task Read(object? e)
        {
            // Ends without loading when no device is selected or it cannot be connected. The error
            // message is not shown here.
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var errorMessage, out var _sn, out var devType, out var tag, out var isOnline)) return;

            // LoadPanel runs inside the progress dialog. Any exception is turned into a friendly
            // message through GetFriendlyError with code 0 and logged with the AT-command failure
            // text.
            await Application.Current.ShowProgressDialogTask(() =>
            {
                //此处在UI线程上，中间可能更新UI页面。
                this.LoadPanel(_sn, devType, tag, isOnline);
                return Task.CompletedTask;
            },
            null,
            (ex) => ExceptionsHelper.GetFriendlyError(ex, 0),
            (ex, errorMessage) =>
            {
                this.logger.Error("Send AT command failed!" + errorMessage, ex, nameof(WanViewModel));
            }, true, true, false, 1000);
        }

        /// <summary>
        /// 写命令。
        /// </summary>
        private async Task Write(object? e)
        {
            // Detached before any property is touched, and reattached in finally even on the early
            // returns below.
            PropertyChanged -= WanViewModel_PropertyChanged;
            try
            {
                if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var errorMessage, out var _sn, out var devType, out var tag, out var isOnline)) return;
                // Only an explicit false blocks the write. A null online state (unknown) goes
                // ahead.
                if (isOnline.HasValue && isOnline.Value == false)
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"), string.Empty, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    return;
                }
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    // Validation runs inside the dialog so that a bad address surfaces through the
                    // dialog's error handling before any set command is sent.
                    this.Verify();
                    // Device types other than Device and LocalDevice send nothing. The tag is cast
                    // to the type that matches the node type, so a mismatched tag throws an
                    // InvalidCastException.
                    if (devType == DevTreeNodeType.Device)
                    {
                        var dev = (Dev)tag!;
                        await this.WriteCloudDevInfo(_sn, dev.Mac).ConfigureAwait(false);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var dev = (DiscoveredDevice)tag!;
                        await this.WriteLocalDevInfo(_sn, dev.MAC).ConfigureAwait(false);
                    }
                }, null, (ex) => ExceptionsHelper.GetFriendlyError(ex, 1), (ex, errorMessage) =>
                {
                    this.logger.Error("Send AT command failed!" + errorMessage, ex, nameof(WanViewModel));
                }, true, true, false, 1000);
            }
            finally
            {
                PropertyChanged += WanViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Loads on a thread-pool thread after a one-second pause, then runs fin on the UI
        /// dispatcher. A ContinueWith with no options runs whether the load task succeeded or
        /// faulted.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                // Blocks the pool thread for one second before the load starts.
                Task.Delay(1000).Wait();
                this.Active();
            }).ContinueWith(t =>
            {
                // fin runs through the application's Invoke, so the caller's completion callback
                // runs on the UI side.
                Application.Current.Invoke(fin);
            });
        }

        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// 加载网络设置数据。
        /// </summary>
        /// <param name="_sn">序列号</param>
        /// <param name="devType">设备类型</param>
        /// <param name="tag">TAG</param>
        /// <param name="isOnline">是否在线</param>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            // Clearing first means that an offline device or an unhandled node type leaves the
            // defaults from ClearPanel, not values from a previously selected device.
            try
            {
                //ClearPanel之后视图模型会触发PropertyChanged
                PropertyChanged -= WanViewModel_PropertyChanged;
                ClearPanel();
                // An offline device stops here. For example, the panel then shows mode "wan", Dhcp
                // 1 and empty addresses.
                if (isOnline.HasValue && isOnline.Value == false) return;
                if (devType == DevTreeNodeType.Device)
                {
                    var i = (Dev)tag!;
                    LoadCloudDevInfo(_sn, i.Mac);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    var i = (DiscoveredDevice)tag!;
                    LoadLocalDevInfo(i.Ver, _sn, i.MAC);
                }
            }
            finally
            {
                PropertyChanged += WanViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// 清理用户界面。
        /// </summary>
        private void ClearPanel()
        {
            // Defaults are mode "wan" with Dhcp 1 (the non-static branch), so Verify accepts the
            // cleared state without checking any address.
            WAN_Mode = "wan";
            Dhcp = 1;
            WAN_IP = "";
            WAN_Mask = "";
            WAN_GW = "";
            WAN_DNS1 = "";
            WAN_DNS2 = "";
        }

        private void Active()
        {
            // Called from Active's pool thread. ShowWhenThrowError wraps LoadPanel so that a load
            // exception is reported, not left unobserved in the task.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var errorMessage, out var _sn, out var devType, out var tag, out var isOnline))
                Application.Current.ShowWhenThrowError(() => LoadPanel(_sn, devType, tag, isOnline));
        }

        /// <summary>
        /// 读取云端设备信息。
        /// </summary>
        /// <param name="sn">序列号</param>
        /// <param name="mac">MAC</param>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            // Queries run in order: mode, then the DHCP flag, then one batch chosen by that flag.
            // Each send has a five-second timeout and blocks the caller until it completes.
            var cmd0 = ATCmdIndex.Get("get_wanmode", "plcnet510").ToCmd();
            var r0 = this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, [cmd0]).ConfigureAwait(false).GetAwaiter().GetResult();
            // MatchResult picks this command's reply out of the response. If it is missing,
            // MatchResult uses the not-found message, formatted with the key "wanmode".
            var macro0 = r0.MatchResult(cmd0, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "wanmode"), "get wanmode");
            WAN_Mode = macro0.QueryResults[0]!;

            var cmd1 = ATCmdIndex.Get("get_wandhcp", "plcnet510").ToCmd();
            var r1 = this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, [cmd1]).ConfigureAwait(false).GetAwaiter().GetResult();
            var macro1 = r1.MatchResult(cmd1, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "wandhcp"), "get wandhcp");
            // int.Parse throws FormatException on a non-numeric reply. For example, "0" gives Dhcp
            // 0 and the static branch, and "1" gives the dynamic branch.
            Dhcp = int.Parse(macro1.QueryResults[0]!);

            if (Dhcp == 0)
            {
                var cmd21 = ATCmdIndex.Get("get_wanns", "plcnet510").ToCmd();
                var cmd22 = ATCmdIndex.Get("get_dnss", "plcnet510").ToCmd();
                // The address and DNS queries go in one request, and their replies are matched
                // separately from the same result r21.
                var r21 = this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, [cmd21, cmd22]).ConfigureAwait(false).GetAwaiter().GetResult();
                var macro21 = r21.MatchResult(cmd21, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "wanns"), "get wanns");
                // The wanns reply carries three values in the order IP, mask, gateway, which map
                // to indices 0, 1 and 2.
                WAN_IP = macro21.QueryResults[0]!;
                WAN_Mask = macro21.QueryResults[1]!;
                WAN_GW = macro21.QueryResults[2]!;

                var macro22 = r21.MatchResult(cmd22, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "dnss"), "get dnss");
                // The DNS reply carries two values, index 0 for the first server and index 1 for
                // the second.
                WAN_DNS1 = macro22.QueryResults[0]!;
                WAN_DNS2 = macro22.QueryResults[1]!;
            }
            else
            {
                // For a nonzero flag, the wannd and dnsd commands are queried instead. Their
                // replies use the same index layout as the static ones.
                var cmd21 = ATCmdIndex.Get("get_wannd", "plcnet510").ToCmd();
                var cmd22 = ATCmdIndex.Get("get_dnsd", "plcnet510").ToCmd();
                var r21 = this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, [cmd21, cmd22]).ConfigureAwait(false).GetAwaiter().GetResult();
                var macro21 = r21.MatchResult(cmd21, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "wannd"), "get wannd");
                WAN_IP = macro21.QueryResults[0]!;
                WAN_Mask = macro21.QueryResults[1]!;
                WAN_GW = macro21.QueryResults[2]!;

                var macro22 = r21.MatchResult(cmd22, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "dnsd"), "get dnsd");
                WAN_DNS1 = macro22.QueryResults[0]!;
                WAN_DNS2 = macro22.QueryResults[1]!;
            }
        }

        /// <summary>
        /// 读取本地设备信息。
        /// </summary>
        /// <param name="sn">序列号</param>
        /// <param name="mac">MAC</param>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            {
                // Same query sequence and index mapping as LoadCloudDevInfo, sent through the
                // socket JSON channel.
                var cmd0 = ATCmdIndex.Get("get_wanmode", "plcnet510").ToCmd();
                var r0 = this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, [cmd0]).ConfigureAwait(false).GetAwaiter().GetResult();
                var macro0 = r0.MatchResult(cmd0, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "wanmode"), "get wanmode");
                WAN_Mode = macro0.QueryResults[0]!;
            }
            {
                var cmd1 = ATCmdIndex.Get("get_wandhcp", "plcnet510").ToCmd();
                var r1 = this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, [cmd1]).ConfigureAwait(false).GetAwaiter().GetResult();
                var macro1 = r1.MatchResult(cmd1, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "wandhcp"), "get wandhcp");
                // Parsed the same way as on the cloud path, and it decides the branch below in the
                // same way.
                Dhcp = int.Parse(macro1.QueryResults[0]!);
            }
            if (Dhcp == 0)
            {
                // Static-address batch for Dhcp 0. Both commands are sent in one socket request.
                var cmd21 = ATCmdIndex.Get("get_wanns", "plcnet510").ToCmd();
                var cmd22 = ATCmdIndex.Get("get_dnss", "plcnet510").ToCmd();
                var r21 = this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, [cmd21, cmd22]).ConfigureAwait(false).GetAwaiter().GetResult();
                var macro21 = r21.MatchResult(cmd21, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "wanns"), "get wanns");
                WAN_IP = macro21.QueryResults[0]!;
                WAN_Mask = macro21.QueryResults[1]!;
                WAN_GW = macro21.QueryResults[2]!;

                var macro22 = r21.MatchResult(cmd22, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "dnss"), "get dnss");
                WAN_DNS1 = macro22.QueryResults[0]!;
                WAN_DNS2 = macro22.QueryResults[1]!;
            }
            else
            {
                // Dynamic-address batch for any nonzero Dhcp value.
                var cmd21 = ATCmdIndex.Get("get_wannd", "plcnet510").ToCmd();
                var cmd22 = ATCmdIndex.Get("get_dnsd", "plcnet510").ToCmd();
                var r21 = this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, [cmd21, cmd22]).ConfigureAwait(false).GetAwaiter().GetResult();
                var macro21 = r21.MatchResult(cmd21, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "wannd"), "get wannd");
                WAN_IP = macro21.QueryResults[0]!;
                WAN_Mask = macro21.QueryResults[1]!;
                WAN_GW = macro21.QueryResults[2]!;

                var macro22 = r21.MatchResult(cmd22, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Msg_AT_Command_Not_Found_Result), "dnsd"), "get dnsd");
                WAN_DNS1 = macro22.QueryResults[0]!;
                WAN_DNS2 = macro22.QueryResults[1]!;
            }
        }

        /// <summary>
        /// 验证数值的格式。
        /// </summary>
        private void Verify()
        {
            // Checks run only when the mode is "wan" (compared case-insensitively) and Dhcp is 0.
            // In LAN mode, or with Dhcp nonzero, nothing is checked.
            if (WAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase))
            {
                if (Dhcp == 0)
                {
                    // Each failing check throws with a localized message that names the field. The
                    // DNS2 check is the only one that passes an extra true argument.
                    ThrowHelper.CheckIpAddress(WAN_IP, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Dict_String_IPAddress_Invalid), "IP"));
                    // The resource label's colons are trimmed before formatting. For example, a
                    // label of "Mask:" becomes "Mask" inside the message.
                    ThrowHelper.CheckIpAddress(WAN_Mask, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Dict_String_IPAddress_Invalid), Application.Current.FindResourceSafe<string>(DictKeysExtensions.Status_Panel_Net_Mask).Trim(':')));
                    ThrowHelper.CheckIpAddress(WAN_GW, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Dict_String_IPAddress_Invalid), Application.Current.FindResourceSafe<string>(DictKeysExtensions.Status_Panel_Net_GW).Trim(':')));
                    ThrowHelper.CheckIpAddress(WAN_DNS1, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Dict_String_IPAddress_Invalid), "DNS1"));
                    ThrowHelper.CheckIpAddress(WAN_DNS2, string.Format(Application.Current.FindResourceSafe<string>(DictKeysExtensions.Dict_String_IPAddress_Invalid), "DNS2"), true);
                }
            }
        }

        /// <summary>
        /// 写云端设备信息。
        /// </summary>
        /// <param name="sn">序列号</param>
        /// <param name="mac">MAC</param>
        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            {
                // The mode is always sent first. For example, mode "lan" sends only this command,
                // mode "wan" with Dhcp 1 sends two, and mode "wan" with Dhcp 0 sends four.
                var cmd0 = ATCmdIndex.Get("set_wanmode", "plcnet510").ToCmd([WAN_Mode]);
                // Sends are awaited one after another. If one throws, the later commands are not
                // sent, and any commands already sent stay applied on the device.
                await deviceManager.SendCloudATCmdParse(sn, cmd0, TimeSpan.FromSeconds(5), encoding);
            }
            if (WAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase))
            {
                {
                    // The DHCP flag is sent only in WAN mode, as its integer value.
                    var cmd1 = ATCmdIndex.Get("set_wandhcp", "plcnet510").ToCmd([Dhcp]);
                    await deviceManager.SendCloudATCmdParse(sn, cmd1, TimeSpan.FromSeconds(5), encoding);
                }

                if (Dhcp == 0)
                {
                    {
                        // The static IP, mask and gateway go in one command, in the same order the
                        // wanns query returns them.
                        var cmd21 = ATCmdIndex.Get("set_wanns", "plcnet510").ToCmd([WAN_IP, WAN_Mask, WAN_GW]);
                        await deviceManager.SendCloudATCmdParse(sn, cmd21, TimeSpan.FromSeconds(5), encoding);
                    }
                    {
                        // Both DNS servers go in one command, first server then second.
                        var cmd22 = ATCmdIndex.Get("set_dnss", "plcnet510").ToCmd([WAN_DNS1, WAN_DNS2]);
                        await deviceManager.SendCloudATCmdParse(sn, cmd22, TimeSpan.FromSeconds(5), encoding);
                    }
                }
            }
        }

        /// <summary>
        /// 写本地设备信息。
        /// </summary>
        /// <param name="sn">序列号</param>
        /// <param name="mac">MAC</param>
        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            {
                // Same command order and conditions as WriteCloudDevInfo, sent through the socket
                // JSON channel.
                var cmd0 = ATCmdIndex.Get("set_wanmode", "plcnet510").ToCmd([WAN_Mode]);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd0, TimeSpan.FromSeconds(5), encoding);
            }
            if (WAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase))
            {
                {
                    var cmd1 = ATCmdIndex.Get("set_wandhcp", "plcnet510").ToCmd([Dhcp]);
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd1, TimeSpan.FromSeconds(5), encoding);
                }
                if (Dhcp == 0)
                {
                    {
                        var cmd21 = ATCmdIndex.Get("set_wanns", "plcnet510").ToCmd([WAN_IP, WAN_Mask, WAN_GW]);
                        await deviceManager.SendSocketJsonATCmdParse(sn, cmd21, TimeSpan.FromSeconds(5), encoding);
                    }
                    {
                        var cmd22 = ATCmdIndex.Get("set_dnss", "plcnet510").ToCmd([WAN_DNS1, WAN_DNS2]);
                        await deviceManager.SendSocketJsonATCmdParse(sn, cmd22, TimeSpan.FromSeconds(5), encoding);
                    }
                }
            }
        }

        #endregion

        private void WanViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Reads fresh values from the device before exporting, so the export reflects the device
        /// rather than unsaved edits. Verify throws if the loaded static addresses fail the checks.
        /// </summary>
        public Task<IDictionary<string, object>> Export()
        {
            return Task.Run(() =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var errorMessage, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    // For an offline device, LoadPanel keeps the cleared defaults, so the export
                    // then holds mode "wan", Dhcp 1 and empty addresses.
                    this.LoadPanel(_sn, devType, tag, isOnline);
                    this.Verify();
                    // The keys must match the ones Import reads. Dhcp is stored as a boxed int
                    // taken from the backing field.
                    IDictionary<string, object> result = new Dictionary<string, object>
                    {
                        { "Wan_wAN_Mode", WAN_Mode },
                        { "Wan_dhcp", dhcp },
                        { "Wan_wAN_IP", WAN_IP },
                        { "Wan_wAN_Mask", WAN_Mask },
                        { "Wan_wAN_GW", WAN_GW },
                        { "Wan_wAN_DNS1", WAN_DNS1 },
                        { "Wan_wAN_DNS2", WAN_DNS2 },
                    };
                    return result;

                }
                else throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));

            });

        }

        /// <summary>
        /// Applies the dictionary values to the properties, validates them, then writes to the
        /// device with the same type dispatch as Write. If Verify throws, the imported values stay
        /// in the properties but no command is sent.
        /// </summary>
        public Task Import(IDictionary<string, object> dict)
        {
            return Task.Run(async () =>
            {
                // Unlike Write, there is no separate offline check here. Only selection and
                // connectability are required, otherwise an exception with the must-be-online
                // message is thrown.
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var errorMessage, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    dict.GetValueFromSetting<string>("Wan_wAN_Mode", v => this.WAN_Mode = v);
                    // Read as int to match the boxed int that Export stores under this key.
                    dict.GetValueFromSetting<int>("Wan_dhcp", v => this.Dhcp = v);
                    dict.GetValueFromSetting<string>("Wan_wAN_IP", v => this.WAN_IP = v);
                    dict.GetValueFromSetting<string>("Wan_wAN_Mask", v => this.WAN_Mask = v);
                    dict.GetValueFromSetting<string>("Wan_wAN_GW", v => this.WAN_GW = v);
                    dict.GetValueFromSetting<string>("Wan_wAN_DNS1", v => this.WAN_DNS1 = v);
                    dict.GetValueFromSetting<string>("Wan_wAN_DNS2", v => this.WAN_DNS2 = v);
                    this.Verify();

                    // Tag casts follow the node type, as in Write. Other node types import the
                    // values without sending anything.
                    if (devType == DevTreeNodeType.Device)
                    {
                        var dev = (Dev)tag!;
                        await this.WriteCloudDevInfo(_sn, dev.Mac).ConfigureAwait(false);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var dev = (DiscoveredDevice)tag!;
                        await this.WriteLocalDevInfo(_sn, dev.MAC).ConfigureAwait(false);
                    }
                }
                else throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));

            });
        }
    }
}
