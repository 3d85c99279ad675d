/*
 * Reads and writes a device's LAN settings (IP, mask, two DNS servers and a DHCP enable flag) as
 * AT commands, sent over the cloud or a local socket depending on the tree node type of the
 * selected device. Read, Active and Export all go through LoadPanel, which clears the panel and
 * then sends one batch of four query commands. Write and Import run Verify and then send four set
 * commands one at a time. The backing fields are the shared state: Import fills them directly and
 * the write methods read them. Load blocks on Read, while Active waits on a pool thread and then
 * calls back on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using Fenrinix.Products.Plcnet310lib.Internals;
using Fenrinix.Products.Plcnet310lib.Modules.Categories;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// Serves as one settings category, and takes part in settings export and import through the
    /// same device reads and writes.
    /// </summary>
    class LanViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        /// <summary>
        /// UTF-8 is passed to every single-command send in the two write methods.
        /// </summary>
        private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        readonly IDeviceManager deviceManager;
        readonly ISimpleLogger logger;
        /// <summary>
        /// Kept as an int because the device reply is read with int.Parse and the value goes back
        /// to set_dhcpen unchanged.
        /// </summary>
        int lAN_DHCP;
        string lAN_IP = "", lAN_Mask = "";
        [Obsolete("弃用", true)]
        string lAN_Gw = "";
        [Obsolete("", true)]
        string lAN_Start = "";
        [Obsolete("", true)]
        string lAN_End = "";
        string dns1 = "", dns2 = "";

        public LanViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            // Every load and write goes through deviceManager, so it is required; logger is used
            // only in Write's error callback.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }
        public int LAN_DHCP { get => lAN_DHCP; set => SetProperty(ref lAN_DHCP, value); }
        public string LAN_IP { get => lAN_IP; set => SetProperty(ref lAN_IP, value); }
        public string LAN_Mask { get => lAN_Mask; set => SetProperty(ref lAN_Mask, value); }
        [Obsolete("弃用", true)]
        public string LAN_Gw { get => lAN_Gw; set => SetProperty(ref lAN_Gw, value); }
        [Obsolete("", true)]
        public string LAN_Start { get => lAN_Start; set => SetProperty(ref lAN_Start, value); }
        [Obsolete("", true)]
        public string LAN_End { get => lAN_End; set => SetProperty(ref lAN_End, value); }
        public string DNS1 { get => dns1; set => SetProperty(ref dns1, value); }
        public string DNS2 { get => dns2; set => SetProperty(ref dns2, value); }

        /// <summary>
        /// Each read of this property builds a new AsyncCommand around Read.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);

        public ICommand WriteCommand => new AsyncCommand<object>(Write);
        /// <summary>
        /// The three flags are ignored here: Load always runs the full Read, including its progress
        /// dialog.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
                // Blocks the caller until the read finishes, so callers run it off the UI thread,
                // which Read's progress dialog needs.
                Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// ContinueWith runs whether Active completed or threw, so fin is still handed to
        /// Application.Current.Invoke after a failure.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            _ = Task.Run(() =>
              {
                  // This blocks the pool thread for one second before the panel loads.
                  Task.Delay(1000).Wait();
                  Active();
              })
            .ContinueWith(t =>
            {
                Application.Current.Invoke(fin);
            });

        }

        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// The panel is cleared first so values from a previously selected device never remain.
        /// Only an explicit false for isOnline stops the load; null still tries. The tag is cast to
        /// Dev or DiscoveredDevice according to devType, and any other node type leaves the panel
        /// empty.
        /// </summary>
        void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            ClearPanel();
            if (isOnline != null && isOnline == false)
                return;

            if (devType == DevTreeNodeType.Device)
            {
                var sel = (Dev)tag;
                LoadCloudDevInfo(_sn, sel.Mac);

            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                var sel = (DiscoveredDevice)tag;
                LoadLocalDevInfo(sel.Ver, _sn, sel.MAC);
            }
        }

        /// <summary>
        /// Only the four string fields are cleared; LAN_DHCP keeps its last value.
        /// </summary>
        void ClearPanel()
        {
            LAN_IP = LAN_Mask = DNS1 = DNS2 = "";
        }

        /// <summary>
        /// Errors from the load are passed to ShowWhenThrowError rather than thrown back to the
        /// background task.
        /// </summary>
        void Active()
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out var devType, out var tag, out var isOnline))
            {
                Application.Current.ShowWhenThrowError(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                });
            }
        }
        /// <summary>
        /// The argument is unused. If no connectable device is selected, nothing happens and the
        /// fields keep their current values.
        /// </summary>
        async Task Read(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _,out string _sn, out var devType, out var tag, out var isOnline))
            {
                await Application.Current.ShowProgressDialogTask(() =>
                {

                    LoadPanel(_sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, null, null, null, true, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Only an explicit false for isOnline is rejected up front. Verify runs inside the dialog,
        /// so a validation failure goes through the same error-text and logging callbacks as a
        /// failed send, and nothing is written.
        /// </summary>
        async Task Write(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out var devType, out var tag, out var isOnline))
            {
                if (isOnline == false)
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"), "",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    Verify();

                    if (devType == DevTreeNodeType.Device)
                    {

                        var sel = (Dev)tag;
                        await WriteCloudDevInfo(_sn, sel.Mac).ConfigureAwait(false);

                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var sel = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, sel.MAC).ConfigureAwait(false);
                    }

                }, null,
                                        ex => ExceptionsHelper.GetFriendlyError(ex, 1), (ex, errorMessage) => logger.Error("Send AT command failed!" + errorMessage, ex, nameof(LanViewModel)),
                                        true, true).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The four queries go out in one cloud batch with a 5 second timeout, and each reply is
        /// then found by its command text, so reply order does not matter. The dhcpddns reply must
        /// carry at least two values, for DNS1 and DNS2. A dhcpen value such as "1" becomes
        /// LAN_DHCP = 1, and a non-numeric value makes int.Parse throw. The mac argument is unused.
        /// </summary>
        void LoadCloudDevInfo(string sn, string mac)
        {
            var cmdip = ATCmdIndex.Get("get_lanip", "plcnet310").ToCmd();
            var cmdmask = ATCmdIndex.Get("get_lanmask", "plcnet310").ToCmd();
            var cmddhcpen = ATCmdIndex.Get("get_dhcpen", "plcnet310").ToCmd();
            var cmddhcpdns = ATCmdIndex.Get("get_dhcpddns", "plcnet310").ToCmd();
            var results = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), cmds: new string[]{
                    cmddhcpen,cmdip,cmdmask,cmddhcpdns
                }).ConfigureAwait(false).GetAwaiter().GetResult();
            var ip = results!.MatchResult(cmdip, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanip"), "get lanip");
            LAN_IP = ip.QueryResults[0];
            var mask = results.MatchResult(cmdmask, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanmask"), "get lanmask");
            LAN_Mask = mask.QueryResults[0];

            var dns = results.MatchResult(cmddhcpdns, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dhcpddns"), "get dhcpddns");
            DNS1 = dns.QueryResults[0];
            DNS2 = dns.QueryResults[1];
            var dhcpen = results.MatchResult(cmddhcpen, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), ("dhcpen")), "get dhcpen");
            LAN_DHCP = int.Parse(dhcpen.QueryResults[0]);
        }
        /// <summary>
        /// This is the same query set and parsing as the cloud version, sent as a socket JSON
        /// batch; ver and mac are unused.
        /// </summary>
        void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var cmdip = ATCmdIndex.Get("get_lanip", "plcnet310").ToCmd();
            var cmdmask = ATCmdIndex.Get("get_lanmask", "plcnet310").ToCmd();
            var cmddhcpen = ATCmdIndex.Get("get_dhcpen", "plcnet310").ToCmd();
            var cmddhcpdns = ATCmdIndex.Get("get_dhcpddns", "plcnet310").ToCmd();

            var results = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), cmds: new string[]{
                    cmddhcpen,cmdip,cmdmask,cmddhcpdns
                }).ConfigureAwait(false).GetAwaiter().GetResult();

            var ip = results!.MatchResult(cmdip, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanip"), "get lanip");
            LAN_IP = ip.QueryResults[0];
            var mask = results.MatchResult(cmdmask, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanmask"), "get lanmask");
            LAN_Mask = mask.QueryResults[0];

            var dns = results.MatchResult(cmddhcpdns, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dhcpddns"), "get dhcpddns");
            DNS1 = dns.QueryResults[0];
            DNS2 = dns.QueryResults[1];
            var dhcpen = results.MatchResult(cmddhcpen, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), ("dhcpen")), "get dhcpen");
            LAN_DHCP = int.Parse(dhcpen.QueryResults[0]);
        }
        /// <summary>
        /// Checks the backing fields, not the view, and throws on the first bad address. The mask
        /// label comes from a resource with its colons trimmed, so a label of "Net Mask:" yields
        /// "Net Mask". Only the DNS2 check passes the extra true argument.
        /// </summary>
        void Verify()
        {
            ThrowHelper.CheckIpAddress(lAN_IP, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "IP"));
            ThrowHelper.CheckIpAddress(lAN_Mask, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), ((string)Application.Current.FindResourceSafe("Status_Panel_Net_Mask")).Trim(':')));
            ThrowHelper.CheckIpAddress(dns1, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "DNS1"));
            ThrowHelper.CheckIpAddress(dns2, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "DNS2"), true);
        }
        /// <summary>
        /// The four set commands are sent and awaited one after another, with replies discarded. If
        /// one throws, the later ones are not sent, while the earlier ones stay applied on the
        /// device. DHCP enable is sent last, after the addresses.
        /// </summary>
        async Task WriteCloudDevInfo(string sn, string mac)
        {
            var ipCmd = ATCmdIndex.Get("set_lanip", "plcnet310").ToCmd(lAN_IP);
            _ = await deviceManager.SendCloudATCmdParse(sn, ipCmd, TimeSpan.FromSeconds(5), encoding);
            var maskCmd = ATCmdIndex.Get("set_lanmask", "plcnet310").ToCmd(lAN_Mask);
            _ = await deviceManager.SendCloudATCmdParse(sn, maskCmd, TimeSpan.FromSeconds(5), encoding);

            var dnsCmd = ATCmdIndex.Get("set_dhcpddns", "plcnet310").ToCmd(dns1, dns2);
            _ = await deviceManager.SendCloudATCmdParse(sn, dnsCmd, TimeSpan.FromSeconds(5), encoding);
            var dhcpenCmd = ATCmdIndex.Get("set_dhcpen", "plcnet310").ToCmd(lAN_DHCP);
            _ = await deviceManager.SendCloudATCmdParse(sn, dhcpenCmd, TimeSpan.FromSeconds(5), encoding);
        }
        /// <summary>
        /// This is the same order and failure behaviour as WriteCloudDevInfo, sent over the local
        /// socket JSON channel.
        /// </summary>
        async Task WriteLocalDevInfo(string sn, string mac)
        {
            var ipCmd = ATCmdIndex.Get("set_lanip", "plcnet310").ToCmd(lAN_IP);
            _ = await deviceManager.SendSocketJsonATCmdParse(sn, ipCmd, TimeSpan.FromSeconds(5), encoding);
            var maskCmd = ATCmdIndex.Get("set_lanmask", "plcnet310").ToCmd(lAN_Mask);
            _ = await deviceManager.SendSocketJsonATCmdParse(sn, maskCmd, TimeSpan.FromSeconds(5), encoding);

            var dnsCmd = ATCmdIndex.Get("set_dhcpddns", "plcnet310").ToCmd(dns1, dns2);
            _ = await deviceManager.SendSocketJsonATCmdParse(sn, dnsCmd, TimeSpan.FromSeconds(5), encoding);
            var dhcpenCmd = ATCmdIndex.Get("set_dhcpen", "plcnet310").ToCmd(lAN_DHCP);
            _ = await deviceManager.SendSocketJsonATCmdParse(sn, dhcpenCmd, TimeSpan.FromSeconds(5), encoding);
        }

        /// <summary>
        /// Export reloads from the device on a pool thread, so it saves what the device holds and
        /// not unsaved edits in the panel. Verify runs before the dictionary is built, so invalid
        /// device values abort the export. The "Lan_" keys must match the ones Import reads.
        /// </summary>
        public Task<IDictionary<string, object?>> Export()
        {
            return Task.Run<IDictionary<string, object?>>(() =>
            {
                if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _, out string _sn, out var devType, out var tag, out var isOnline))
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));

                // LoadPanel returns with an empty panel when the device is offline, and the
                // following Verify then checks those cleared values.
                LoadPanel(_sn, devType, tag, isOnline);
                Verify();
                var dic = new Dictionary<string, object?>();
                dic.Add("Lan_lAN_IP", lAN_IP);
                dic.Add("Lan_lAN_Mask", lAN_Mask);
                dic.Add("Lan_dns1", dns1);
                dic.Add("Lan_dns2", dns2);
                dic.Add("Lan_lAN_DHCP", lAN_DHCP);
                return dic;
            });
        }

        /// <summary>
        /// Import has no explicit isOnline check, unlike Write. Values go straight into the backing
        /// fields, bypassing SetProperty, and they are then checked and sent with the same
        /// transport choice as Write.
        /// </summary>
        public Task Import(IDictionary<string, object?> dict)
        {
            return Task.Run(async () =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out var devType, out var tag, out var isOnline))
                {
                    dict.GetValueFromSetting<string>("Lan_lAN_IP", v => { lAN_IP = v; });
                    dict.GetValueFromSetting<string>("Lan_lAN_Mask", v => { lAN_Mask = v; });
                    dict.GetValueFromSetting<string>("Lan_dns1", v => { dns1 = v; });
                    dict.GetValueFromSetting<string>("Lan_dns2", v => { dns2 = v; });
                    dict.GetValueFromSetting<int>("Lan_lAN_DHCP", v => { lAN_DHCP = v; });
                    // Verify runs before any command is sent, so an invalid imported address
                    // writes nothing to the device.
                    Verify();

                    if (devType == DevTreeNodeType.Device)
                    {

                        var sel = (Dev)tag;
                        await WriteCloudDevInfo(_sn, sel.Mac).ConfigureAwait(false);

                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var sel = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, sel.MAC).ConfigureAwait(false);
                    }
                }
                else
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
            });
        }
    }
}
