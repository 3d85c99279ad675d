/*
 * Status panel view and its view model show a selected device's version, MAC, serial, network
 * type, online status and transmission mode. The Loaded command subscribes once to
 * device-selection, tab-selection and status-change events, then reloads if a device was already
 * chosen. OnSelectedDevice records the device and loads it only while the panel is the selected
 * tab. Cloud devices take online status from the event flag and transmission mode from global
 * switches, then send AT commands through the cloud. Local devices are queried over a socket.
 * ClearPanel resets every field to "------" before each load.
 */
using Prism.Events;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Events;
using CyroTo.MEF.Abstractions.Modules;
using CyroTo.Models;
using CyroTo.Models.ATCommands;
using CyroTo.UI;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Models.APIResult;

namespace Fenrinix.Products.Plcnet510lib.Modules.DeviceStatus
{
    public partial class DeviceStatusPanel : BaseUserControl
    {
        /// <summary>
        /// The view only loads its XAML; all state lives in the view model.
        /// </summary>
        public DeviceStatusPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            // Builds the same lowercased language path as the settings panel.
            return new[] { new ResourceDictionary() { Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative) } };
        }
    }
    /// <summary>
    /// Registered with Enable = false.
    /// </summary>
    [Obsolete("弃用")]
    [Module(Id = 1, Sort = 0, Name = "Main_Tab_Header_Status", Enable = false, ViewModelType = typeof(DeviceStatusPanelViewModel), ViewType = typeof(DeviceStatusPanel))]
    public class DeviceStatusPanelDefinition : ModuleDefinition
    {
    }


    [Obsolete("弃用")]
    public class DeviceStatusPanelViewModel : BaseViewModel
    {
        private readonly IEventAggregator eventAggregator;
        private readonly IDeviceManager deviceManager;
        public DeviceStatusPanelViewModel(IEventAggregator eventAggregator, IDeviceManager deviceManager, ICategoryIndex categoryIndex) : base()
        {
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }


        private string ver;
        private string mac;
        private string sn;
        private string networktype;
        private string networkstatus;
        private string transmissionstatus;


        /// <summary>
        /// Hold the last selection from OnSelectedDevice; devSn both skips repeat selections and
        /// gates the reload in Loaded.
        /// </summary>
        private string devSn;
        private string devid;
        private DevTreeNodeType devType;
        /// <summary>
        /// A new command wrapping Loaded is created on each read of this property.
        /// </summary>
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);
        

        /// <summary>
        /// first keeps the subscriptions from being added again on later Loaded calls; selected
        /// tracks whether this panel's tab is shown.
        /// </summary>
        private bool first = true;
        private bool selected = false;

        public string Ver {
            get => ver;
            set => SetProperty(ref ver, value);
        }
        public string Mac {
            get => mac;
            set => SetProperty(ref mac, value);
        }
        public string Sn {
            get => sn;
            set => SetProperty(ref sn, value);
        }
        public string NetworkType {
            get => networktype;
            set => SetProperty(ref networktype, value);
        }
        public string NetworkStatus {
            get => networkstatus;
            set => SetProperty(ref networkstatus, value);
        }
        public string TransmissionStatus {
            get => transmissionstatus ;
            set => SetProperty(ref transmissionstatus , value);
        }



        private async void Loaded(object e)
        {
            // Marking the panel visible lets later selection events load at once.
            selected = true;
            if (first)
            {
                eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Subscribe(OnSelectedDevice, ThreadOption.PublisherThread);
                eventAggregator.GetEvent<SelectedTabChangeEvent>().Subscribe(OnTabSelected, ThreadOption.PublisherThread);
                eventAggregator.GetEvent<DeviceStatusChangedEvent>().Subscribe(DeviceStatusChanged, ThreadOption.PublisherThread);
                first = false;
            }

            // Nothing is reloaded until a selection event has set devSn.
            if (!string.IsNullOrEmpty(devSn))
            {
                string sn = null;
                object tag = null;
                // tag carries the device object, whose type depends on the node type.
                if (Application.Current.GetCurrentSelectedDevice(out var devId, out sn, out DevTreeNodeType type, out tag))
                {
                    await Application.Current.ShowProgressDialogTask(
                       async delegate
                       {
                           // The branch uses devType stored from the last event; tag must then be
                           // a Dev for Device nodes or a DiscoveredDevice for local nodes, or the
                           // cast throws.
                           if (devType == DevTreeNodeType.Device)
                           {
                               var devInfo = (Dev)tag;
                               // An OnlineStatus of 1 counts as online.
                               await LoadCloudDevInfo(devInfo.OnlineStatus == 1L, sn, devInfo.Mac);
                           }
                           else if (devType == DevTreeNodeType.LocalDevice)
                           {
                               var discoverDev = (DiscoveredDevice)tag;
                               await LoadLocalDevInfo(discoverDev.Ver, sn, discoverDev.MAC);
                           }
                       }, null, null, null);
                }
            }
        }
        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            // Only tab Id 1 counts as this panel; any other tab clears selected, so selection
            // events just store the device.
            this.selected = e.Id == 1;
        }
        private async void OnSelectedDevice(SelectedDeviceChangeEventArgs e)
        {
            // Selecting the same serial again returns before any field changes, so no reload
            // happens.
            if (e.Sn.Equals(devSn)) return;
            this.devid = e.DevId;
            this.devSn = e.Sn;
            this.devType = e.DeviceType;

            // While hidden, the device is stored and loading waits for the next Loaded.
            if (!selected) { return; }

            await LoadInfo(e);
        }

        private void DeviceStatusChanged(DeviceStatusChangedEventArgs e)
        {
            switch (e.Status)
            {
                // The last-will (Offline) message marks the device offline. Statuses other than Offline and
                // Online leave the text unchanged.
                case DeviceMqttMessageStatus.Offline:
                    // Texts come from resources so they follow the current language.
                    NetworkStatus = (string)Application.Current.FindResourceSafe("Status_Panel_NetworkType_Offline");
                    break;
                case DeviceMqttMessageStatus.Online:
                    NetworkStatus = (string)Application.Current.FindResourceSafe("Status_Panel_NetworkType_Online");
                    break;
            }
        }
        /// <summary>
        /// Wraps a load in a progress dialog and turns failures into a message box.
        /// </summary>
        private async Task LoadInfo(SelectedDeviceChangeEventArgs e)
        {
            ProgressDialog pd = default;
            string errorMessage = null;
            try
            {
                pd = Application.Current.ShowProgressDialog(null);
                if (e.DeviceType == DevTreeNodeType.Device)
                {
                    await LoadCloudDevInfo(e.OnlineStatus, e.Sn, e.Mac);
                }
                else if (e.DeviceType == DevTreeNodeType.LocalDevice)
                {
                    await LoadLocalDevInfo(e.Ver, e.Sn, e.Mac);
                }
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException is reported as a timeout; it is caught before the
                // general handler because it derives from Exception.
                errorMessage = (string)Application.Current.FindResourceSafe("Msg_Timeout");
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            finally
            {
                // The dialog closes on success and on failure, and any error message is shown only
                // after it closes.
                Application.Current.CloseDialog(pd);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Application.Current.ShowMainWindowsMessageBox(errorMessage, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }
        private async Task LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {
            this.ClearPanel();
            // Cloud online status comes from the passed flag, not from a device query.
            NetworkStatus = onlineStatus ? (string)Application.Current.FindResourceSafe("Status_Panel_NetworkType_Online") : (string)Application.Current.FindResourceSafe("Status_Panel_NetworkType_Offline");
            this.Sn = sn;
            this.Mac = mac;
            // The VPCAP switch is checked first, so it wins when both switches are on.
            if (GlobalHelper.Default.CheckSwitch("VPCAP_TRANS_SWITCH"))
            {
                TransmissionStatus = (string)Application.Current.FindResourceSafe("Dict_Net_Transmission");
            }
            else if (GlobalHelper.Default.CheckSwitch("VS1_TRANS_SWITCH"))
            {
                TransmissionStatus = (string)Application.Current.FindResourceSafe("Dict_Serial_Transmission");
            }
            else
            {
                TransmissionStatus = (string)Application.Current.FindResourceSafe("Dict_No_Transmission");
            }

            const uint timeouts = 5;
            // Command texts are looked up by name for "plcnet510" and rendered with ToCmd.
            string getVerCmd = ATCmdIndex.Get("get_ver", "plcnet510").ToCmd();
            string getMacCmd = ATCmdIndex.Get("get_mac", "plcnet510").ToCmd();
            string getNetmodeCmd = ATCmdIndex.Get("get_netmode", "plcnet510").ToCmd();
            // All three commands go in one cloud call with a 5-second timeout.
            var results = await deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(timeouts), encoding: null, new[] { getVerCmd, getMacCmd, getNetmodeCmd });

        }
        private async Task LoadLocalDevInfo(string ver, string sn, string mac)
        {
            ClearPanel();
            this.Ver = ver;
            this.Sn = sn;

            TextUtil.TryFriendlyMacAddress(mac, out var smac);
            this.Mac = smac;

            // Local devices show the placeholder for transmission mode.
            this.TransmissionStatus = "------";

            const uint timeouts = 5;

            string getNetStatCmd = ATCmdIndex.Get("get_cloudol", "plcnet510").ToCmd();
            (bool OperateSuccess, ATCommandResult Result, Exception) retNetStat = await deviceManager.TrySendSocketATCmdParse(sn, getNetStatCmd, TimeSpan.FromSeconds(timeouts), null, ATCommandResultType.All);
            // Only a successful Query result updates NetworkStatus; otherwise it keeps "------"
            // from ClearPanel.
            if (retNetStat.OperateSuccess && retNetStat.Result.Type == ATCommandResultType.Query)
            {
                // "0" maps to offline and "1" to online; any other value is shown raw, e.g. "2"
                // becomes "unknown<2>".
                if (retNetStat.Result.QueryResults[0].Equals("0"))
                {
                    NetworkStatus = (string)System.Windows.Application.Current.FindResourceSafe("Status_Panel_NetworkType_Offline");
                }
                else if (retNetStat.Result.QueryResults[0].Equals("1"))
                {
                    NetworkStatus = (string)System.Windows.Application.Current.FindResourceSafe("Status_Panel_NetworkType_Online");
                }
                else
                {
                    NetworkStatus = $"unknown<{retNetStat.Result.QueryResults[0]}>";
                }
            }

            // The mode query runs after the status query whatever that returned, each with its own
            // 5-second timeout, so a load can take about 10 seconds.
            string getNetmodeCmd = ATCmdIndex.Get("get_netmode", "plcnet510").ToCmd();
            (bool OperateSuccess, ATCommandResult Result, Exception) retNetMode = await deviceManager.TrySendSocketATCmdParse(sn, getNetmodeCmd, TimeSpan.FromSeconds(timeouts), null, ATCommandResultType.All);
            if (retNetMode.OperateSuccess && retNetMode.Result.Type == ATCommandResultType.Query)
            {
                // The first query value is shown as the network type without mapping.
                this.NetworkType = retNetMode.Result.QueryResults[0];
            }
        }
        /// <summary>
        /// Resetting all six fields keeps values from the previous device off screen when a query
        /// fails or returns nothing.
        /// </summary>
        private void ClearPanel()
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
