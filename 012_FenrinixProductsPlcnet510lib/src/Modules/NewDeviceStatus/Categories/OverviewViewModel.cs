/*
 * Backs a device overview panel that shows serial number, MAC, firmware version, device time, time
 * zone, network type, cloud online state and active transmission channel. Load and Active look up
 * the selected device tree node, then LoadPanel first fills fields from the node's own data and,
 * unless the node is known to be offline, queries the device in one batch of AT commands. Cloud
 * devices are queried through SendCloudA_ATCmds and local devices through SendSocketJsonATCmds.
 * Raw codes for zone, network and transmission state are kept in private fields, so OnChangeLang
 * can re-render their localized text without querying the device again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

using AsyncAwaitBestPractices.MVVM;

using CyroTo.Abstractions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils.Extensions;

using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// 概览视图控制器
    /// </summary>
    class OverviewViewModel : BaseViewModel, ICategoryViewModel
    {
        /// <summary>
        /// 设备管理器
        /// </summary>
        readonly IDeviceManager deviceManager;

        /// <summary>
        /// Takes the device manager that sends the AT command batches, and throws
        /// ArgumentNullException when it is null.
        /// </summary>
        public OverviewViewModel(IDeviceManager deviceManager)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }

        /// <summary>
        /// Every display field starts as the "------" placeholder, and ClearPanel restores that
        /// placeholder before each non-incremental load.
        /// </summary>
        private string sn = "------";
        public string Sn { get => sn; set => SetProperty(ref sn, value); }

        private string mac = "------";
        public string Mac { get => mac; set => SetProperty(ref mac, value); }

        private string time = "------";
        public string Time { get => time; set => SetProperty(ref time, value); }

        private string zone = "------";
        public string Zone { get => zone; set => SetProperty(ref zone, value); }

        /// <summary>
        /// Raw ntpzone answer kept next to the localized Zone text, so a language change can
        /// translate it again. It starts as "------", which LoadZones returns unchanged because it
        /// is not a dictionary key.
        /// </summary>
        private string zone_state = "------";

        private string ver = "------";
        public string Ver { get => ver; set => SetProperty(ref ver, value); }

        private string hardwareVer = "------";
        /// <summary>
        /// The Obsolete attribute has its error flag set, so any compiled reference to HardwareVer
        /// fails to build. Nothing in this class writes hardwareVer.
        /// </summary>
        [Obsolete("", true)]
        public string HardwareVer { get => hardwareVer; set => SetProperty(ref hardwareVer, value); }

        private string networktype = "------";
        public string NetworkType { get => networktype; set => SetProperty(ref networktype, value); }

        private string networkstatus = "------";
        public string NetworkStatus { get => networkstatus; set => SetProperty(ref networkstatus, value); }

        /// <summary>
        /// Raw cloudol code ("0", "1", some other value or null) behind NetworkStatus, replayed by
        /// OnChangeLang.
        /// </summary>
        private string networkstatus_state = "0";

        private string transmissionstatus = "------";
        public string TransmissionStatus { get => transmissionstatus; set => SetProperty(ref transmissionstatus, value); }

        /// <summary>
        /// Raw per-channel passthrough flags for net, UART1, UART2 and USB.
        /// DisplayTransmissionStatus overwrites all four together, and OnChangeLang replays them.
        /// </summary>
        private string transmissionstatus_stateNet = "0";

        private string transmissionstatus_stateUart1 = "0";

        private string transmissionstatus_stateUart2 = "0";

        private string transmissionstatus_stateUsb = "0";

        /// <summary>
        /// Does nothing unless a device is selected and connectable. Otherwise it blocks the
        /// calling thread until the progress-dialog task finishes, with showError and showProgress
        /// passed straight through.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // The helper supplies the serial, the tree node type, the node's tag object and a
            // nullable online flag, which LoadPanel needs to pick the cloud or the local path.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var e, out var _sn, out var devType, out var tag, out var isOnline))
            {
                // LoadPanel runs synchronously inside the task body, which returns an already
                // completed task. minExecTime is passed through to the progress dialog as 1000.
                Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(noClean, _sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, showError: showError, showProgress: showProgress, minExecTime: 1000).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Runs the load on a thread-pool task after a one-second wait, always with noClean false,
        /// so the panel is cleared first. Errors are routed through ShowWhenThrowError. The
        /// continuation has no options, so fin is invoked on the application dispatcher whether the
        /// task ran, skipped the load or faulted.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var e, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    Application.Current.ShowWhenThrowError(() => LoadPanel(false, _sn, devType, tag, isOnline));
                }
            }).ContinueWith(t => Application.Current.Invoke(fin));
        }

        /// <summary>
        /// Activation starts no background work that would need stopping, so deactivation has
        /// nothing to release.
        /// </summary>
        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// Dispatches on the node type, and the tag must be the matching model type (Dev for
        /// Device, DiscoveredDevice for LocalDevice), or the cast throws. Any other node type loads
        /// nothing, apart from the optional clear.
        /// </summary>
        private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            // With noClean true, the previous values stay visible until the new answers overwrite
            // them.
            if (!noClean)
            {
                ClearPanel();
            }

            // A null online flag counts as not offline, so the device is still queried. For
            // example, isOnline null gives offline false, and the AT batch is sent.
            bool offline = isOnline.HasValue && !isOnline.Value;

            if (devType == DevTreeNodeType.Device)
            {
                var dev = (Dev)tag;
                // Offline data comes first, so SN, MAC and online state appear even if the later
                // AT query throws. OnlineStatus 1 becomes code "1", and any other value becomes
                // "0".
                LoadCloudDevInfoOfflineMode(dev.OnlineStatus == 1, _sn, dev.Mac);

                if (!offline)
                {
                    // The live query overwrites the MAC and the network status set just above with
                    // the device's own answers.
                    LoadCloudDevInfo(_sn, dev.Mac);
                }
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                var dev = (DiscoveredDevice)tag;
                // Local devices report their version at discovery, so the version comes from the
                // tag and the live query does not ask for it.
                LoadLocalDevInfoOfflineMode(dev.Ver, _sn, dev.MAC);
                if (!offline)
                {
                    LoadLocalDevInfo(dev.Ver, _sn, dev.MAC);
                }
            }
        }

        /// <summary>
        /// Passes null to both Display methods, so their raw state fields are also reset to null. A
        /// later language change then redraws the placeholders, not stale values.
        /// </summary>
        private void ClearPanel()
        {
            Sn = "------";
            Mac = "------";
            Ver = "------";
            NetworkType = "------";
            DisplayNetworkStatus(null);
            DisplayTransmissionStatus(null, null, null, null);
            Time = "------";
            Zone = "------";
        }

        /// <summary>
        /// 载入云端设备信息
        /// </summary>
        /// <param name="sn">设备SN</param>
        /// <param name="mac">设备Mac</param>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            // 获取 Ver, Time Zone .. 等信息的AT指令
            var getVerCmd = ATCmdIndex.Get("get_ver", "plcnet510").ToCmd();
            // Each command text is looked up in the AT command index by key under the "plcnet510"
            // product.
            var getTimeCmd = ATCmdIndex.Get("get_gettime", "plcnet510").ToCmd();
            var getTZoneCmd = ATCmdIndex.Get("get_ntpzone", "plcnet510").ToCmd();
            var getMac = ATCmdIndex.Get("get_mac", "plcnet510").ToCmd();
            var getNetmode = ATCmdIndex.Get("get_netmode", "plcnet510").ToCmd();
            var getCloudol = ATCmdIndex.Get("get_cloudol", "plcnet510").ToCmd();
            var getWorkmode = ATCmdIndex.Get("get_passthrough", "plcnet510").ToCmd();

            // Sends all seven commands in a single batch with a five-second timeout and waits for
            // the result synchronously. Callers run this off the UI thread, from a task or the
            // progress dialog.
            var returnAll = this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null,
                new string[] { getVerCmd, getTimeCmd, getTZoneCmd, getMac, getNetmode, getCloudol, getWorkmode }).ConfigureAwait(false).GetAwaiter().GetResult();

            // MatchResult picks the answer belonging to one command out of the batch. The
            // not-found message is built from a localized template filled with the command's short
            // name.
            ATCommandResult ret_ver = returnAll.MatchResult(getVerCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ver"), parseError: "get ver");
            // Only the first query value of each answer is used, except for the passthrough
            // answer.
            Ver = ret_ver.QueryResults[0];

            ATCommandResult ret_gettime = returnAll.MatchResult(getTimeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "gettime"), "get gettime");
            // Trim('\n') strips leading and trailing newlines from the cloud time string. The
            // local path does not trim.
            Time = ret_gettime.QueryResults[0].Trim('\n');

            ATCommandResult ret_ntpzone = returnAll.MatchResult(getTZoneCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ntpzone"), "get ntpzone");
            // The raw zone is stored before it is translated, so OnChangeLang has the key to
            // translate again.
            zone_state = ret_ntpzone.QueryResults[0];
            Zone = LoadZones(ret_ntpzone.QueryResults[0]);

            ATCommandResult ret_mac = returnAll.MatchResult(getMac, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "mac"), "get mac");
            // Drops colons and upper-cases the MAC, for example "aa:bb:cc:dd:ee:ff" becomes
            // "AABBCCDDEEFF". This replaces the offline MAC, which only had its colons removed.
            Mac = ret_mac.QueryResults[0].Replace(":", "").ToUpper();

            ATCommandResult ret_cloudol = returnAll.MatchResult(getCloudol, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "cloudol"), "get cloudol");
            // The cloudol code decides the online/offline text and updates networkstatus_state.
            DisplayNetworkStatus(ret_cloudol.QueryResults[0]);
            ATCommandResult ret_netmode = returnAll.MatchResult(getNetmode, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "netmode"), "get netmode");
            NetworkType = ret_netmode.QueryResults[0];
            ATCommandResult ret_workmode = returnAll.MatchResult(getWorkmode, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            // The passthrough answer must hold at least three values (net, UART1, UART2). A fourth
            // value, when present, is the USB flag, and otherwise USB is passed as null.
            DisplayTransmissionStatus(
                    ret_workmode.QueryResults[0],
                    ret_workmode.QueryResults[1],
                    ret_workmode.QueryResults[2],
                    ret_workmode.QueryResults.Length >= 4 ? ret_workmode.QueryResults[3] : null);
        }

        /// <summary>
        /// Uses only data already held in the tree node, with no device traffic. A null MAC stays
        /// null through the null-conditional Replace.
        /// </summary>
        private void LoadCloudDevInfoOfflineMode(bool onlineStatus, string sn, string mac)
        {
            DisplayNetworkStatus(onlineStatus ? "1" : "0");
            Sn = sn;
            Mac = mac?.Replace(":", "");
        }

        /// <summary>
        /// 载入本地设备信息
        /// </summary>
        /// <param name="sn">设备SN</param>
        /// <param name="mac">设备Mac</param>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            // 获取 Time Zone .. 等信息的AT指令
            var getTimeCmd = ATCmdIndex.Get("get_gettime", "plcnet510").ToCmd();
            // This set has no version or MAC commands, because both come from the discovery
            // record.
            var getTZoneCmd = ATCmdIndex.Get("get_ntpzone", "plcnet510").ToCmd();
            var getNetmode = ATCmdIndex.Get("get_netmode", "plcnet510").ToCmd();
            var getCloudol = ATCmdIndex.Get("get_cloudol", "plcnet510").ToCmd();
            var getWorkmode = ATCmdIndex.Get("get_passthrough", "plcnet510").ToCmd();

            // The same five-second batch as the cloud path, but the commands are passed as
            // separate arguments to the socket JSON sender.
            var returnAll = this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null,
                getTimeCmd, getTZoneCmd, getNetmode, getCloudol, getWorkmode).ConfigureAwait(false).GetAwaiter().GetResult();

            ATCommandResult ret_gettime = returnAll.MatchResult(getTimeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "gettime"), "get gettime");
            // The time is shown as returned, without the newline trim done on the cloud path.
            Time = ret_gettime.QueryResults[0];
            ATCommandResult ret_ntpzone = returnAll.MatchResult(getTZoneCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ntpzone"), "get ntpzone");
            zone_state = ret_ntpzone.QueryResults[0];
            Zone = LoadZones(ret_ntpzone.QueryResults[0]);

            ATCommandResult ret_cloudol = returnAll.MatchResult(getCloudol, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "cloudol"), "get cloudol");
            DisplayNetworkStatus(ret_cloudol.QueryResults[0]);

            ATCommandResult ret_netmode = returnAll.MatchResult(getNetmode, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "netmode"), "get netmode");
            NetworkType = ret_netmode.QueryResults[0];

            ATCommandResult ret_workmode = returnAll.MatchResult(getWorkmode, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            DisplayTransmissionStatus(
                    ret_workmode.QueryResults[0],
                    ret_workmode.QueryResults[1],
                    ret_workmode.QueryResults[2],
                    ret_workmode.QueryResults.Length >= 4 ? ret_workmode.QueryResults[3] : null);
        }

        /// <summary>
        /// Expects a non-null MAC, because Replace is called on it directly. The MAC keeps its
        /// original letter case here, and the version comes straight from discovery.
        /// </summary>
        private void LoadLocalDevInfoOfflineMode(string ver, string sn, string mac)
        {
            Sn = sn;
            Mac = mac.Replace(":", "");
            Ver = ver;
        }

        /// <summary>
        /// Maps the raw cloudol code to localized text: null gives the placeholder, "0" offline,
        /// "1" online, and anything else is shown verbatim, for example "2" becomes
        /// "unknown&lt;2&gt;".
        /// </summary>
        private void DisplayNetworkStatus(string networkStatus)
        {
            if (null == networkStatus)
            {
                NetworkStatus = "------";
            }
            else if (networkStatus.Equals("0"))
            {
                NetworkStatus = (string)Application.Current.FindResourceSafe("Status_Panel_NetworkType_Offline");
            }
            else if (networkStatus.Equals("1"))
            {
                NetworkStatus = (string)Application.Current.FindResourceSafe("Status_Panel_NetworkType_Online");
            }
            else
            {
                NetworkStatus = "unknown<" + networkStatus + ">";
            }
            // The raw code is stored even when null or unknown, so replaying it gives the same
            // result.
            this.networkstatus_state = networkStatus;
        }

        /// <summary>
        /// Picks one channel by fixed priority: net, then UART1, then UART2, then USB, and "no
        /// transmission" when none is "1". For example, ("0", "1", "1", null) shows serial 1,
        /// because UART1 is checked before UART2.
        /// </summary>
        private void DisplayTransmissionStatus(
            string transmissionStatusNet,
            string transmissionStatusUart1,
            string transmissionStatusUart2,
            string transmissionStatusUsb)
        {
            // The placeholder is shown only when the first three flags are all null, whatever the
            // USB flag is. Otherwise each flag compared before a match must be non-null, because
            // the first three are compared with instance Equals.
            if (null == transmissionStatusNet && null == transmissionStatusUart1 && null == transmissionStatusUart2)
            {
                TransmissionStatus = "------";
            }
            else if (transmissionStatusNet.Equals("1"))
            {
                TransmissionStatus = (string)Application.Current.FindResourceSafe("Dict_Net_Transmission");
            }
            else if (transmissionStatusUart1.Equals("1"))
            {
                TransmissionStatus = (string)Application.Current.FindResourceSafe("Dict_Serial1_Transmission");
            }
            else if (transmissionStatusUart2.Equals("1"))
            {
                TransmissionStatus = (string)Application.Current.FindResourceSafe("Dict_Serial2_Transmission");
            }
            else if ("1".Equals(transmissionStatusUsb))
            {
                // The USB flag is compared as "1".Equals(value), so a null USB flag, from a
                // three-value answer, simply falls through to "no transmission".
                TransmissionStatus = (string)Application.Current.FindResourceSafe("Dict_Usb_Transmission");
            }
            else
            {
                TransmissionStatus = (string)Application.Current.FindResourceSafe("Dict_No_Transmission");
            }

            // All four raw flags are stored after the text is chosen, so OnChangeLang can rerun
            // the same priority choice.
            this.transmissionstatus_stateNet = transmissionStatusNet;
            this.transmissionstatus_stateUart1 = transmissionStatusUart1;
            this.transmissionstatus_stateUart2 = transmissionStatusUart2;
            this.transmissionstatus_stateUsb = transmissionStatusUsb;
        }

        /// <summary>
        /// Builds a fresh map from time zone identifiers to localized names on every call, so each
        /// lookup follows the current language resources. An unknown key comes back unchanged, for
        /// example "------" or an unlisted zone, and "Asia/Shanghai" returns its localized resource
        /// string. A null key would make TryGetValue throw.
        /// </summary>
        private string LoadZones(string key)
        {
            var Zones = new Dictionary<string, string>();
            Zones.Add("Pacific/Midway", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Midway"));
            Zones.Add("Pacific/Honolulu", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Honolulu"));
            Zones.Add("America/Anchorage", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Anchorage"));
            Zones.Add("America/Los_Angeles", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Los_Angeles"));
            Zones.Add("America/Tijuana", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Tijuana"));
            Zones.Add("America/Phoenix", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Phoenix"));
            Zones.Add("America/Chihuahua", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Chihuahua"));
            Zones.Add("America/Denver", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Denver"));
            Zones.Add("America/Costa_Rica", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Costa_Rica"));
            Zones.Add("America/Regina", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Regina"));
            Zones.Add("America/Chicago", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Chicago"));
            Zones.Add("America/Mexico_City", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Mexico_City"));
            Zones.Add("America/Bogota", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Bogota"));
            Zones.Add("America/New_York", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_New_York"));
            Zones.Add("America/Caracas", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Caracas"));
            Zones.Add("America/Barbados", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Barbados"));
            Zones.Add("America/Manaus", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Manaus"));
            Zones.Add("America/Santiago", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Santiago"));
            Zones.Add("America/Halifax", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Halifax"));
            Zones.Add("America/Recife", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Recife"));
            Zones.Add("America/Sao_Paulo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Sao_Paulo"));
            Zones.Add("America/Argentina/Buenos_Aires", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Argentina_Buenos_Aires"));
            Zones.Add("America/Montevideo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Montevideo"));
            Zones.Add("America/St_Johns", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_St_Johns"));
            Zones.Add("America/Godthab", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Godthab"));
            Zones.Add("Atlantic/South_Georgia", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_South_Georgia"));
            Zones.Add("Atlantic/Cape_Verde", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_Cape_Verde"));
            Zones.Add("Atlantic/Azores", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_Azores"));
            Zones.Add("Africa/Casablanca", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Casablanca"));
            Zones.Add("Europe/London", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_London"));
            Zones.Add("Africa/Brazzaville", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Brazzaville"));
            Zones.Add("Europe/Amsterdam", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Amsterdam"));
            Zones.Add("Europe/Belgrade", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Belgrade"));
            Zones.Add("Europe/Brussels", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Brussels"));
            Zones.Add("Europe/Madrid", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Madrid"));
            Zones.Add("Europe/Sarajevo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Sarajevo"));
            Zones.Add("Africa/Windhoek", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Windhoek"));
            Zones.Add("Africa/Cairo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Cairo"));
            Zones.Add("Africa/Harare", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Harare"));
            Zones.Add("Asia/Amman", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Amman"));
            Zones.Add("Europe/Athens", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Athens"));
            Zones.Add("Europe/Istanbul", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Istanbul"));
            Zones.Add("Asia/Beirut", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Beirut"));
            Zones.Add("Europe/Helsinki", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Helsinki"));
            Zones.Add("Asia/Jerusalem", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Jerusalem"));
            Zones.Add("Europe/Minsk", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Minsk"));
            Zones.Add("Asia/Baghdad", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Baghdad"));
            Zones.Add("Europe/Moscow", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Moscow"));
            Zones.Add("Asia/Kuwait", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kuwait"));
            Zones.Add("Africa/Nairobi", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Nairobi"));
            Zones.Add("Asia/Baku", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Baku"));
            Zones.Add("Asia/Tbilisi", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tbilisi"));
            Zones.Add("Asia/Yerevan", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yerevan"));
            Zones.Add("Asia/Dubai", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Dubai"));
            Zones.Add("Asia/Tehran", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tehran"));
            Zones.Add("Asia/Kabul", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kabul"));
            Zones.Add("Asia/Karachi", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Karachi"));
            Zones.Add("Asia/Oral", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Oral"));
            Zones.Add("Asia/Yekaterinburg", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yekaterinburg"));
            Zones.Add("Asia/Kolkata", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kolkata"));
            Zones.Add("Asia/Colombo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Colombo"));
            Zones.Add("Asia/Kathmandu", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kathmandu"));
            Zones.Add("Asia/Almaty", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Almaty"));
            Zones.Add("Asia/Yangon", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yangon"));
            Zones.Add("Asia/Krasnoyarsk", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Krasnoyarsk"));
            Zones.Add("Asia/Bangkok", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Bangkok"));
            Zones.Add("Asia/Jakarta", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Jakarta"));
            Zones.Add("Asia/Shanghai", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Shanghai"));
            Zones.Add("Asia/Hong_Kong", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Hong_Kong"));
            Zones.Add("Asia/Irkutsk", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Irkutsk"));
            Zones.Add("Asia/Kuala_Lumpur", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kuala_Lumpur"));
            Zones.Add("Australia/Perth", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Perth"));
            Zones.Add("Asia/Taipei", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Taipei"));
            Zones.Add("Asia/Seoul", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Seoul"));
            Zones.Add("Asia/Tokyo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tokyo"));
            Zones.Add("Asia/Yakutsk", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yakutsk"));
            Zones.Add("Australia/Adelaide", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Adelaide"));
            Zones.Add("Australia/Darwin", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Darwin"));
            Zones.Add("Australia/Brisbane", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Brisbane"));
            Zones.Add("Australia/Hobart", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Hobart"));
            Zones.Add("Australia/Sydney", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Sydney"));
            Zones.Add("Asia/Vladivostok", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Vladivostok"));
            Zones.Add("Pacific/Guam", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Guam"));
            Zones.Add("Asia/Magadan", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Magadan"));
            Zones.Add("Pacific/Noumea", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Noumea"));
            Zones.Add("Pacific/Majuro", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Majuro"));
            Zones.Add("Pacific/Auckland", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Auckland"));
            Zones.Add("Pacific/Fiji", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Fiji"));
            Zones.Add("Pacific/Tongatapu", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Tongatapu"));
            // Falls back to the raw identifier, so a zone missing from the map is still shown,
            // just not translated.
            return Zones.TryGetValue(key, out var zoneName) ? zoneName : key;
        }

        /// <summary>
        /// Re-renders only the values that have localized text, from their stored raw codes. SN,
        /// MAC, version, time and network type are raw device strings and stay unchanged. The base
        /// handler runs after the fields are refreshed.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            Zone = LoadZones(zone_state);
            DisplayNetworkStatus(this.networkstatus_state);
            DisplayTransmissionStatus(this.transmissionstatus_stateNet, this.transmissionstatus_stateUart1, this.transmissionstatus_stateUart2,
                this.transmissionstatus_stateUsb);
            base.OnChangeLang(e);
        }
    }
}
