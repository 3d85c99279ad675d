/*
 * Fills a status panel with the version, MAC, serial number, network type, network status and
 * transmission mode of the device selected in the device tree. On the first Loaded it subscribes
 * to device-selection, tab-change and device-status events, and on every Loaded it refreshes the
 * current selection behind a progress dialog. A selection change is stored at once but only loaded
 * while this tab is marked selected. Loading branches on device type: cloud devices fill fields
 * from the event data and send AT queries without reading replies, while local devices are queried
 * over a socket and the parsed replies are shown. ClearPanel resets every field before each load.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Prism.Events;

using CyroTo.Abstractions;
using CyroTo.Events;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Controls.Dialogs;

using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceStatus
{
    [Obsolete("弃用")]
    public class DeviceStatusPanelViewModel : BaseViewModel
    {
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Sends AT commands, either through the cloud path or over a local socket.
        /// </summary>
        private readonly IDeviceManager deviceManager;

        public DeviceStatusPanelViewModel(
            IEventAggregator eventAggregator, 
            IDeviceManager deviceManager, 
            ICategoryIndex categoryIndex)
        {
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }

        /// <summary>
        /// Each read builds a new command that wraps Loaded.
        /// </summary>
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);

        /// <summary>
        /// Gates loading in OnSelectedDevice. Loaded sets it true, and OnTabSelected sets it for
        /// every tab change.
        /// </summary>
        private bool selected = false;
        /// <summary>
        /// Keeps the three subscriptions from being repeated, because Loaded can run many times.
        /// </summary>
        private bool first = true;

        /// <summary>
        /// The last serial number received from a selection event. It filters out repeated
        /// selections and decides whether Loaded refreshes.
        /// </summary>
        string devSn = null;
        string devid = null;
        /// <summary>
        /// Chooses the cloud or local branch in Loaded and sets how the selection tag is cast.
        /// </summary>
        DevTreeNodeType devType;

        string ver;
        public string Ver
        {
            get { return ver; }
            set { SetProperty(ref ver, value); }
        }

        string mac;
        public string Mac
        {
            get { return mac; }
            set { SetProperty(ref mac, value); }
        }

        string sn;
        public string Sn
        {
            get { return sn; }
            set { SetProperty(ref sn, value); }
        }

        string networktype;
        public string NetworkType
        {
            get { return networktype; }
            set { SetProperty(ref networktype, value); }
        }

        string networkstatus;
        public string NetworkStatus
        {
            get { return networkstatus; }
            set { SetProperty(ref networkstatus, value); }
        }

        string transmissionstatus;
        public string TransmissionStatus
        {
            get { return transmissionstatus; }
            set { SetProperty(ref transmissionstatus, value); }
        }

        async void Loaded(object e)
        {
            this.selected = true;
            if (this.first)
            {
                // Handlers run on background threads, so the property setters raise change
                // notifications from those threads.
                eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Subscribe(OnSelectedDevice, ThreadOption.BackgroundThread);
                eventAggregator.GetEvent<SelectedTabChangeEvent>().Subscribe(OnTabSelected, ThreadOption.BackgroundThread);
                eventAggregator.GetEvent<DeviceStatusChangedEvent>().Subscribe(DeviceStatusChanged, ThreadOption.BackgroundThread);
                this.first = false;
            }

            //刷新请求.
            string sn = null;
            // A refresh needs an earlier selection event and a current selection reported by the
            // application. Its serial number and tag come from that report, not from devSn.
            if (!string.IsNullOrEmpty(this.devSn) && Application.Current.GetCurrentSelectedDevice(out _, out sn, out _, out object tag))
            {
                await Application.Current.ShowProgressDialogTask(
                    async () =>
                    {
                        if (this.devType == DevTreeNodeType.Device)
                        {
                            // An OnlineStatus of 1 counts as online, and any other value as
                            // offline.
                            var dev = (CyroTo.Models.APIResult.Dev)tag;
                            await this.LoadCloudDevInfo(dev.OnlineStatus == 1, sn, dev.Mac);
                        }
                        else if (this.devType == DevTreeNodeType.LocalDevice)
                        {
                            var dev = (CyroTo.Models.DiscoveredDevice)tag;
                            await this.LoadLocalDevInfo(dev.Ver, sn, dev.MAC);
                        }
                    },
                    timeOut: null,
                    otherException: null,
                    exception: null,
                    showError: true,
                    showProgress: true,
                    parallel: false,
                    minExecTime: 1000);
            }
        }

        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            // Tab Id 1 matches the Module Id given to this panel's definition, so any other tab
            // clears selected.
            this.selected = e.Id == 1;
        }

        private async void OnSelectedDevice(SelectedDeviceChangeEventArgs e)
        {
            // Choosing the same serial again does nothing, even if it was never loaded while the
            // tab was hidden; the next Loaded covers that case.
            if (e.Sn.Equals(this.devSn))
                return;

            this.devid = e.DevId;
            this.devSn = e.Sn;
            this.devType = e.DeviceType;

            // The selection is stored even while the tab is hidden, so the next Loaded refreshes
            // it.
            if (!this.selected) return;
            await this.LoadInfo(e);
        }

        private void DeviceStatusChanged(DeviceStatusChangedEventArgs e)
        {
            switch (e.Status)
            {
                // Only Offline and Online change the text; any other status leaves NetworkStatus
                // as it is.
                case DeviceMqttMessageStatus.Offline: NetworkStatus = Application.Current.FindResourceSafe("Status_Panel_NetworkType_Offline") as string; break;
                case DeviceMqttMessageStatus.Online: NetworkStatus = Application.Current.FindResourceSafe("Status_Panel_NetworkType_Online") as string; break;
            }
        }

        /// <summary>
        /// Any failure is caught here. A TaskCanceledException becomes the localized timeout text,
        /// and other exceptions show their own message.
        /// </summary>
        private async Task LoadInfo(SelectedDeviceChangeEventArgs e)
        {
            ProgressDialog pd = null;
            string errorMessage = null;
            try
            {
                pd = Application.Current.ShowProgressDialog();
                if (e.DeviceType == DevTreeNodeType.Device)
                {
                    await this.LoadCloudDevInfo(e.OnlineStatus, e.Sn, e.Mac);
                }
                else if (e.DeviceType == DevTreeNodeType.LocalDevice)
                {
                    await this.LoadLocalDevInfo(e.Ver, e.Sn, e.Mac);
                }
            }
            catch (TaskCanceledException)
            {
                errorMessage = Application.Current.FindResourceSafe("Msg_Timeout") as string;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            finally
            {
                // The progress dialog closes first, on success or failure, and only then does the
                // message box appear.
                Application.Current.CloseDialog(pd);
                if (!string.IsNullOrEmpty(errorMessage))
                    Application.Current.ShowMainWindowsMessageBox(errorMessage, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        async Task LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {
            // Clears the fields first so no values from the previously shown device remain.
            ClearPanel();
            NetworkStatus = onlineStatus ? Application.Current.FindResourceSafe("Status_Panel_NetworkType_Online") as string : Application.Current.FindResourceSafe("Status_Panel_NetworkType_Offline") as string;
            Sn = sn;
            Mac = mac;

            //TransmissionStatus
            if (CyroTo.UI.GlobalHelper.Default.CheckSwitch("VPCAP_TRANS_SWITCH"))
                TransmissionStatus = Application.Current.FindResourceSafe("Dict_Net_Transmission") as string;
            else
            {
                if (CyroTo.UI.GlobalHelper.Default.CheckSwitch("VS1_TRANS_SWITCH"))
                    TransmissionStatus = Application.Current.FindResourceSafe("Dict_Serial_Transmission") as string;
                else
                    TransmissionStatus = Application.Current.FindResourceSafe("Dict_No_Transmission") as string;
            }

            // The replies to these three queries are not read in this method, so Ver and
            // NetworkType keep the dashes set by ClearPanel.
            string ver = CyroTo.Models.ATCommands.ATCmdIndex.Get("get_ver", "plcnet210").ToCmd();
            string mac_ = CyroTo.Models.ATCommands.ATCmdIndex.Get("get_mac", "plcnet210").ToCmd();
            string netmode_ = CyroTo.Models.ATCommands.ATCmdIndex.Get("get_netmode", "plcnet210").ToCmd();
            await this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { ver, mac_, netmode_ });
        }

        async Task LoadLocalDevInfo(string ver, string sn, string mac)
        {
            ClearPanel();
            Ver = ver;
            Sn = sn;
            // The Boolean result is ignored, so Mac takes whatever formartmac holds, formatted
            // with ':' separators when possible.
            mac.TryFriendlyMacAddress(out string formartmac, ":");
            Mac = formartmac;
            // Local devices get no transmission mode, so the placeholder stays.
            TransmissionStatus = "------";
            // Item1 reports success and Item2 holds the parsed reply. Only a Query-type result is
            // read, taking its first value.
            var r1 = await this.deviceManager.TrySendSocketATCmdParse(sn,
                CyroTo.Models.ATCommands.ATCmdIndex.Get("get_cloudol", "plcnet210").ToCmd(), TimeSpan.FromSeconds(5), null, CyroTo.Models.ATCommands.ATCommandResultType.Query);
            if (r1.Item1 && r1.Item2.Type == CyroTo.Models.ATCommands.ATCommandResultType.Query)
            {
                // "0" shows offline and "1" shows online. Any other value is shown raw, so "2"
                // appears as "unknown<2>".
                if (r1.Item2.QueryResults[0].Equals("0"))
                {
                    NetworkStatus = Application.Current.FindResourceSafe("Status_Panel_NetworkType_Offline") as string;
                }
                else if (r1.Item2.QueryResults[0].Equals("1"))
                {
                    NetworkStatus = Application.Current.FindResourceSafe("Status_Panel_NetworkType_Online") as string;
                }
                else
                    NetworkStatus = $"unknown<{r1.Item2.QueryResults[0]}>";
            }
            // This query runs even if the first one failed; in that case NetworkStatus stays
            // "------" and NetworkType can still fill in.
            var r2 = await this.deviceManager.TrySendSocketATCmdParse(sn,
                CyroTo.Models.ATCommands.ATCmdIndex.Get("get_netmode", "plcnet210").ToCmd(), TimeSpan.FromSeconds(5), null, CyroTo.Models.ATCommands.ATCommandResultType.Query);
            if (r2.Item1 && r2.Item2.Type == CyroTo.Models.ATCommands.ATCommandResultType.Query)
            {
                // The first query value is shown exactly as the device returns it, without
                // translation.
                NetworkType = r2.Item2.QueryResults[0];
            }
        }

        /// <summary>
        /// Sets all six displayed fields to the "------" placeholder.
        /// </summary>
        void ClearPanel()
        {
            Ver = "------";
            Mac = "------";
            Sn = "------";
            NetworkType = "------";
            NetworkStatus = "------";
            TransmissionStatus = "------";
        }
    }
}
