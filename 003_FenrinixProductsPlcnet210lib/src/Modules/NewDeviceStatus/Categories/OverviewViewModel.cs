/*
 * Shows an overview of one selected device in a status panel, for either a cloud device or a
 * locally discovered device. ICategoryViewModel.Load and Active read the current selection from
 * Application.Current and pass it to LoadPanel. LoadPanel can first clear the panel. It then fills
 * in the values the selection already carries, and if the device is not known to be offline it
 * queries the rest over AT commands. Raw device codes for zone, network status and transmission
 * status are kept in private fields next to the translated texts. OnChangeLang uses them to
 * rebuild those texts in the new language without asking the device again.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using System.Windows;
using Prism.Events;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories {
    /// <summary>
    /// Each bound property is a string that starts as the placeholder "------". It is replaced when
    /// data arrives and set back to the placeholder by ClearPanel.
    /// </summary>
    internal class OverviewViewModel : BaseViewModel, ICategoryViewModel {
        private string sn = "------";
        private string mac = "------";
        private string time = "------";
        private string zone = "------";
        /// <summary>
        /// Raw zone key as the device reported it, for example a name such as "Asia/Tokyo".
        /// OnChangeLang translates it again through LoadZones. It is set only by the two online
        /// loaders, so after ClearPanel it keeps the previous device's key.
        /// </summary>
        private string zone_state = "------";
        private string ver = "------";
        private string hardwareVer = "------";
        private string networktype = "------";
        private string networkstatus = "------";
        /// <summary>
        /// Raw cloud-online code ("0", "1", another value or null) last passed to
        /// DisplayNetworkStatus. It is kept so the translated NetworkStatus text can be rebuilt
        /// after a language change.
        /// </summary>
        private string networkstatus_state = "0";
        private string transmissionstatus = "------";
        /// <summary>
        /// The three raw passthrough flags last passed to DisplayTransmissionStatus, for the
        /// network and the two serial ports. They are kept for OnChangeLang in the same way as the
        /// network status code.
        /// </summary>
        private string transmissionstatus_stateNet = "0";
        private string transmissionstatus_stateUart1 = "0";
        private string transmissionstatus_stateUart2 = "0";
        /// <summary>
        /// Sends the batched AT commands for both device kinds. It is required, and the constructor
        /// rejects null with ArgumentNullException.
        /// </summary>
        readonly IDeviceManager deviceManager;
        public OverviewViewModel(IDeviceManager deviceManager) {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }

        public string Sn {
            get {
                return this.sn;
            }
            set {
                this.SetProperty<string>(ref this.sn, value, nameof(this.Sn));
            }
        }
        public string Mac {
            get {
                return this.mac;
            }
            set {
                this.SetProperty<string>(ref this.mac, value, nameof(this.Mac));
            }
        }

        public string Time {
            get {
                return this.time;
            }
            set {
                this.SetProperty<string>(ref this.time, value, nameof(this.Time));
            }
        }

        public string Zone {
            get {
                return this.zone;
            }
            set {
                this.SetProperty<string>(ref this.zone, value, nameof(this.Zone));
            }
        }

        public string Ver {
            get {
                return this.ver;
            }
            set {
                this.SetProperty(ref this.ver, value, nameof(this.Ver));
            }
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any code that reads or writes this property
        /// fails to compile. Nothing in this class assigns it, so its field keeps the placeholder.
        /// </summary>
        [Obsolete("", true)]
        public string HardwareVer {
            get {
                return this.hardwareVer;
            }
            set {
                this.SetProperty(ref this.hardwareVer, value, nameof(this.HardwareVer));
            }
        }

        public string NetworkType {
            get {
                return this.networktype;
            }
            set {
                this.SetProperty(ref this.networktype, value, nameof(this.NetworkType));
            }
        }

        public string NetworkStatus {
            get {
                return this.networkstatus;
            }
            set {
                this.SetProperty(ref this.networkstatus, value, nameof(this.NetworkStatus));
            }
        }

        public string TransmissionStatus {
            get {
                return this.transmissionstatus;
            }
            set {
                this.SetProperty(ref this.transmissionstatus, value, nameof(this.TransmissionStatus));
            }
        }

        /// <summary>
        /// Synchronous load. It does nothing unless a device is selected and can be connected.
        /// Otherwise LoadPanel runs inside the progress dialog task, and this method blocks on that
        /// task's result before returning. showError and showProgress are passed straight to the
        /// dialog helper. noClean is passed to LoadPanel, where false clears the old values first.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress) {
            var app = Application.Current;
            // The out values carry the selected serial number, the node type, the tag object (Dev
            // or DiscoveredDevice) and a nullable online flag, all used by LoadPanel.
            if (app.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline)) {
                app.ShowProgressDialogTask(
                    () => {
                        // LoadPanel does its own blocking waits on the device manager, so the
                        // lambda just returns an already completed task when it is done.
                        this.LoadPanel(noClean, _sn, devType, tag, isOnline);
                        return Task.CompletedTask;
                    },
                    timeOut: null,
                    otherException: null,
                    exception: null,
                    showError: showError,
                    showProgress: showProgress,
                    parallel: false,
                    1000)
                    .ConfigureAwait(false)
                    .GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Runs in the background when the category becomes active. It waits one second, then
        /// reloads the panel for the current selection with clearing turned on. Errors from
        /// LoadPanel go through ShowWhenThrowError.
        /// </summary>
        void ICategoryViewModel.Active(Action fin) {
            Task.Run(() => {
                Task.Delay(1000).Wait();
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(
                    out _,
                    out var _sn,
                    out var devType,
                    out var tag,
                    out var isOnline)) {
                    Application.Current.ShowWhenThrowError(
                         () => {
                             this.LoadPanel(false, _sn, devType, tag, isOnline);
                         });
                }
            }).ContinueWith(t => {
                Application.Current.Invoke(fin);
            });
        }

        /// <summary>
        /// No work is done when the category is deactivated; the panel keeps its last values.
        /// </summary>
        void ICategoryViewModel.Deactivate() {

        }

        /// <summary>
        /// Shows what is known locally first and then, where allowed, queries the device. isOnline
        /// null counts as "not known to be offline", so the online queries still run. Only an
        /// explicit false skips them. A devType that is neither Device nor LocalDevice leaves the
        /// panel as it is, apart from the optional clear.
        /// </summary>
        private void LoadPanel(bool noClean, string? _sn, DevTreeNodeType devType, object? tag, bool? isOnline) {
            if (!noClean)
                this.ClearPanel();

            // Example: isOnline = null gives devIsOffline = false, and the commands are sent.
            // isOnline = false gives true, and only the offline values are shown.
            var devIsOffline = isOnline != null && isOnline == false;

            if (devType == DevTreeNodeType.Device) {
                // For cloud nodes the tag must be a Dev; any other object makes this cast throw
                // InvalidCastException.
                var dev = (Dev)tag!;
                // The cached cloud OnlineStatus counts as online only when it equals 1. Every
                // other value shows as offline until the cloudol query, if it runs, overwrites it.
                this.LoadCloudDevInfoOfflineMode(dev.OnlineStatus == 1, _sn, dev.Mac);

                // _sn is forced non-null here. The cloud batch is addressed by serial number, so a
                // null serial is passed on unchecked.
                if (!devIsOffline)
                    this.LoadCloudDevInfo(_sn!, dev.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice) {
                // For local nodes the tag must be a DiscoveredDevice. Its discovery data supplies
                // the version and MAC, so the local query batch leaves those two out.
                var dev = (DiscoveredDevice)tag!;
                this.LoadLocalDevInfoOfflineMode(dev.Ver, _sn, dev.MAC);

                if (!devIsOffline)
                    this.LoadLocalDevInfo(dev.Ver, _sn!, dev.MAC);
            }
        }

        /// <summary>
        /// Puts every displayed value back to the placeholder. Passing null to both display helpers
        /// also nulls the stored raw codes, so a later language change also shows placeholders for
        /// them. zone_state is not reset here.
        /// </summary>
        private void ClearPanel() {
            this.Sn = "------";
            this.Mac = "------";
            this.Ver = "------";
            this.NetworkType = "------";
            this.DisplayNetworkStatus(null);
            this.DisplayTransmissionStatus(null, null, null);
            this.Time = "------";
            this.Zone = "------";
        }

        /// <summary>
        /// Queries a cloud device with one batch of seven AT commands and a five-second timeout,
        /// then blocks until the batch returns. Each answer is found by MatchResult using its own
        /// command object, so the blocks below can read them in any order. If an answer is missing,
        /// MatchResult gets a localized "not found" message formatted with the short command name,
        /// plus a label. Each block reads QueryResults by index, so each reply needs at least that
        /// many entries.
        /// </summary>
        private void LoadCloudDevInfo(string sn, string mac) {
            // Every command is looked up by its name in the "plcnet210" command table and turned
            // into a sendable command with ToCmd.
            var getVerCmd = ATCmdIndex.Get("get_ver", "plcnet210").ToCmd();
            var getGetTimeCmd = ATCmdIndex.Get("get_gettime", "plcnet210").ToCmd();
            var getZoneCmd = ATCmdIndex.Get("get_ntpzone", "plcnet210").ToCmd();
            var getMACCmd = ATCmdIndex.Get("get_mac", "plcnet210").ToCmd();
            var getNetModeCmd = ATCmdIndex.Get("get_netmode", "plcnet210").ToCmd();
            var getOLCmd = ATCmdIndex.Get("get_cloudol", "plcnet210").ToCmd();
            var getPassCmd = ATCmdIndex.Get("get_passthrough", "plcnet210").ToCmd();
            var results = this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), cmds: [getVerCmd, getGetTimeCmd, getZoneCmd, getMACCmd, getNetModeCmd, getOLCmd, getPassCmd])
                .ConfigureAwait(false).GetAwaiter().GetResult();
            {
                var result = results.MatchResult(getVerCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "ver"), "get ver");
                this.Ver = result.QueryResults[0];
            }
            {
                var result = results.MatchResult(getGetTimeCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "gettime"), "get gettime");
                // The cloud time value has newline characters trimmed from both ends before
                // display. The local path shows its time value unchanged.
                this.Time = result.QueryResults[0].Trim('\n');
            }
            {
                var result = results.MatchResult(getZoneCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "ntpzone"), "get ntpzone");
                // The raw key is stored before it is translated, so OnChangeLang can look it up
                // again later.
                this.zone_state = result.QueryResults[0];
                this.Zone = LoadZones(result.QueryResults[0]);
            }
            {
                var result = results.MatchResult(getMACCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "mac"), "get mac");
                // The MAC is normalized by removing colons and upper-casing, for example
                // "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF". This overwrites the colon-free but
                // case-preserved value set in offline mode.
                this.Mac = result.QueryResults[0].Replace(":", "").ToUpper();
            }
            {
                var result = results.MatchResult(getOLCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "cloudol"), "get cloudol");
                // The cloudol answer replaces the OnlineStatus-based text that
                // LoadCloudDevInfoOfflineMode set earlier.
                this.DisplayNetworkStatus(result.QueryResults[0]);
            }
            {
                var result = results.MatchResult(getNetModeCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "netmode"), "get netmode");
                this.NetworkType = result.QueryResults[0];
            }
            {
                var result = results.MatchResult(getPassCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
                // The passthrough reply must carry at least three values, read in the order
                // network, serial 1, serial 2. A shorter list throws when indexed.
                this.DisplayTransmissionStatus(result.QueryResults[0], result.QueryResults[1], result.QueryResults[2]);
            }
        }

        /// <summary>
        /// Fills in what the device tree node already knows without talking to the device: the
        /// online state, the serial number and the MAC. mac is null-checked, so a null MAC shows as
        /// null. The upper-casing is left to LoadCloudDevInfo.
        /// </summary>
        private void LoadCloudDevInfoOfflineMode(bool onlineStatus, string? sn, string mac) {
            this.DisplayNetworkStatus(onlineStatus ? "1" : "0");
            this.Sn = sn;
            // Only colons are removed here, so "aa:bb:cc:dd:ee:ff" is shown as "aabbccddeeff"
            // until an online query replaces it.
            this.Mac = mac?.Replace(":", "");
        }

        /// <summary>
        /// Queries a locally discovered device over the socket JSON channel with five commands and
        /// a five-second timeout. get_ver and get_mac are not sent, because the version and MAC
        /// were already set from discovery data. The results are read the same way as in
        /// LoadCloudDevInfo.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac) {
            var getGetTimeCmd = ATCmdIndex.Get("get_gettime", "plcnet210").ToCmd();
            var getZoneCmd = ATCmdIndex.Get("get_ntpzone", "plcnet210").ToCmd();
            var getNetModeCmd = ATCmdIndex.Get("get_netmode", "plcnet210").ToCmd();
            var getOLCmd = ATCmdIndex.Get("get_cloudol", "plcnet210").ToCmd();
            var getPassCmd = ATCmdIndex.Get("get_passthrough", "plcnet210").ToCmd();
            var results = this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), cmds: [getGetTimeCmd, getZoneCmd, getNetModeCmd, getOLCmd, getPassCmd])
                .ConfigureAwait(false).GetAwaiter().GetResult();
            {
                var result = results.MatchResult(getGetTimeCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "gettime"), "get gettime");
                // Unlike the cloud path, the time string is shown as received, without trimming
                // newlines.
                this.Time = result.QueryResults[0];
            }
            {
                var result = results.MatchResult(getZoneCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "ntpzone"), "get ntpzone");
                this.zone_state = result.QueryResults[0];
                this.Zone = LoadZones(result.QueryResults[0]);
            }
            {
                var result = results.MatchResult(getOLCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "cloudol"), "get cloudol");
                this.DisplayNetworkStatus(result.QueryResults[0]);
            }
            {
                var result = results.MatchResult(getNetModeCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "netmode"), "get netmode");
                this.NetworkType = result.QueryResults[0];
            }
            {
                var result = results.MatchResult(getPassCmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
                // The same three-value passthrough layout as on the cloud path: network, serial 1,
                // serial 2.
                this.DisplayTransmissionStatus(result.QueryResults[0], result.QueryResults[1], result.QueryResults[2]);
            }
        }

        /// <summary>
        /// Shows the discovery data for a local device. mac has no null check here, so a null MAC
        /// throws NullReferenceException. The version shown is the one from discovery.
        /// </summary>
        private void LoadLocalDevInfoOfflineMode(string ver, string? sn, string mac) {
            this.Sn = sn;
            this.Mac = mac.Replace(":", "");
            this.Ver = ver;
        }

        /// <summary>
        /// Turns a cloud-online code into display text. null gives the placeholder, "0" and "1"
        /// give localized offline and online texts, and any other value is shown raw, for example
        /// "2" becomes "unknown&lt;2&gt;". The comparison is exact and case-sensitive.
        /// </summary>
        private void DisplayNetworkStatus(string? networkStatus) {
            if (networkStatus == null)
                this.NetworkStatus = "------";
            else if (networkStatus.Equals("0"))
                this.NetworkStatus = Application.Current.FindResourceSafe<string>("Status_Panel_NetworkType_Offline");
            else if (networkStatus.Equals("1"))
                this.NetworkStatus = Application.Current.FindResourceSafe<string>("Status_Panel_NetworkType_Online");
            else
                this.NetworkStatus = "unknown<" + networkStatus + ">";

            // The raw code is stored after the text is set, including null. Calling this again
            // with the stored code, as OnChangeLang does, gives the same result in the current
            // language.
            this.networkstatus_state = networkStatus;

        }

        /// <summary>
        /// Chooses one transmission label from three flags. If any flag is null, the placeholder is
        /// shown. Otherwise the first flag equal to "1" wins, in the order network, serial 1,
        /// serial 2. Example: ("0", "1", "1") shows the serial 1 text, and ("0", "0", "0") shows
        /// the no-transmission text.
        /// </summary>
        private void DisplayTransmissionStatus(string? transmissionStatusNet, string? transmissionStatusUart1, string? transmissionStatusUart2) {
            if (transmissionStatusNet == null || transmissionStatusUart1 == null || transmissionStatusUart2 == null)
                this.TransmissionStatus = "------";
            else if (transmissionStatusNet.Equals("1"))
                this.TransmissionStatus = Application.Current.FindResourceSafe<string>("Dict_Net_Transmission");
            else if (transmissionStatusUart1.Equals("1"))
                this.TransmissionStatus = Application.Current.FindResourceSafe<string>("Dict_Serial1_Transmission");
            else if (transmissionStatusUart2.Equals("1"))
                this.TransmissionStatus = Application.Current.FindResourceSafe<string>("Dict_Serial2_Transmission");
            else
                this.TransmissionStatus = Application.Current.FindResourceSafe<string>("Dict_No_Transmission");

            // All three raw flags are kept even when the placeholder was chosen, so OnChangeLang
            // can repeat the same decision.
            this.transmissionstatus_stateNet = transmissionStatusNet;
            this.transmissionstatus_stateUart1 = transmissionStatusUart1;
            this.transmissionstatus_stateUart2 = transmissionStatusUart2;
        }

        /// <summary>
        /// Maps a zone key such as "Asia/Tokyo" to its localized display name. The table is rebuilt
        /// on every call, so it always uses the resource strings of the current language, which is
        /// what OnChangeLang depends on. Dictionary.Add throws ArgumentException on a repeated key,
        /// so each key may appear only once here.
        /// </summary>
        private string LoadZones(string key) {
            var zoneDict = new Dictionary<string, string>();
            zoneDict.Add("Pacific/Midway", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Midway"));
            zoneDict.Add("Pacific/Honolulu", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Honolulu"));
            zoneDict.Add("America/Anchorage", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Anchorage"));
            zoneDict.Add("America/Los_Angeles", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Los_Angeles"));
            zoneDict.Add("America/Tijuana", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Tijuana"));
            zoneDict.Add("America/Phoenix", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Phoenix"));
            zoneDict.Add("America/Chihuahua", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Chihuahua"));
            zoneDict.Add("America/Denver", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Denver"));
            zoneDict.Add("America/Costa_Rica", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Costa_Rica"));
            zoneDict.Add("America/Regina", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Regina"));
            zoneDict.Add("America/Chicago", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Chicago"));
            zoneDict.Add("America/Mexico_City", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Mexico_City"));
            zoneDict.Add("America/Bogota", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Bogota"));
            zoneDict.Add("America/New_York", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_New_York"));
            zoneDict.Add("America/Caracas", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Caracas"));
            zoneDict.Add("America/Barbados", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Barbados"));
            zoneDict.Add("America/Manaus", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Manaus"));
            zoneDict.Add("America/Santiago", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Santiago"));
            zoneDict.Add("America/Halifax", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Halifax"));
            zoneDict.Add("America/Recife", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Recife"));
            zoneDict.Add("America/Sao_Paulo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Sao_Paulo"));
            zoneDict.Add("America/Argentina/Buenos_Aires", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Argentina_Buenos_Aires"));
            zoneDict.Add("America/Montevideo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Montevideo"));
            zoneDict.Add("America/St_Johns", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_St_Johns"));
            zoneDict.Add("America/Godthab", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Godthab"));
            zoneDict.Add("Atlantic/South_Georgia", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_South_Georgia"));
            zoneDict.Add("Atlantic/Cape_Verde", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_Cape_Verde"));
            zoneDict.Add("Atlantic/Azores", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_Azores"));
            zoneDict.Add("Africa/Casablanca", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Casablanca"));
            zoneDict.Add("Europe/London", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_London"));
            zoneDict.Add("Africa/Brazzaville", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Brazzaville"));
            zoneDict.Add("Europe/Amsterdam", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Amsterdam"));
            zoneDict.Add("Europe/Belgrade", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Belgrade"));
            zoneDict.Add("Europe/Brussels", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Brussels"));
            zoneDict.Add("Europe/Madrid", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Madrid"));
            zoneDict.Add("Europe/Sarajevo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Sarajevo"));
            zoneDict.Add("Africa/Windhoek", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Windhoek"));
            zoneDict.Add("Africa/Cairo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Cairo"));
            zoneDict.Add("Africa/Harare", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Harare"));
            zoneDict.Add("Asia/Amman", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Amman"));
            zoneDict.Add("Europe/Athens", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Athens"));
            zoneDict.Add("Europe/Istanbul", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Istanbul"));
            zoneDict.Add("Asia/Beirut", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Beirut"));
            zoneDict.Add("Europe/Helsinki", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Helsinki"));
            zoneDict.Add("Asia/Jerusalem", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Jerusalem"));
            zoneDict.Add("Europe/Minsk", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Minsk"));
            zoneDict.Add("Asia/Baghdad", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Baghdad"));
            zoneDict.Add("Europe/Moscow", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Moscow"));
            zoneDict.Add("Asia/Kuwait", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kuwait"));
            zoneDict.Add("Africa/Nairobi", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Nairobi"));
            zoneDict.Add("Asia/Baku", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Baku"));
            zoneDict.Add("Asia/Tbilisi", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tbilisi"));
            zoneDict.Add("Asia/Yerevan", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yerevan"));
            zoneDict.Add("Asia/Dubai", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Dubai"));
            zoneDict.Add("Asia/Tehran", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tehran"));
            zoneDict.Add("Asia/Kabul", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kabul"));
            zoneDict.Add("Asia/Karachi", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Karachi"));
            zoneDict.Add("Asia/Oral", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Oral"));
            zoneDict.Add("Asia/Yekaterinburg", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yekaterinburg"));
            zoneDict.Add("Asia/Kolkata", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kolkata"));
            zoneDict.Add("Asia/Colombo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Colombo"));
            zoneDict.Add("Asia/Kathmandu", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kathmandu"));
            zoneDict.Add("Asia/Almaty", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Almaty"));
            zoneDict.Add("Asia/Yangon", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yangon"));
            zoneDict.Add("Asia/Krasnoyarsk", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Krasnoyarsk"));
            zoneDict.Add("Asia/Bangkok", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Bangkok"));
            zoneDict.Add("Asia/Jakarta", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Jakarta"));
            zoneDict.Add("Asia/Shanghai", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Shanghai"));
            zoneDict.Add("Asia/Hong_Kong", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Hong_Kong"));
            zoneDict.Add("Asia/Irkutsk", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Irkutsk"));
            zoneDict.Add("Asia/Kuala_Lumpur", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kuala_Lumpur"));
            zoneDict.Add("Australia/Perth", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Perth"));
            zoneDict.Add("Asia/Taipei", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Taipei"));
            zoneDict.Add("Asia/Seoul", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Seoul"));
            zoneDict.Add("Asia/Tokyo", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tokyo"));
            zoneDict.Add("Asia/Yakutsk", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yakutsk"));
            zoneDict.Add("Australia/Adelaide", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Adelaide"));
            zoneDict.Add("Australia/Darwin", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Darwin"));
            zoneDict.Add("Australia/Brisbane", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Brisbane"));
            zoneDict.Add("Australia/Hobart", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Hobart"));
            zoneDict.Add("Australia/Sydney", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Sydney"));
            zoneDict.Add("Asia/Vladivostok", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Vladivostok"));
            zoneDict.Add("Pacific/Guam", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Guam"));
            zoneDict.Add("Asia/Magadan", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Magadan"));
            zoneDict.Add("Pacific/Noumea", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Noumea"));
            zoneDict.Add("Pacific/Majuro", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Majuro"));
            zoneDict.Add("Pacific/Auckland", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Auckland"));
            zoneDict.Add("Pacific/Fiji", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Fiji"));
            zoneDict.Add("Pacific/Tongatapu", Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Tongatapu"));


            // A null key gives the placeholder. A key not in the table is returned unchanged, for
            // example "Europe/Paris" is shown as "Europe/Paris".
            if (key != null && zoneDict.TryGetValue(key, out var zoneName))
                return zoneName;
            return key ?? "------";

        }

        /// <summary>
        /// Rebuilds only the texts that come from language resources, using the raw values saved
        /// earlier: zone, network status and transmission status. Serial number, MAC, version, time
        /// and network type are shown as received, so they are left alone. The base handler is
        /// called last.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e) {
            this.Zone = LoadZones(this.zone_state);
            this.DisplayNetworkStatus(this.networkstatus_state);
            this.DisplayTransmissionStatus(this.transmissionstatus_stateNet, this.transmissionstatus_stateUart1, this.transmissionstatus_stateUart2);
            base.OnChangeLang(e);
        }
    }
}
