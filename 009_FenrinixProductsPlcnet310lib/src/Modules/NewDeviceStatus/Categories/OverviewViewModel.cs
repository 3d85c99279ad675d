/*
 * Fills the overview status tab for the gateway selected in the device tree. Load runs the work
 * under a progress dialog and blocks until it ends. Active waits a second on a pool thread, loads,
 * and then calls fin on the UI thread. LoadPanel first shows what the tree node carries, then,
 * unless the node is known offline, sends five AT queries in one batch, over the cloud or the
 * local socket. It picks each reply out by its command text. The raw status replies are kept so a
 * language change can show them again in the new language.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CyroTo.Abstractions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet310lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// View model of the overview status tab (OverviewCategory): what the device list knows of the
    /// selected gateway, then one batch of queries through the cloud or the local socket.
    /// </summary>
    internal class OverviewViewModel : BaseViewModel, ICategoryViewModel
    {
        private readonly IDeviceManager deviceManager;
        /// <summary>
        /// "------" is the placeholder shown before any data arrives; ClearPanel puts it back.
        /// </summary>
        private string sn = "------", mac = "------", ver = "------", time = "------";
        private string networkType = "------", networkStatus = "------", transmissionStatus = "------";
        // Raw replies kept so a language change can render them again.
        private string networkStatusState, transmissionStatusState;

        public OverviewViewModel(IDeviceManager deviceManager)
        {
            // A view model without a device manager cannot query anything, so it fails at
            // construction rather than on first load.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }

        public string Sn { get => sn; set => SetProperty(ref sn, value); }
        public string Mac { get => mac; set => SetProperty(ref mac, value); }
        public string Ver { get => ver; set => SetProperty(ref ver, value); }
        public string Time { get => time; set => SetProperty(ref time, value); }
        public string NetworkType { get => networkType; set => SetProperty(ref networkType, value); }
        public string NetworkStatus { get => networkStatus; set => SetProperty(ref networkStatus, value); }
        public string TransmissionStatus { get => transmissionStatus; set => SetProperty(ref transmissionStatus, value); }

        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // Nothing is loaded when no device is selected or it cannot be reached; GetResult
            // blocks the caller until the dialog task has finished.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                Application.Current.ShowProgressDialogTask(() =>
                {
                    // The work is synchronous; the lambda hands back an already finished task.
                    LoadPanel(noClean, _sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, null, null, null, showError, showProgress).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                // The selection is read only after the one-second wait, so it reflects the node
                // selected at that moment.
                Task.Delay(1000).Wait();
                // Errors are shown by ShowWhenThrowError; the ContinueWith has no condition, so
                // fin is invoked on the UI thread whether the load worked or not.
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
                    Application.Current.ShowWhenThrowError(() => LoadPanel(false, _sn, devType, tag, isOnline));
            }).ContinueWith(t => Application.Current.Invoke(fin));
        }

        void ICategoryViewModel.Deactivate()
        {
        }

        private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            if (!noClean)
            {
                ClearPanel();
            }
            // A null isOnline (state unknown) does not count as offline, so the queries are still
            // sent; only false skips them.
            bool offline = isOnline == false;

            if (devType == DevTreeNodeType.Device)
            {
                // A cloud node: the tag is a Dev, OnlineStatus 1 shows online and any other value
                // offline, and the queries go through the cloud.
                var dev = (Dev)tag;
                Sn = _sn;
                DisplayNetworkStatus(dev.OnlineStatus == 1 ? "1" : "0");
                if (!offline)
                    LoadDevInfo(_sn, true);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                // A local node found by discovery: the version and MAC come from discovery, e.g.
                // "AA:BB:CC:DD:EE:FF" shows as "AABBCCDDEEFF", and the queries use the local
                // socket; any other node type leaves the cleared panel.
                var dev = (DiscoveredDevice)tag;
                Sn = _sn;
                Ver = dev.Ver;
                Mac = dev.MAC.Replace(":", "");
                if (!offline)
                    LoadDevInfo(_sn, false);
            }
        }

        private void ClearPanel()
        {
            // The chained assignment sets all five fields to the placeholder in one statement.
            Sn = Mac = Ver = Time = NetworkType = "------";
            DisplayNetworkStatus(null);
            DisplayTransmissionStatus(null);
        }

        private void LoadDevInfo(string sn, bool cloud)
        {
            // Each command comes from the plcnet310 commands by name; ToCmd with no arguments
            // gives the bare text, e.g. "AT+PASSTHROUGH".
            var getTime = ATCmdIndex.Get("get_gettime", "plcnet310").ToCmd();
            var getMac = ATCmdIndex.Get("get_mac", "plcnet310").ToCmd();
            var getNetmode = ATCmdIndex.Get("get_netmode", "plcnet310").ToCmd();
            var getCloudol = ATCmdIndex.Get("get_cloudol", "plcnet310").ToCmd();
            var getPassthrough = ATCmdIndex.Get("get_passthrough", "plcnet310").ToCmd();
            var cmds = new string[] { getTime, getMac, getNetmode, getCloudol, getPassthrough };
            // One batch; each reply is picked out by its command text.
            var results = (cloud
                ? deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, cmds)
                : deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, cmds)).ConfigureAwait(false).GetAwaiter().GetResult();

            // Only the first query result is used; Time loses any newlines at its ends, and Mac
            // loses its colons and is uppercased, e.g. "ab:cd" becomes "ABCD".
            Time = Match(results, getTime, "gettime").QueryResults[0].Trim('\n');
            Mac = Match(results, getMac, "mac").QueryResults[0].Replace(":", "").ToUpper();
            NetworkType = Match(results, getNetmode, "netmode").QueryResults[0];
            DisplayNetworkStatus(Match(results, getCloudol, "cloudol").QueryResults[0]);
            DisplayTransmissionStatus(Match(results, getPassthrough, "passthrough").QueryResults[0]);
        }

        private static ATCommandResult Match(MqttA_ATResult[] results, string cmd, string name)
        {
            // MatchResult gets a not-found message built from the resource format and the short
            // name, e.g. "gettime", plus the label "get gettime".
            return results.MatchResult(cmd, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), name), "get " + name);
        }

        /// <summary>
        /// "0" offline, "1" online, null the placeholder; any other reply is shown raw.
        /// </summary>
        private void DisplayNetworkStatus(string status)
        {
            // For example, a reply of "2" is shown as "unknown<2>".
            if (status == null)
                NetworkStatus = "------";
            else if (status == "0")
                NetworkStatus = Application.Current.FindResourceSafe<string>("Status_Panel_NetworkType_Offline");
            else if (status == "1")
                NetworkStatus = Application.Current.FindResourceSafe<string>("Status_Panel_NetworkType_Online");
            else
                NetworkStatus = "unknown<" + status + ">";
            // The raw reply is stored, not the shown text, so OnChangeLang can look up the wording
            // again.
            networkStatusState = status;
        }

        /// <summary>
        /// The first pass-through flag (the network link): "1" open, any other value closed.
        /// </summary>
        private void DisplayTransmissionStatus(string status)
        {
            // Any value other than "1", such as "0" or "2", looks up Common_Close.
            if (status == null)
                TransmissionStatus = "------";
            else
                TransmissionStatus = Application.Current.FindResourceSafe<string>(status == "1" ? "Common_Open" : "Common_Close");
            transmissionStatusState = status;
        }

        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            // A stored null shows the placeholder again, so a panel that was never loaded stays
            // blank after the switch.
            DisplayNetworkStatus(networkStatusState);
            DisplayTransmissionStatus(transmissionStatusState);
            base.OnChangeLang(e);
        }
    }
}
