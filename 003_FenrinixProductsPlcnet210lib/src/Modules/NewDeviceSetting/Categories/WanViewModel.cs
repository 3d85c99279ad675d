/*
 * Edits a device's WAN/LAN port network settings through AT commands, over a cloud channel or a
 * local socket channel depending on the selected tree node's type. A read first fetches the port
 * mode, then fetches every WAN and LAN value into a private cache in one batch, and copies the set
 * that matches the mode into the bound properties. Switching the mode in the UI later refills the
 * properties from that cache without querying the device. The cache only accepts writes while
 * LoadPanel holds a global switch open, and both LoadPanel and Write detach the mode-change
 * handler while they run. A write validates the fields, then sends the mode command followed by
 * that mode's commands in order; Export and Import reuse the same read, validation and write paths
 * with a dictionary of prefixed keys.
 */
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using System.Windows;
using CyroTo.Utils.Extensions;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Utils;
using Fenrinix.Products.Plcnet210lib.Internals;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.UI.Wpf.Mvvm;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// Load, Active and Deactivate are explicit interface members, so they can only be reached
    /// through an ICategoryViewModel reference.
    /// </summary>
    class WanViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        #region Constructors

        /// <summary>
        /// Both dependencies are required. Subscribing the mode handler here means that any
        /// WAN_Mode change outside LoadPanel and Write refills the fields from the cache.
        /// </summary>
        public WanViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            if (deviceManager == null) throw new ArgumentNullException(nameof(deviceManager));
            if (logger == null) throw new ArgumentNullException(nameof(logger));

            this.deviceManager = deviceManager;
            this.logger = logger;

            PropertyChanged += WanViewModel_PropertyChanged;
        }
        #endregion Constructors

        /// <summary>
        /// Passed as the text encoding to every write command in both channels.
        /// </summary>
        private static Encoding encoding = Encoding.UTF8;

        private readonly IDeviceManager deviceManager;

        /// <summary>
        /// <para zh-cn="简述">日志</para>
        /// </summary>
        private readonly ISimpleLogger logger;

        /// <summary>
        /// Logs with a fixed prefix and the class name as source; Write's log callback builds the
        /// same message inline.
        /// </summary>
        private void DisplayLogError(Exception ex, string errorMessage)
        {
            logger.Error("Send AT command failed!" + errorMessage, ex, "WanViewModel");
        }


        #region Properties

        /// <summary>
        /// Builds a new two-item array on each get. The Value strings "wan" and "lan" are what
        /// every mode check in this class compares against, ignoring case.
        /// </summary>
        public ComboxItem<string>[] Modes
        {
            get
            {
                return new ComboxItem<string>[] {
                    new ComboxItem<string>() { Value = "wan", Name = "WAN" },
                    new ComboxItem<string>() { Value = "lan", Name = "LAN" },
                };
            }
        }

        /// <summary>
        /// The placeholder matches neither "wan" nor "lan", so until a load replaces it the mode
        /// handler does nothing and Verify checks no field.
        /// </summary>
        private string wAN_Mode = "------";
        /// <summary>
        /// <para zh-cn="简述">接线模式</para>
        /// </summary>
        public string WAN_Mode
        {
            get { return wAN_Mode; }
            set { SetProperty(ref wAN_Mode, value); }
        }

        /// <summary>
        /// A value of 0 selects the static branches in loading, validation and writing; any other
        /// value is treated as DHCP. In LAN mode it holds the LAN DHCP flag instead of the WAN one.
        /// </summary>
        private Int32 dhcp;
        /// <summary>
        /// <para zh-cn="简述">是否DHCP</para>
        /// </summary>
        public Int32 Dhcp
        {
            get { return dhcp; }
            set { SetProperty(ref dhcp, value); }
        }

        /// <summary>
        /// Filled through the out argument of the device lookup in Active, Read, Write and Import,
        /// then passed on to the load or write calls.
        /// </summary>
        private string deviceSn;

        private string wAN_IP = "";
        /// <summary>
        /// <para zh-cn="简述">WAN口 IP地址</para>
        /// </summary>
        public string WAN_IP
        {
            get { return wAN_IP; }
            set
            {
                SetProperty(ref wAN_IP, value);
                if (wAN_Mode.Equals("lan", StringComparison.OrdinalIgnoreCase))
                {
                    WAN_GW = wAN_IP;
                }
            }
        }

        private string wAN_Mask = "";
        /// <summary>
        /// <para zh-cn="简述">WAN口 子网掩码</para>
        /// </summary>
        public string WAN_Mask
        {
            get { return wAN_Mask; }
            set { SetProperty(ref wAN_Mask, value); }
        }

        /// <summary>
        /// In LAN mode this is neither validated nor sent; it only mirrors the IP.
        /// </summary>
        private string wAN_GW = "";
        /// <summary>
        /// <para zh-cn="简述">WAN口 网关</para>
        /// </summary>
        public string WAN_GW
        {
            get { return wAN_GW; }
            set { SetProperty(ref wAN_GW, value); }
        }

        private string wAN_DNS1 = "";
        /// <summary>
        /// <para zh-cn="简述">WAN口 DNS1</para>
        /// </summary>
        public string WAN_DNS1
        {
            get { return wAN_DNS1; }
            set { SetProperty(ref wAN_DNS1, value); }
        }

        private string wAN_DNS2 = "";
        /// <summary>
        /// <para zh-cn="简述">WAN口 DNS2</para>
        /// </summary>
        public string WAN_DNS2
        {
            get { return wAN_DNS2; }
            set { SetProperty(ref wAN_DNS2, value); }
        }
        #endregion Properties

        /// <summary>
        /// <para zh-cn="简述">WAN/LAN对象</para>
        /// </summary>
        WanLanCache wanLanCache = new WanLanCache();

        /// <summary>
        /// WAN/LAN对象
        /// </summary>
        private class WanLanCache {
            /// <summary>
            /// wAN口DHCP
            /// </summary>
            internal Int32 wandhcp = 0;
            /// <summary>
            /// lAN口DHCP
            /// </summary>
            internal Int32 landhcp = 0;
            /// <summary>
            /// wAN口静态IP
            /// </summary>
            internal string wannsWanIp = "";
            /// <summary>
            /// wAN口静态IP
            /// </summary>
            internal string wannsWanMask = "";
            /// <summary>
            /// wAN口静态IP
            /// </summary>
            internal string wannsWanGW = "";
            /// <summary>
            /// dNS静态IP
            /// </summary>
            internal string dnssWanDNS1 = "";
            /// <summary>
            /// dNS静态IP
            /// </summary>
            internal string dnssWanDNS2 = "";
            /// <summary>
            /// wAN口动态IP
            /// </summary>
            internal string wanndWanIp = "";
            /// <summary>
            /// wAN口动态IP
            /// </summary>
            internal string wanndWanMask = "";
            /// <summary>
            /// wAN口动态IP
            /// </summary>
            internal string wanndWanGW = "";
            /// <summary>
            /// dNS动态IP
            /// </summary>
            internal string dnsdWanDNS1 = "";
            /// <summary>
            /// dNS动态IP
            /// </summary>
            internal string dnsdWanDNS2 = "";
            /// <summary>
            /// lAN口静态IP
            /// </summary>
            internal string lanip = "";
            /// <summary>
            /// lAN口静态IP
            /// </summary>
            internal string lanmask = "";
            /// <summary>
            /// dHCP的DNS
            /// </summary>
            internal string dhcpddnsLanDns1 = "";
            /// <summary>
            /// dHCP的DNS
            /// </summary>
            internal string dhcpddnsLanDns2 = "";
        }

        /// <summary>
        /// Each get returns a new AsyncCommand that runs Read; the command parameter is ignored by
        /// Read. WriteCommand below works the same way with Write.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);

        public ICommand WriteCommand => new AsyncCommand<object>(Write);

        #region ICategoryViewModel
        /// <summary>
        /// Blocks the calling thread until Read finishes, so progress and error display follow
        /// Read's behaviour.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }


        /// <summary>
        /// <para zh-cn="简述">激活通道</para>
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            // Runs on a pool thread: after a one-second pause it loads the panel through Active,
            // then the continuation hands fin to Application.Current.Invoke. The continuation has
            // no status filter, so fin runs even when Active threw.
            Task.Run(() =>
            {
                System.Threading.Thread.Sleep(1000);

                this.Active(); ;
            }).ContinueWith(t =>
            {
                System.Windows.Application.Current.Invoke(fin);
            });
        }

        /// <summary>
        /// <para zh-cn="简述">停用通道</para>
        /// </summary>
        void ICategoryViewModel.Deactivate()
        {
        }
        #endregion ICategoryViewModel

        /// <summary>
        /// Clears the fields, then reloads them from the device unless it is known to be offline; a
        /// null isOnline counts as reachable. During the load the _Read switch is open so SetCache
        /// stores values. The mode handler is detached so that setting WAN_Mode before the cache is
        /// filled does not copy stale cache values into the fields. The finally block restores both
        /// even when a command or a parse throws.
        /// </summary>
        void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            try
            {
                GlobalHelper.Default.SetSwitch(GetType().FullName + "_Read");
                this.PropertyChanged -= WanViewModel_PropertyChanged;

                this.ClearPanel();
                // When isOnline is false the panel stays cleared: mode wan, Dhcp 1 and empty
                // addresses.
                if (isOnline != null && !((bool)isOnline)) return;

                // Device nodes carry a Dev tag and use the cloud channel; LocalDevice nodes carry
                // a DiscoveredDevice tag and use the socket channel. Any other node type keeps the
                // cleared values.
                if (devType == DevTreeNodeType.Device)
                {
                    var devic = (tag as Dev);
                    LoadCloudDevInfo(_sn, devic.Mac);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    var devic = (tag as DiscoveredDevice);
                    LoadLocalDevInfo(devic.Ver, _sn, devic.MAC);
                }
            }
            finally
            {
                this.PropertyChanged += WanViewModel_PropertyChanged;
                GlobalHelper.Default.CloseSwitch(GetType().FullName + "_Read");
            }
        }
        /// <summary>
        /// This is called while the mode handler is detached, so setting WAN_Mode to wan here does
        /// not pull cached values back in.
        /// </summary>
        private void ClearPanel()
        {
            WAN_Mode = "wan";
            Dhcp = 1;
            WAN_IP = "";
            WAN_Mask = "";
            WAN_GW = "";
            WAN_DNS1 = "";
            WAN_DNS2 = "";
        }

        /// <summary>
        /// Returns quietly when no connectable device is selected. Otherwise load errors go to
        /// ShowWhenThrowError instead of escaping into the background task.
        /// </summary>
        private void Active()
        {
            string msg;
            DevTreeNodeType devType;
            object tag;
            bool? isOnline;
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out msg, out deviceSn, out devType, out tag, out isOnline))
                return;


            Application.Current.ShowWhenThrowError(() => LoadPanel(deviceSn, devType, tag, isOnline));
        }

        /// <summary>
        /// Uses the same device lookup as Active, but the load runs inside the progress dialog.
        /// LoadPanel is synchronous, so the delegate returns an already completed task.
        /// </summary>
        private async Task Read(object e)
        {
            string msg;
            DevTreeNodeType devType;
            object tag;
            bool? isOnline;
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out msg, out deviceSn, out devType, out tag, out isOnline))
                return;

            await Application.Current.ShowProgressDialogTask(() =>
            {
                LoadPanel(deviceSn, devType, tag, isOnline);
                return Task.CompletedTask;
            }, null, null, null, true, true);
        }

        /// <summary>
        /// The handler stays detached from before the device lookup until after the dialog ends,
        /// including the early returns. A WAN_Mode change in between therefore cannot refill the
        /// fields from the cache and replace the values being sent.
        /// </summary>
        private async Task Write(object e)
        {
            var msg = $"";

            DevTreeNodeType devType;
            object tag;
            bool? isOnline;

            try
            {
                this.PropertyChanged -= WanViewModel_PropertyChanged;

                if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out msg, out deviceSn, out devType, out tag, out isOnline))
                    return;

                // Only an explicit false blocks the write; a null online state goes on.
                if (isOnline != null && isOnline == false)
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    return;
                }

                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    // Validation runs inside the dialog delegate, so an invalid address stops the
                    // write before any command is sent.
                    this.Verify();

                    switch (devType)
                    {
                        case DevTreeNodeType.Device:
                            var devic = (tag as Dev);
                            await WriteCloudDevInfo(deviceSn, devic.Mac);
                            break;
                        case DevTreeNodeType.LocalDevice:
                            var devic2 = (tag as DiscoveredDevice);
                            await WriteLocalDevInfo(deviceSn, devic2.MAC);
                            break;
                        default:
                            break;
                    }
                }, null, (ex) =>
                {
                    // The user is shown the friendly write error. The full error goes to the log in
                    // the next callback.
                    return ExceptionsHelper.GetFriendlyError(ex, 1);
                }, (ex, errorMessage) =>
                {
                    // Logs the exception with the error message the dialog passes in, under the
                    // class name as source.
                    logger.Error("Send AT command failed!" + errorMessage, ex, "WanViewModel");
                }, true, true);
            }
            finally
            {
                this.PropertyChanged += WanViewModel_PropertyChanged;
            }
        }



        /// <summary>
        /// Makes two round trips over the cloud channel, each with a five-second timeout: first the
        /// mode alone, then the nine value queries in one batch. WAN_Mode is assigned before the
        /// cache is filled, which is why LoadPanel detaches the mode handler. If the mode is
        /// neither wan nor lan, the other fields keep ClearPanel's values.
        /// </summary>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            // Fills the cache with both the WAN and the LAN settings whatever the current mode, so
            // a later mode switch in the UI can show the other set without querying the device
            // again.
            void LoadToCache()
            {
                string wandhcpCmd = ATCmdIndex.Get("get_wandhcp", "plcnet210").ToCmd();
                string wannsCmd = ATCmdIndex.Get("get_wanns", "plcnet210").ToCmd();
                string dnssCmd = ATCmdIndex.Get("get_dnss", "plcnet210").ToCmd();
                string wanndCmd = ATCmdIndex.Get("get_wannd", "plcnet210").ToCmd();
                string dnsdCmd = ATCmdIndex.Get("get_dnsd", "plcnet210").ToCmd();
                string dhcpenCmd = ATCmdIndex.Get("get_dhcpen", "plcnet210").ToCmd();
                string lanipCmd = ATCmdIndex.Get("get_lanip", "plcnet210").ToCmd();
                string lanmaskCmd = ATCmdIndex.Get("get_lanmask", "plcnet210").ToCmd();
                string dhcpddnsCmd = ATCmdIndex.Get("get_dhcpddns", "plcnet210").ToCmd();

                // All nine queries go in one call; each answer is then picked out by passing its
                // command to MatchResult together with a not-found message naming that query.
                var results = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { wandhcpCmd, wannsCmd, dnssCmd, wanndCmd, dnsdCmd, dhcpenCmd, lanipCmd, lanmaskCmd, dhcpddnsCmd }).ConfigureAwait(false).GetAwaiter().GetResult();

                var wandhcp_ret = results.MatchResult(wandhcpCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wandhcp"), "get wandhcp");
                // int.Parse throws FormatException if the answer is not a number, which ends the
                // load; LoadPanel's finally still restores the handler and switch.
                SetCache(int.Parse(wandhcp_ret.QueryResults[0]), ref wanLanCache.wandhcp);

                var wanns_ret = results.MatchResult(wannsCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wanns"), "get wanns");
                // The wanns answer is read by position as IP, mask and gateway, the same order the
                // at+wanns write command takes its parameters.
                SetCache(wanns_ret.QueryResults[0], ref wanLanCache.wannsWanIp);
                SetCache(wanns_ret.QueryResults[1], ref wanLanCache.wannsWanMask);
                SetCache(wanns_ret.QueryResults[2], ref wanLanCache.wannsWanGW);

                var dnss_ret = results.MatchResult(dnssCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dnss"), "get dnss");
                SetCache(dnss_ret.QueryResults[0], ref wanLanCache.dnssWanDNS1);
                SetCache(dnss_ret.QueryResults[1], ref wanLanCache.dnssWanDNS2);

                var wannd_ret = results.MatchResult(wanndCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wannd"), "get wannd");
                SetCache(wannd_ret.QueryResults[0], ref wanLanCache.wanndWanIp);
                SetCache(wannd_ret.QueryResults[1], ref wanLanCache.wanndWanMask);
                SetCache(wannd_ret.QueryResults[2], ref wanLanCache.wanndWanGW);

                var dnsd_ret = results.MatchResult(dnsdCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dnsd"), "get dnsd");
                SetCache(dnsd_ret.QueryResults[0], ref wanLanCache.dnsdWanDNS1);
                SetCache(dnsd_ret.QueryResults[1], ref wanLanCache.dnsdWanDNS2);

                var dhcpen_ret = results.MatchResult(dhcpenCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dhcpen"), "get dhcpen");
                // dhcpen holds the LAN DHCP flag, kept apart from wandhcp so each mode shows its
                // own value.
                SetCache(int.Parse(dhcpen_ret.QueryResults[0]), ref wanLanCache.landhcp);

                var lanip_ret = results.MatchResult(lanipCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanip"), "get lanip");
                SetCache(lanip_ret.QueryResults[0], ref wanLanCache.lanip);

                var lanmask_ret = results.MatchResult(lanmaskCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanmask"), "get lanmask");
                SetCache(lanmask_ret.QueryResults[0], ref wanLanCache.lanmask);

                var dhcpddns_ret = results.MatchResult(dhcpddnsCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dhcpddns"), "get dhcpddns");
                SetCache(dhcpddns_ret.QueryResults[0], ref wanLanCache.dhcpddnsLanDns1);
                SetCache(dhcpddns_ret.QueryResults[1], ref wanLanCache.dhcpddnsLanDns2);
            }

            string cmd;
            cmd = ATCmdIndex.Get("get_wanmode", "plcnet210").ToCmd();
            // Sends the mode query on its own and takes the first query result as the mode string.
            var wan_mode_ret = (deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, cmd).ConfigureAwait(false).GetAwaiter().GetResult()).MatchResult(cmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wanmode"), "get wanmode");
            this.WAN_Mode = wan_mode_ret.QueryResults[0];

            LoadToCache();

            // The comparison ignores case, so a device answer of WAN also selects the WAN set.
            if (WAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase))
            {
                //加载缓存
                LoadWanFromCache();
                return;
            }

            if (WAN_Mode.Equals("lan", StringComparison.OrdinalIgnoreCase))
            {
                //加载缓存
                LoadLanFromCache();
                return;
            }         
        }
        /// <summary>
        /// Runs the same sequence as LoadCloudDevInfo over the local socket JSON channel. The
        /// parsing order inside the batch differs, but each answer is looked up by its own command.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            void LoadToCache()
            {
                string wandhcpCmd = ATCmdIndex.Get("get_wandhcp", "plcnet210").ToCmd();
                string wannsCmd = ATCmdIndex.Get("get_wanns", "plcnet210").ToCmd();
                string dnssCmd = ATCmdIndex.Get("get_dnss", "plcnet210").ToCmd();
                string wanndCmd = ATCmdIndex.Get("get_wannd", "plcnet210").ToCmd();
                string dnsdCmd = ATCmdIndex.Get("get_dnsd", "plcnet210").ToCmd();
                string dhcpenCmd = ATCmdIndex.Get("get_dhcpen", "plcnet210").ToCmd();
                string lanipCmd = ATCmdIndex.Get("get_lanip", "plcnet210").ToCmd();
                string lanmaskCmd = ATCmdIndex.Get("get_lanmask", "plcnet210").ToCmd();
                string dhcpddnsCmd = ATCmdIndex.Get("get_dhcpddns", "plcnet210").ToCmd();

                var results = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { wandhcpCmd, wannsCmd, dnssCmd, wanndCmd, dnsdCmd, dhcpenCmd, lanipCmd, lanmaskCmd, dhcpddnsCmd }).ConfigureAwait(false).GetAwaiter().GetResult();

                var wandhcp_ret = results.MatchResult(wandhcpCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wandhcp"), "get wandhcp");
                SetCache(int.Parse(wandhcp_ret.QueryResults[0]), ref wanLanCache.wandhcp);

                var wanns_ret = results.MatchResult(wannsCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wanns"), "get wanns");
                SetCache(wanns_ret.QueryResults[0], ref wanLanCache.wannsWanIp);
                SetCache(wanns_ret.QueryResults[1], ref wanLanCache.wannsWanMask);
                SetCache(wanns_ret.QueryResults[2], ref wanLanCache.wannsWanGW);

                var dnss_ret = results.MatchResult(dnssCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dnss"), "get dnss");
                SetCache(dnss_ret.QueryResults[0], ref wanLanCache.dnssWanDNS1);
                SetCache(dnss_ret.QueryResults[1], ref wanLanCache.dnssWanDNS2);

                var dhcpen_ret = results.MatchResult(dhcpenCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dhcpen"), "get dhcpen");
                SetCache(int.Parse(dhcpen_ret.QueryResults[0]), ref wanLanCache.landhcp);

                var wannd_ret = results.MatchResult(wanndCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wannd"), "get wannd");
                SetCache(wannd_ret.QueryResults[0], ref wanLanCache.wanndWanIp);
                SetCache(wannd_ret.QueryResults[1], ref wanLanCache.wanndWanMask);
                SetCache(wannd_ret.QueryResults[2], ref wanLanCache.wanndWanGW);

                var dnsd_ret = results.MatchResult(dnsdCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dnsd"), "get dnsd");
                SetCache(dnsd_ret.QueryResults[0], ref wanLanCache.dnsdWanDNS1);
                SetCache(dnsd_ret.QueryResults[1], ref wanLanCache.dnsdWanDNS2);

                var lanip_ret = results.MatchResult(lanipCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanip"), "get lanip");
                SetCache(lanip_ret.QueryResults[0], ref wanLanCache.lanip);

                var lanmask_ret = results.MatchResult(lanmaskCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanmask"), "get lanmask");
                SetCache(lanmask_ret.QueryResults[0], ref wanLanCache.lanmask);

                var dhcpddns_ret = results.MatchResult(dhcpddnsCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dhcpddns"), "get dhcpddns");
                SetCache(dhcpddns_ret.QueryResults[0], ref wanLanCache.dhcpddnsLanDns1);
                SetCache(dhcpddns_ret.QueryResults[1], ref wanLanCache.dhcpddnsLanDns2);
            }

            string cmd;
            cmd = ATCmdIndex.Get("get_wanmode", "plcnet210").ToCmd();

            var wan_mode_ret = (deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, cmd).ConfigureAwait(false).GetAwaiter().GetResult()).MatchResult(cmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wanmode"), "get wanmode");
            // The mode answer replaces the placeholder before LoadToCache runs, so the branches
            // below can pick a set.
            this.WAN_Mode = wan_mode_ret.QueryResults[0];

            LoadToCache();

            if (WAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase))
            {
                //加载缓存
                LoadWanFromCache();
                return;
            }

            if (WAN_Mode.Equals("lan", StringComparison.OrdinalIgnoreCase))
            {
                //加载缓存
                LoadLanFromCache();
                return;
            }
        }

        /// <summary>
        /// Dhcp is assigned first because the branch reads the backing field. With wandhcp 0 the
        /// static wanns and dnss values are shown; otherwise the dynamic wannd and dnsd values are
        /// shown.
        /// </summary>
        private void LoadWanFromCache()
        {
            this.Dhcp = wanLanCache.wandhcp;
            if (dhcp == 0)
            {
                this.WAN_IP = wanLanCache.wannsWanIp;
                this.WAN_Mask = wanLanCache.wannsWanMask;
                this.WAN_GW = wanLanCache.wannsWanGW;
                this.WAN_DNS1 = wanLanCache.dnssWanDNS1;
                this.WAN_DNS2 = wanLanCache.dnssWanDNS2;
            }
            else
            {
                //动态IP
                this.WAN_IP = wanLanCache.wanndWanIp;
                this.WAN_Mask = wanLanCache.wanndWanMask;
                this.WAN_GW = wanLanCache.wannsWanGW;           //这里按网页显示，并没有模式用的是 ssw
                this.WAN_DNS1 = wanLanCache.dnsdWanDNS1;
                this.WAN_DNS2 = wanLanCache.dnsdWanDNS2;
            }
        }

        private void LoadLanFromCache()
        {
            this.Dhcp = wanLanCache.landhcp;
            {
                this.WAN_IP = wanLanCache.lanip;
                this.WAN_GW = wanLanCache.lanip;
                this.WAN_Mask = wanLanCache.lanmask;
                this.WAN_DNS1 = wanLanCache.dhcpddnsLanDns1;
                this.WAN_DNS2 = wanLanCache.dhcpddnsLanDns2;
            }
        }

        /// <summary>
        /// Checks the backing fields by mode and throws through ThrowHelper with a localized
        /// message naming the field. LAN checks the IP, the mask and both DNS values, but not the
        /// gateway. WAN checks all five only when dhcp is 0, so WAN with DHCP, or any other mode,
        /// passes without checks. DNS2 is the only field checked with the last argument set to
        /// true.
        /// </summary>
        private void Verify()
        {
            if (WAN_Mode.Equals("lan", StringComparison.OrdinalIgnoreCase))
            {
                ThrowHelper.CheckIpAddress(this.wAN_IP, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "IP"), false);
                // The mask label comes from a resource with leading and trailing colons trimmed
                // off before it is put into the message.
                ThrowHelper.CheckIpAddress(this.wAN_Mask, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), ((string)Application.Current.FindResourceSafe("Status_Panel_Net_Mask")).Trim(':')), false);
                ThrowHelper.CheckIpAddress(this.wAN_DNS1, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "DNS1"), false);
                ThrowHelper.CheckIpAddress(this.wAN_DNS2, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "DNS2"), true);
            }

            if (WAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase) && dhcp == 0)
            {
                ThrowHelper.CheckIpAddress(this.wAN_IP, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "IP"), false);
                ThrowHelper.CheckIpAddress(this.wAN_Mask, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), ((string)Application.Current.FindResourceSafe("Status_Panel_Net_Mask")).Trim(':')), false);
                ThrowHelper.CheckIpAddress(this.wAN_GW, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), ((string)Application.Current.FindResourceSafe("Status_Panel_Net_GW")).Trim(':')), false);
                ThrowHelper.CheckIpAddress(this.wAN_DNS1, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "DNS1"), false);
                ThrowHelper.CheckIpAddress(this.wAN_DNS2, string.Format((string)Application.Current.FindResourceSafe("Dict_String_IPAddress_Invalid"), "DNS2"), true);
            }
        }

        /// <summary>
        /// Sends the mode first, then only that mode's commands, each awaited before the next with
        /// a five-second timeout and OK as the expected result. WAN with DHCP on sends only the
        /// mode and wandhcp; static WAN adds the address and DNS commands; LAN sends the DHCP flag,
        /// IP, mask and DNS, but no gateway.
        /// </summary>
        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            string cmd;
            // 格式：at+wanmode=[wan/lan<CR>][LF]
            cmd = ATCmdIndex.Get("set_wanmode", "plcnet210").ToCmd(this.wAN_Mode);
            await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);

            if (wAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase))
            {
                // 格式：at+wandhcp=[0/1<CR>][LF]：设定wan口DHCP开启0/1
                cmd = ATCmdIndex.Get("set_wandhcp", "plcnet210").ToCmd(this.dhcp);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                // Static addresses are sent only when DHCP is off, matching the Verify branch that
                // checked them.
                if (dhcp == 0)
                {
                    // 格式：at+wanns=[ip,netmask,gateway<CR>][LF]：wan口静态IP   
                    cmd = ATCmdIndex.Get("set_wanns", "plcnet210").ToCmd(this.wAN_IP, this.wAN_Mask, this.wAN_GW);
                    await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);

                    // 格式：at+dnss=[DNS1,DNS2<CR>][LF]：dns静态IP    
                    cmd = ATCmdIndex.Get("set_dnss", "plcnet210").ToCmd(this.wAN_DNS1, this.wAN_DNS2);
                    await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                }
            }
            else if (wAN_Mode.Equals("lan", StringComparison.OrdinalIgnoreCase))
            {
                // 格式：at+dhcpen=[0/1<CR>][LF]：lan口DHCP开启
                cmd = ATCmdIndex.Get("set_dhcpen", "plcnet210").ToCmd(this.dhcp);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                // 格式：at+lanip=[ip<CR>][LF]：lan口静态IP
                cmd = ATCmdIndex.Get("set_lanip", "plcnet210").ToCmd(this.wAN_IP);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                // 格式：at+lanmask=[netmask<CR>][LF]：lan口子网掩码
                cmd = ATCmdIndex.Get("set_lanmask", "plcnet210").ToCmd(this.wAN_Mask);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                // 格式：at+dhcpddns=[DNS1,DNS2<CR>][LF]：DHCP的dns
                cmd = ATCmdIndex.Get("set_dhcpddns", "plcnet210").ToCmd(this.wAN_DNS1, this.wAN_DNS2);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
            }
        }
        /// <summary>
        /// Sends the same commands in the same order as WriteCloudDevInfo, over the socket channel.
        /// </summary>
        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            string cmd;
            // 格式：at+wanmode=[wan/lan<CR>][LF]
            cmd = ATCmdIndex.Get("set_wanmode", "plcnet210").ToCmd(this.wAN_Mode);
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);

            if (wAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase))
            {
                // 格式：at+wandhcp=[0/1<CR>][LF]：设定wan口DHCP开启0/1
                cmd = ATCmdIndex.Get("set_wandhcp", "plcnet210").ToCmd(this.dhcp);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                if (dhcp == 0)
                {
                    // 格式：at+wanns=[ip,netmask,gateway<CR>][LF]：wan口静态IP   
                    cmd = ATCmdIndex.Get("set_wanns", "plcnet210").ToCmd(this.wAN_IP, this.wAN_Mask, this.wAN_GW);
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);

                    // 格式：at+dnss=[DNS1,DNS2<CR>][LF]：dns静态IP    
                    cmd = ATCmdIndex.Get("set_dnss", "plcnet210").ToCmd(this.wAN_DNS1, this.wAN_DNS2);
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                }
            }
            else if (wAN_Mode.Equals("lan", StringComparison.OrdinalIgnoreCase))
            {
                // 格式：at+dhcpen=[0/1<CR>][LF]：lan口DHCP开启
                cmd = ATCmdIndex.Get("set_dhcpen", "plcnet210").ToCmd(this.dhcp);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                // 格式：at+lanip=[ip<CR>][LF]：lan口静态IP
                cmd = ATCmdIndex.Get("set_lanip", "plcnet210").ToCmd(this.wAN_IP);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                // 格式：at+lanmask=[netmask<CR>][LF]：lan口子网掩码
                cmd = ATCmdIndex.Get("set_lanmask", "plcnet210").ToCmd(this.wAN_Mask);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                // 格式：at+dhcpddns=[DNS1,DNS2<CR>][LF]：DHCP的dns
                cmd = ATCmdIndex.Get("set_dhcpddns", "plcnet210").ToCmd(this.wAN_DNS1, this.wAN_DNS2);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
            }
        }

        /// <summary>
        /// Runs on every property change while attached, but only a WAN_Mode change reloads, and
        /// only for wan or lan. Switching from lan to wan, for example, replaces Dhcp, IP, mask,
        /// gateway and DNS with the cached WAN values and discards unsaved edits.
        /// </summary>
        private void WanViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("WAN_Mode"))
            {
                if (wAN_Mode.Equals("wan", StringComparison.OrdinalIgnoreCase))
                {
                    //加载缓存
                    LoadWanFromCache();
                }
                else if (wAN_Mode.Equals("lan", StringComparison.OrdinalIgnoreCase))
                {
                    //加载缓存
                    LoadLanFromCache();
                }
            }
        }

        #region 保存
        /// <summary>
        /// The cache is only written while this type's _Read switch is open, which LoadPanel does
        /// around a load. Outside that window the cache keeps the values from the last load. The
        /// int overload below follows the same rule.
        /// </summary>
        private void SetCache(string value, ref string cacheValue)
        {
            if (!GlobalHelper.Default.CheckSwitch(GetType().FullName + "_Read")) return;

            cacheValue = value;
        }

        private void SetCache(Int32 value, ref Int32 cacheValue)
        {
            if (!GlobalHelper.Default.CheckSwitch(GetType().FullName + "_Read")) return;

            cacheValue = value;
        }
        #endregion 保存

        #region Export/Import
        /// <summary>
        /// Reloads from the device on a pool thread, validates, then returns the seven fields. If
        /// no connectable device is selected, it throws with the device-must-be-online text. If the
        /// device is reported offline, LoadPanel leaves the cleared values, and those pass Verify
        /// because WAN with Dhcp 1 checks nothing.
        /// </summary>
        public async Task<IDictionary<string, object>> Export()
        {
            return await System.Threading.Tasks.Task.Run(() =>  
            { 
                string msg;
                string sn;
                DevTreeNodeType devType;
                object tag;
                bool? isOnline;
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out msg, out sn, out devType, out tag, out isOnline))
                {
                    LoadPanel(sn, devType, tag, isOnline);

                    Verify();
                    // Keys are built with nameof on the backing fields, for example Wan_wAN_Mode
                    // and Wan_dhcp. Import uses the same expressions, so renaming a field changes
                    // the key both sides use.
                    var result = new Dictionary<string, object>() { 
                        {$"Wan_{nameof(wAN_Mode)}", WAN_Mode },
                        {$"Wan_{nameof(dhcp)}", Dhcp },
                        {$"Wan_{nameof(wAN_IP)}", WAN_IP },
                        {$"Wan_{nameof(wAN_Mask)}", WAN_Mask },
                        {$"Wan_{nameof(wAN_GW)}", WAN_GW },
                        {$"Wan_{nameof(wAN_DNS1)}", WAN_DNS1 },
                        {$"Wan_{nameof(wAN_DNS2)}", WAN_DNS2 },
                    };

                    return (IDictionary<string, object>)result;
                }

                throw new Exception($"{Application.Current.FindResourceSafe("Msg_Device_Must_Online")}");
            });
        }

        /// <summary>
        /// Applies the dictionary values to the properties, validates, then writes through the same
        /// per-channel paths as Write, on a pool thread and without a progress dialog. The mode
        /// handler stays attached, so the WAN_Mode assignment first refills every field from the
        /// cache, and the later keys then overwrite them.
        /// </summary>
        public async Task Import(IDictionary<string, object> dict)
        {
            await Task.Run(async () =>
            {
                string msg = "";
                DevTreeNodeType devType;
                object tag;
                bool? isOnline;

                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out msg, out deviceSn, out devType, out tag, out isOnline))
                {
                    // The mode must be applied before the other fields; setting it afterwards
                    // would replace the imported values with cached ones.
                    dict.GetValueFromSetting<string>($"Wan_{nameof(wAN_Mode)}", (v) => this.WAN_Mode = v);
                    dict.GetValueFromSetting<Int32>($"Wan_{nameof(dhcp)}", (v) => this.Dhcp = v);
                    // In LAN mode this also copies the IP into WAN_GW, which the gateway key two
                    // lines later then overwrites.
                    dict.GetValueFromSetting<string>($"Wan_{nameof(wAN_IP)}", (v) => this.WAN_IP = v);
                    dict.GetValueFromSetting<string>($"Wan_{nameof(wAN_Mask)}", (v) => this.WAN_Mask = v);
                    dict.GetValueFromSetting<string>($"Wan_{nameof(wAN_GW)}", (v) => this.WAN_GW = v);
                    dict.GetValueFromSetting<string>($"Wan_{nameof(wAN_DNS1)}", (v) => this.WAN_DNS1 = v);
                    dict.GetValueFromSetting<string>($"Wan_{nameof(wAN_DNS2)}", (v) => this.WAN_DNS2 = v);

                    // An invalid imported address throws here, before any command is sent to the
                    // device.
                    this.Verify();

                    switch (devType)
                    {
                        case DevTreeNodeType.Device:
                            var devic = (tag as Dev);
                            await WriteCloudDevInfo(deviceSn, devic.Mac);
                            break;
                        case DevTreeNodeType.LocalDevice:
                            var devic2 = (tag as DiscoveredDevice);
                            await WriteLocalDevInfo(deviceSn, devic2.MAC);
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    throw new Exception($"{Application.Current.FindResourceSafe("Msg_Device_Must_Online")}");
                }
            });
        }
        #endregion Export/Import
    }
}
