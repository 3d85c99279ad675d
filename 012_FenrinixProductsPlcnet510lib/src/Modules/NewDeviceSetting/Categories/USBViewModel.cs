/*
 * Shows a PLCNET510 device's USB status and export status in a settings panel, and lets the user
 * start an export or a USB pull-out on that device. Each refresh and command sends an AT command,
 * over the cloud for a Device tree node or over the local socket for a LocalDevice node, then maps
 * the returned codes to localized text. A background thread set up on the first Loaded call
 * re-reads the status every 15 seconds while the panel is active. Active, the commands and the
 * timer check the shared switch USBVIEWMODEL_REFRESH_SWITCH: the work runs only when SetSwitch
 * returns true, and CloseSwitch follows on the normal path.
 */
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Fenrinix.Products.Plcnet510lib.Internals;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo.Abstractions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using static CyroTo.UI.Wpf.ApplicationExtensions;
using CyroTo.UI.Wpf.Domain;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    internal class USBViewModel : BaseViewModel, ICategoryViewModel
    {
        /// <summary>
        /// Key passed to GlobalHelper SetSwitch, CloseSwitch and the timer, so that a timed
        /// refresh, Active and a user command do not run their device work together.
        /// </summary>
        const string USBVIEWMODEL_REFRESH_SWITCH = "PLCNET510_USBVIEWMODEL_REFRESH_SWITCH";
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;
        private string usbStatus;
        private string usbStatusDisplay;
        private string exportStatus;
        private string exportStatusDisplay;
        /// <summary>
        /// Text encoding passed with every set_usbexp and set_selfexitusb command.
        /// </summary>
        static Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// Set by Load and Active and cleared by Deactivate; the timer thread only refreshes while
        /// it is true.
        /// </summary>
        private bool actived = false;
        /// <summary>
        /// Makes Loaded start the timer thread only once per instance.
        /// </summary>
        private bool first = true;
        private CancellationTokenSource loadTimerCTS;
        private Thread loadTimer;
        /// <summary>
        /// Ticks of the last completed load. It starts at 0, so the first timer check after the
        /// initial 15-second sleep always sees an elapsed span above the interval.
        /// </summary>
        private long loadTick = 0;
        private TimeSpan loadIntervel = TimeSpan.FromSeconds(15);

        public USBViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }

        /// <summary>
        /// Raw USB code from the device. Setting it stores the code first, then updates
        /// UsbStatusDisplay through ConvertToUsbStatus, so a code the converter does not know
        /// throws after the raw field has already changed.
        /// </summary>
        public string UsbStatus
        {
            get => usbStatus; set
            {
                usbStatus = value;
                UsbStatusDisplay = ConvertToUsbStatus(value);
            }
        }

        /// <summary>
        /// Raw export code; works the same way as UsbStatus but uses ConvertToExportStatus.
        /// </summary>
        public string ExportStatus
        {
            get => exportStatus; set
            {
                exportStatus = value;
                ExportStatusDisplay = ConvertToExportStatus(value);
            }
        }

        public string UsbStatusDisplay { get => usbStatusDisplay; set => SetProperty(ref usbStatusDisplay, value); }
        public string ExportStatusDisplay { get => exportStatusDisplay; set => SetProperty(ref exportStatusDisplay, value); }

        /// <summary>
        /// Each get returns a new command object bound to the same handler.
        /// </summary>
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);

        public ICommand RefreshCommand => new AsyncCommand<object>(Read);

        public ICommand ExportCommand => new AsyncCommand<object>(Export);

        public ICommand PullCommand => new AsyncCommand<object>(Pull);

        /// <summary>
        /// Blocks the caller until Read finishes, then marks the panel active so the timer may
        /// refresh it.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
            actived = true;
        }

        /// <summary>
        /// Waits one second on a pool thread, loads the panel through Active, and then invokes fin
        /// on the UI dispatcher. fin is chained with ContinueWith, so it runs whether Active
        /// completed or threw. actived is set at once, before the delayed load runs.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                Active();
            }).ContinueWith(t => Application.Current.Invoke(fin));
            actived = true;
        }

        void ICategoryViewModel.Deactivate()
        {
            actived = false;
        }

        /// <summary>
        /// Called on each view Loaded event. The first call creates the cancellation source before
        /// the thread that reads it, then starts the timer.
        /// </summary>
        private void Loaded(object e)
        {
            if (first)
            {
                loadTimerCTS = new CancellationTokenSource();
                loadTimer = LoadTimerTask();
                first = false;
            }
        }

        /// <summary>
        /// Starts a thread that first sleeps one interval, then polls every 500 ms until cancelled.
        /// A refresh runs only when the current plugin is "Plcnet510", at least 15 s have passed
        /// since loadTick, the panel is active and the switch can be set. For example, with
        /// loadTick at 10:00:00 the next refresh starts in the first poll at or after 10:00:15.
        /// </summary>
        private Thread LoadTimerTask()
        {
            Thread thread = new Thread((object state) =>
            {
                USBViewModel vm = state as USBViewModel;
                Thread.Sleep(loadIntervel);
                while (!vm.loadTimerCTS.IsCancellationRequested)
                {
                    TimeSpan span = TimeSpan.FromTicks(DateTime.Now.Ticks - loadTick);
                    if (GlobalHelper.Default.GetCurrentPlugin().Equals("Plcnet510") && span >= loadIntervel)
                    {
                        if (actived)
                        {
                            if (GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH))
                            {
                                // ReadCore is called instead of Read because the switch is already
                                // set here; Read would fail its own SetSwitch and do nothing.
                                vm.ReadCore(null).GetAwaiter().GetResult();
                                GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
                            }
                        }
                    }
                    Thread.Sleep(500);
                }
            });
            thread.Start(this);
            return thread;
        }

        /// <summary>
        /// Resets both statuses to "0" first, so an offline device, or a node type other than
        /// Device or LocalDevice, is left showing "not present" and "not exported". A null isOnline
        /// is treated as online. tag must be a Dev for Device and a DiscoveredDevice for
        /// LocalDevice, or the cast throws.
        /// </summary>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            ClearPanel();
            if (isOnline.HasValue && !isOnline.Value)
                return;

            switch (devType)
            {
                case DevTreeNodeType.Device:
                    Dev cloudDev = (Dev)tag;
                    LoadCloudDevInfo(_sn, cloudDev.Mac);
                    break;

                case DevTreeNodeType.LocalDevice:
                    DiscoveredDevice localDev = (DiscoveredDevice)tag;
                    LoadLocalDevInfo(localDev.Ver, _sn, localDev.MAC);
                    break;
            }
        }

        private void ClearPanel()
        {
            UsbStatus = "0";
            ExportStatus = "0";
        }

        /// <summary>
        /// Loads the selected device's panel directly, without a progress dialog, and shows any
        /// exception through ShowWhenThrowError. If the switch is already held, the method returns
        /// without loading.
        /// </summary>
        private void Active()
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                if (!GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH))
                    return;
                Application.Current.ShowWhenThrowError(() => LoadPanel(_sn, devType, tag, isOnline));
                // Recording the load time holds off the timer for another full interval.
                loadTick = DateTime.Now.Ticks;
                GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
            }
        }

        /// <summary>
        /// Handler for RefreshCommand and the path used by Load. It returns without reading when
        /// the switch is already set.
        /// </summary>
        private async Task Read(object e)
        {
            if (!GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH))
                return;
            await ReadCore(e);
            GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
        }

        /// <summary>
        /// Does nothing while the "load" / "load_Dev" switch check reports true, or when no
        /// connectable device is selected. Otherwise it runs LoadPanel inside a progress dialog and
        /// records the time of the load.
        /// </summary>
        private async Task ReadCore(object e)
        {
            if (!GlobalHelper.Default.CheckSwitch("load", "load_Dev"))
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    await Application.Current.ShowProgressDialogTask(() =>
                    {
                        LoadPanel(_sn, devType, tag, isOnline);
                        return Task.CompletedTask;
                    }, null, null, null, true, GlobalHelper.Default.CheckSwitch("APP_ACTIVE"), false, 1000u);
                    loadTick = DateTime.Now.Ticks;
                }
            }
        }

        /// <summary>
        /// Sends set_usbexp with the argument "1" to the selected device, waits 3 seconds, then
        /// reads the status again so the panel shows the new export state. An offline device gets a
        /// message box and the switch is closed before returning. AT failures are turned into a
        /// friendly message and logged by the progress dialog's error callbacks.
        /// </summary>
        private async Task Export(object e)
        {
            if (!GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH))
                return;
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                if (isOnline.HasValue && !isOnline.Value)
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
                    return;
                }
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    // Verify has an empty body, so this call has no effect on the flow.
                    Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        Dev cloudDev = (Dev)tag;
                        await ExportCloudDevInfo(_sn, cloudDev.Mac);
                        await Task.Delay(3000);
                        await LoadCloudDevInfoAsync(_sn, cloudDev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        DiscoveredDevice localDev = (DiscoveredDevice)tag;
                        await ExportLocalDevInfo(_sn, localDev.MAC);
                        await Task.Delay(3000);
                        await LoadLocalDevInfoAsync(localDev.Ver, _sn, localDev.MAC);
                    }
                }, null, ex => ExceptionsHelper.GetFriendlyError(ex, 1), (ex, errorMessage) =>
                {
                    logger.Error($"Send AT command failed!{errorMessage}", ex, nameof(USBViewModel));
                }, true, true, false, 1000u);
            }
            // loadTick is updated even when no device was selected, which postpones the next timed
            // refresh by a full interval.
            loadTick = DateTime.Now.Ticks;
            GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
        }

        /// <summary>
        /// Same flow as Export, but sends set_selfexitusb with the argument "1" before the 3-second
        /// wait and the status re-read.
        /// </summary>
        private async Task Pull(object e)
        {
            if (!GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH))
                return;
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                if (isOnline.HasValue && !isOnline.Value)
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
                    return;
                }
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        Dev cloudDev = (Dev)tag;
                        await PullCloudDevInfo(_sn, cloudDev.Mac);
                        await Task.Delay(3000);
                        await LoadCloudDevInfoAsync(_sn, cloudDev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        DiscoveredDevice localDev = (DiscoveredDevice)tag;
                        await PullLocalDevInfo(_sn, localDev.MAC);
                        await Task.Delay(3000);
                        await LoadLocalDevInfoAsync(localDev.Ver, _sn, localDev.MAC);
                    }
                }, null, ex => ExceptionsHelper.GetFriendlyError(ex, 1), (ex, errorMessage) =>
                {
                    logger.Error($"Send AT command failed!{errorMessage}", ex, nameof(USBViewModel));
                }, true, true, false, 1000u);
            }
            loadTick = DateTime.Now.Ticks;
            GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
        }

        /// <summary>
        /// Synchronous cloud read, used from LoadPanel. It blocks on get_usbexpstat with a 5-second
        /// timeout. MatchResult picks the reply for that command, and its first two query values
        /// become the USB code and the export code. The two codes are set in that order, so a bad
        /// USB code throws before ExportStatus changes.
        /// </summary>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            string getUsbexpstat = ATCmdIndex.Get("get_usbexpstat", "plcnet510").ToCmd();
            var results = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, getUsbexpstat).ConfigureAwait(false).GetAwaiter().GetResult();
            var commandResult = results.MatchResult(getUsbexpstat, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "usbexpstat"), "get usbexpstat");
            UsbStatus = commandResult.QueryResults[0];
            ExportStatus = commandResult.QueryResults[1];
        }

        /// <summary>
        /// Awaitable form of LoadCloudDevInfo, used after Export and Pull inside their async
        /// progress work.
        /// </summary>
        private async Task LoadCloudDevInfoAsync(string sn, string mac)
        {
            string getUsbexpstat = ATCmdIndex.Get("get_usbexpstat", "plcnet510").ToCmd();
            var results = await deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, getUsbexpstat);
            var commandResult = results.MatchResult(getUsbexpstat, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "usbexpstat"), "get usbexpstat");
            UsbStatus = commandResult.QueryResults[0];
            ExportStatus = commandResult.QueryResults[1];
        }

        /// <summary>
        /// Local-socket version of LoadCloudDevInfo. It blocks on SendSocketJsonATCmds; ver and mac
        /// are accepted but not used.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            string getUsbexpstat = ATCmdIndex.Get("get_usbexpstat", "plcnet510").ToCmd();
            var results = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, getUsbexpstat).ConfigureAwait(false).GetAwaiter().GetResult();
            var commandResult = results.MatchResult(getUsbexpstat, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "usbexpstat"), "get usbexpstat");
            UsbStatus = commandResult.QueryResults[0];
            ExportStatus = commandResult.QueryResults[1];
        }

        /// <summary>
        /// Awaitable local read used after Export and Pull.
        /// </summary>
        private async Task LoadLocalDevInfoAsync(string ver, string sn, string mac)
        {
            string getUsbexpstat = ATCmdIndex.Get("get_usbexpstat", "plcnet510").ToCmd();
            var results = await deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, getUsbexpstat);
            var commandResult = results.MatchResult(getUsbexpstat, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "usbexpstat"), "get usbexpstat");
            UsbStatus = commandResult.QueryResults[0];
            ExportStatus = commandResult.QueryResults[1];
        }

        private void Verify()
        {
        }

        /// <summary>
        /// Sends set_usbexp with "1" over the cloud; ATCommandResultType.OK is the reply type
        /// expected from the parse.
        /// </summary>
        private async Task ExportCloudDevInfo(string sn, string mac)
        {
            string cmd = ATCmdIndex.Get("set_usbexp", "plcnet510").ToCmd("1");
            await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Sends set_usbexp with "1" over the local socket connection.
        /// </summary>
        private async Task ExportLocalDevInfo(string sn, string mac)
        {
            string cmd = ATCmdIndex.Get("set_usbexp", "plcnet510").ToCmd("1");
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Sends set_selfexitusb with "1" over the cloud connection.
        /// </summary>
        private async Task PullCloudDevInfo(string sn, string mac)
        {
            string cmd = ATCmdIndex.Get("set_selfexitusb", "plcnet510").ToCmd("1");
            await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Sends set_selfexitusb with "1" over the local socket connection.
        /// </summary>
        private async Task PullLocalDevInfo(string sn, string mac)
        {
            string cmd = ATCmdIndex.Get("set_selfexitusb", "plcnet510").ToCmd("1");
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Maps "0" and "1" to localized resource strings. Any other value, including null, throws
        /// NotSupportedException.
        /// </summary>
        private string ConvertToUsbStatus(string usbStatus)
        {
            switch (usbStatus)
            {
                case "0":
                    return Application.Current.FindResourceSafe<string>("Setting_Panel_Usb_Status_NotPresent");
                case "1":
                    return Application.Current.FindResourceSafe<string>("Setting_Panel_Usb_Status_Plugged_In");
                default:
                    throw new NotSupportedException("510 not supported usb status " + usbStatus);
            }
        }

        /// <summary>
        /// Maps export codes "0" through "5" to localized strings. Any other value, including null,
        /// throws NotSupportedException.
        /// </summary>
        private string ConvertToExportStatus(string usbStatus)
        {
            switch (usbStatus)
            {
                case "0":
                    return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_NotExported");
                case "1":
                    return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_Exporting");
                case "2":
                    return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_Exported");
                case "3":
                    return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_FullyStored");
                case "4":
                    return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_Unplugging");
                case "5":
                    return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_UnpluggingFailed");
                default:
                    throw new NotSupportedException("510 not supported usb status " + usbStatus);
            }
        }

        /// <summary>
        /// Rebuilds both display strings from the stored raw codes in the new language. Each call
        /// is wrapped in TryDo, and the USB status and export status are handled separately.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            MethodExtensions.TryDo(() => UsbStatusDisplay = ConvertToUsbStatus(usbStatus));
            MethodExtensions.TryDo(() => ExportStatusDisplay = ConvertToExportStatus(exportStatus));
            base.OnChangeLang(e);
        }

        #region IDisposable Support

        /// <summary>
        /// Cancels the timer's token, so the polling loop ends at its next check, at most about 500
        /// ms later unless it is inside a refresh. The thread itself is not joined.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    loadTimerCTS?.Cancel();
                    loadTimerCTS?.Dispose();
                }
                disposedValue = true;
            }
        }

        #endregion IDisposable Support
    }
}
