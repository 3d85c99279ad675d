/*
 * Shows a device's USB presence and export state and lets the user start an export or a USB pull.
 * A status read sends one status AT command to the device selected in the app, and its first two
 * query results become UsbStatus and ExportStatus. A cloud device node goes through the
 * deviceManager cloud send methods, and a local device node goes through the socket JSON ones.
 * Manual refresh, export, pull, activation and a background polling thread all guard their device
 * work with the same named global switch, so a path that cannot set it gives up. loadTick records
 * the last finished read, and the poll reads again only after 15 seconds without one.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CyroTo.Abstractions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet310lib.Internals;
using Fenrinix.Products.Plcnet310lib.Modules.Categories;
using Mvvm = CyroTo.UI.Wpf.Mvvm;
using Domain = CyroTo.UI.Wpf.Domain;
using Threads = System.Threading.Tasks;

namespace Fenrinix.Products.Plcnet310lib.Modules.NewDeviceSetting.Categories
{
    internal class USBViewModel : BaseViewModel, ICategoryViewModel
    {
        /// <summary>
        /// Name of the global switch taken by every path here that reads or writes the device; a
        /// false result from SetSwitch makes the caller return, or makes the poll skip that round.
        /// </summary>
        private const string USBVIEWMODEL_REFRESH_SWITCH = "PLCNET310_USBVIEWMODEL_REFRESH_SWITCH";

        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;

        private string usbStatus;
        private string usbStatusDisplay;

        private string exportStatus;
        private string exportStatusDisplay;

        /// <summary>
        /// Set true by Load and Active and false by Deactivate; the polling thread reads only while
        /// it is true.
        /// </summary>
        private bool actived;
        /// <summary>
        /// Lets Loaded start the polling thread once per instance, even when the view raises Loaded
        /// again.
        /// </summary>
        private bool first = true;

        /// <summary>
        /// Created in Loaded and cancelled in Dispose; only the polling loop checks it.
        /// </summary>
        private CancellationTokenSource loadTimerCTS;
        /// <summary>
        /// Used both as the poll's first sleep and as the minimum gap between a finished read and
        /// the next polled one.
        /// </summary>
        private readonly TimeSpan loadIntervel = TimeSpan.FromSeconds(15);
        private static readonly Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// DateTime.Now.Ticks of the last completed read, export or pull. It stays 0 until then, so
        /// the first poll check sees a span of the whole current date and reads at once.
        /// </summary>
        private long loadTick;
        private Thread loadTimer;

        public USBViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }

        /// <summary>
        /// The setter stores the raw code and then converts it; an unknown code throws
        /// NotSupportedException from the setter after the raw field already holds it.
        /// </summary>
        public string UsbStatus
        {
            get => usbStatus;
            set
            {
                usbStatus = value;
                UsbStatusDisplay = ConvertToUsbStatus(value);
            }
        }

        public string ExportStatus
        {
            get => exportStatus;
            set
            {
                exportStatus = value;
                ExportStatusDisplay = ConvertToExportStatus(value);
            }
        }

        /// <summary>
        /// Only the display properties raise change notification through SetProperty; views bind to
        /// these texts, not to the raw codes.
        /// </summary>
        public string UsbStatusDisplay
        {
            get => usbStatusDisplay;
            set => SetProperty(ref usbStatusDisplay, value);
        }

        public string ExportStatusDisplay
        {
            get => exportStatusDisplay;
            set => SetProperty(ref exportStatusDisplay, value);
        }

        /// <summary>
        /// Each get of a command property builds a new command object.
        /// </summary>
        public System.Windows.Input.ICommand LoadedCommand => new Domain.AnotherCommandImplementation(Loaded);

        public System.Windows.Input.ICommand RefreshCommand => new AsyncAwaitBestPractices.MVVM.AsyncCommand<object>(Read);
        public System.Windows.Input.ICommand ExportCommand => new AsyncAwaitBestPractices.MVVM.AsyncCommand<object>(Export);
        public System.Windows.Input.ICommand PullCommand => new AsyncAwaitBestPractices.MVVM.AsyncCommand<object>(Pull);

        #region ICategoryViewModel
        /// <summary>
        /// Blocks on the switch-guarded Read before marking the category active. If another path
        /// holds the switch, nothing is read, but actived still becomes true.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
            this.actived = true;
        }

        /// <summary>
        /// actived is set at once on the calling thread, while the read runs on a worker after a
        /// 1-second delay. ContinueWith then invokes fin on the UI dispatcher whether Active
        /// finished normally or threw.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Threads.Task.Run(() =>
            {
                Threads.Task.Delay(1000).Wait();
                Active();
            })
            .ContinueWith(t => Application.Current.Invoke(fin));

            this.actived = true;
        }

        void ICategoryViewModel.Deactivate()
        {
            this.actived = false;
        }
        #endregion

        /// <summary>
        /// Starts the polling thread on the first Loaded only; later Loaded events leave the
        /// running thread as it is.
        /// </summary>
        private void Loaded(object e)
        {
            if (this.first)
            {
                this.loadTimerCTS = new CancellationTokenSource();
                this.loadTimer = this.LoadTimerTask();
                this.first = false;
            }
        }

        /// <summary>
        /// The thread receives this instance as its state and first sleeps 15 seconds, then checks
        /// every 500 ms. SetSwitch is last in the condition chain, so the switch is only taken when
        /// the plugin, elapsed time and active checks have already passed, and it is closed right
        /// after the read. It calls ReadCore, not Read, because the switch is already held here.
        /// Example: with a read finishing at T, checks at T+14.5 s skip and the check at or after
        /// T+15 s reads.
        /// </summary>
        private Thread LoadTimerTask()
        {
            var t = new Thread(new ParameterizedThreadStart((state) =>
            {
                var vm = state as USBViewModel;

                Thread.Sleep(this.loadIntervel);
                while (this.loadTimerCTS.IsCancellationRequested == false)
                {
                    // Elapsed time since the last finished read, compared against loadIntervel
                    // below.
                    var span = TimeSpan.FromTicks(DateTime.Now.Ticks - this.loadTick);
                    if (CyroTo.UI.GlobalHelper.Default.GetCurrentPlugin().Equals("Plcnet310") == true
                        && span >= this.loadIntervel && this.actived == true
                        && CyroTo.UI.GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH) == true)
                    {
                        vm.ReadCore(null).GetAwaiter().GetResult();
                        CyroTo.UI.GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
                    }

                    Thread.Sleep(500);
                }
            }));
            t.Start(this);

            return t;
        }

        /// <summary>
        /// Clears first, so an offline device (isOnline explicitly false) shows the "0" codes
        /// instead of stale values; a null isOnline is treated as reachable. The tag cast follows
        /// the node type, and any other node type leaves the cleared values.
        /// </summary>
        private void LoadPanel(string _sn, Mvvm.Models.DevTreeNodeType devType, object tag, bool? isOnline)
        {
            this.ClearPanel();

            if (isOnline.HasValue == true && isOnline.Value == false)
                return;

            if (devType == Mvvm.Models.DevTreeNodeType.Device)
            {
                var cloudDev = (Dev)tag;

                this.LoadCloudDevInfo(_sn, cloudDev.Mac);
            }
            else if (devType == Mvvm.Models.DevTreeNodeType.LocalDevice)
            {
                var _dev = (DiscoveredDevice)tag;

                this.LoadLocalDevInfo(_dev.Ver, _sn, _dev.MAC);
            }
        }

        /// <summary>
        /// "0" maps to the not-present and not-exported texts in the converters below.
        /// </summary>
        private void ClearPanel()
        {
            this.UsbStatus = "0";
            this.ExportStatus = "0";
        }

        /// <summary>
        /// Runs on the worker started by ICategoryViewModel.Active. Unlike ReadCore it shows no
        /// progress dialog, and errors are surfaced through ShowWhenThrowError. loadTick is updated
        /// only when a connectable device was selected and the switch was taken.
        /// </summary>
        private void Active()
        {
            string _sn = default(string);
            Mvvm.Models.DevTreeNodeType devType = default(Mvvm.Models.DevTreeNodeType);
            object tag = default(object);
            bool? isOnline = default(bool?);

            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _, out _sn, out devType, out tag, out isOnline) == true)
            {
                if (CyroTo.UI.GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH) == false)
                    return;

                Application.Current.ShowWhenThrowError(() =>
                {
                    this.LoadPanel(_sn, devType, tag, isOnline);

                });

                this.loadTick = DateTime.Now.Ticks;

                CyroTo.UI.GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
            }
        }

        /// <summary>
        /// Switch-guarded wrapper around ReadCore, used by RefreshCommand and Load.
        /// </summary>
        private async Task Read(object e)
        {
            if (CyroTo.UI.GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH) == false)
                return;

            await this.ReadCore(e);

            CyroTo.UI.GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
        }

        /// <summary>
        /// Returns without reading when the "load" or "load_Dev" switch check succeeds, or when no
        /// connectable device is selected. loadTick stays unchanged on those early returns, so each
        /// later poll tick, every 500 ms, tries again.
        /// </summary>
        private async Task ReadCore(object e)
        {
            if (CyroTo.UI.GlobalHelper.Default.CheckSwitch("load", "load_Dev"))
                return;

            string _sn = default(string);
            Mvvm.Models.DevTreeNodeType devType = default(Mvvm.Models.DevTreeNodeType);
            object tag = default(object);
            bool? isOnline = default(bool?);

            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out _sn, out devType, out tag, out isOnline))
                return;

            // LoadPanel is synchronous, so the callback returns a completed task; the APP_ACTIVE
            // switch state is passed through as one of the dialog options.
            await Application.Current.ShowProgressDialogTask(() =>
            {
                this.LoadPanel(_sn, devType, tag, isOnline);

                return Threads.Task.CompletedTask;

            }, null, null, null, true, CyroTo.UI.GlobalHelper.Default.CheckSwitch("APP_ACTIVE"), false);

            this.loadTick = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Takes the switch, checks that the selected device is not explicitly offline, then sends
        /// the export command and re-reads the status inside a progress dialog. When no connectable
        /// device is selected, the body is skipped, but loadTick is still updated and the switch is
        /// closed at the end.
        /// </summary>
        private async Task Export(object e)
        {
            if (CyroTo.UI.GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH) == false)
                return;

            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _, out string _sn, out var devType, out object tag, out bool? isOnline) == true)
            {
                if (isOnline == false)
                {
                    Application.Current.ShowMainWindowsMessageBox(
                        (string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"),
                        "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    // The offline branch returns before the final CloseSwitch, so it has to
                    // release the switch itself.
                    CyroTo.UI.GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
                    return;
                }

                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    this.Verify();

                    if (devType == Mvvm.Models.DevTreeNodeType.Device)
                    {
                        var cloudDev = (Dev)tag;

                        await this.ExportCloudDevInfo(_sn, cloudDev.Mac);
                        // Puts 3 seconds between the set command and the status re-read instead of
                        // querying immediately.
                        await Threads.Task.Delay(3000);
                        await this.LoadCloudDevInfoAsync(_sn, cloudDev.Mac);
                    }
                    else if (devType == Mvvm.Models.DevTreeNodeType.LocalDevice)
                    {
                        var _dev = (DiscoveredDevice)tag;

                        await this.ExportLocalDevInfo(_sn, _dev.MAC);
                        await Threads.Task.Delay(3000);
                        await this.LoadLocalDevInfoAsync(_dev.Ver, _sn, _dev.MAC);
                    }
                }, null, ex => ExceptionsHelper.GetFriendlyError(ex, 1), (ex, successOrErrorMessage) =>
                {
                    this.logger.Error("Send AT command failed!" + successOrErrorMessage, ex, GetType().Name);
                }, true, true, false);
            }

            this.loadTick = DateTime.Now.Ticks;

            CyroTo.UI.GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
        }

        /// <summary>
        /// Follows the same steps as Export, but sends the set_selfexitusb command instead of
        /// set_usbexp, then waits 3 seconds and re-reads the status.
        /// </summary>
        private async Task Pull(object e)
        {
            if (CyroTo.UI.GlobalHelper.Default.SetSwitch(USBVIEWMODEL_REFRESH_SWITCH) == false)
                return;

            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _, out string _sn, out var devType, out object tag, out bool? isOnline) == true)
            {
                if (isOnline == false)
                {
                    Application.Current.ShowMainWindowsMessageBox(
                        (string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"),
                        "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    // Releases the switch before the early return, since the CloseSwitch at the
                    // end is not reached on this path.
                    CyroTo.UI.GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
                    return;
                }

                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    this.Verify();

                    if (devType == Mvvm.Models.DevTreeNodeType.Device)
                    {
                        var cloudDev = (Dev)tag;

                        await this.PullCloudDevInfo(_sn, cloudDev.Mac);
                        await Threads.Task.Delay(3000);
                        await this.LoadCloudDevInfoAsync(_sn, cloudDev.Mac);
                    }
                    else if (devType == Mvvm.Models.DevTreeNodeType.LocalDevice)
                    {
                        var _dev = (DiscoveredDevice)tag;

                        await this.PullLocalDevInfo(_sn, _dev.MAC);
                        await Threads.Task.Delay(3000);
                        await this.LoadLocalDevInfoAsync(_dev.Ver, _sn, _dev.MAC);
                    }
                }, null, ex => ExceptionsHelper.GetFriendlyError(ex, 1), (ex, successOrErrorMessage) =>
                {
                    this.logger.Error("Send AT command failed!" + successOrErrorMessage, ex, GetType().Name);
                }, true, true, false);
            }

            this.loadTick = DateTime.Now.Ticks;

            CyroTo.UI.GlobalHelper.Default.CloseSwitch(USBVIEWMODEL_REFRESH_SWITCH);
        }

        #region Common
        /// <summary>
        /// Blocking form, used by LoadPanel from synchronous callbacks. MatchResult takes the
        /// formatted not-found message for the "usbexpstat" result. Example: query results ["1",
        /// "2"] set the plugged-in and exported texts. If the first setter throws, ExportStatus is
        /// not updated.
        /// </summary>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            var getUsbexpstat = ATCmdIndex.Get("get_usbexpstat", "plcnet310").ToCmd();

            var r = this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), cmds: getUsbexpstat)
                                             .ConfigureAwait(false).GetAwaiter().GetResult()
                                 .MatchResult(getUsbexpstat,
                                              string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "usbexpstat"),
                                              "get usbexpstat");

            this.UsbStatus = r.QueryResults[0];
            this.ExportStatus = r.QueryResults[1];
        }

        /// <summary>
        /// Awaited form, used by Export and Pull after their set command and delay; it writes the
        /// same two fields as the blocking form.
        /// </summary>
        private async Task LoadCloudDevInfoAsync(string sn, string mac)
        {
            var getUsbexpstat = ATCmdIndex.Get("get_usbexpstat", "plcnet310").ToCmd();

            var r = (await this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), cmds: getUsbexpstat))
                                         .MatchResult(getUsbexpstat,
                                              string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "usbexpstat"),
                                              "get usbexpstat");

            this.UsbStatus = r.QueryResults[0];
            this.ExportStatus = r.QueryResults[1];
        }

        /// <summary>
        /// Same status query as the cloud form, sent by serial number over the socket JSON path
        /// with a 5-second timeout.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var getUsbexpstat = ATCmdIndex.Get("get_usbexpstat", "plcnet310").ToCmd();

            var r = this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), cmds: getUsbexpstat)
                                                  .ConfigureAwait(false).GetAwaiter().GetResult()
                                      .MatchResult(getUsbexpstat,
                                              string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "usbexpstat"),
                                              "get usbexpstat");

            this.UsbStatus = r.QueryResults[0];
            this.ExportStatus = r.QueryResults[1];
        }

        /// <summary>
        /// Awaited socket JSON form for Export and Pull on local device nodes.
        /// </summary>
        private async Task LoadLocalDevInfoAsync(string ver, string sn, string mac)
        {
            var getUsbexpstat = ATCmdIndex.Get("get_usbexpstat", "plcnet310").ToCmd();

            var r = (await this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), cmds: getUsbexpstat))
                                            .MatchResult(getUsbexpstat,
                                              string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "usbexpstat"),
                                              "get usbexpstat");

            this.UsbStatus = r.QueryResults[0];
            this.ExportStatus = r.QueryResults[1];
        }

        private void Verify()
        {

        }
        #endregion

        #region Export
        /// <summary>
        /// Sends set_usbexp with argument "1", a 5-second timeout and UTF-8 encoding. Any exception
        /// propagates to the progress dialog's error handler in Export.
        /// </summary>
        private async Task ExportCloudDevInfo(string sn, string mac)
        {
            var setUsbexpCmd = ATCmdIndex.Get("set_usbexp", "plcnet310").ToCmd("1");
            await this.deviceManager.SendCloudATCmdParse(sn, setUsbexpCmd, TimeSpan.FromSeconds(5), encoding);
        }

        /// <summary>
        /// Local-node counterpart of the cloud export, sent through SendSocketJsonATCmdParse.
        /// </summary>
        private async Task ExportLocalDevInfo(string sn, string mac)
        {
            var setUsbexpCmd = ATCmdIndex.Get("set_usbexp", "plcnet310").ToCmd("1");
            await this.deviceManager.SendSocketJsonATCmdParse(sn, setUsbexpCmd, TimeSpan.FromSeconds(5), encoding);
        }
        #endregion

        #region Pull
        /// <summary>
        /// Sends set_selfexitusb with argument "1" over the cloud path, with the same timeout and
        /// encoding as the export command.
        /// </summary>
        private async Task PullCloudDevInfo(string sn, string mac)
        {
            var setUsbexpCmd = ATCmdIndex.Get("set_selfexitusb", "plcnet310").ToCmd("1");
            await this.deviceManager.SendCloudATCmdParse(sn, setUsbexpCmd, TimeSpan.FromSeconds(5), encoding);
        }

        /// <summary>
        /// Local-node counterpart of the cloud pull, sent through SendSocketJsonATCmdParse.
        /// </summary>
        private async Task PullLocalDevInfo(string sn, string mac)
        {
            var setUsbexpCmd = ATCmdIndex.Get("set_selfexitusb", "plcnet310").ToCmd("1");
            await this.deviceManager.SendSocketJsonATCmdParse(sn, setUsbexpCmd, TimeSpan.FromSeconds(5), encoding);
        }
        #endregion

        #region Convert
        /// <summary>
        /// Maps "0" and "1" to localized resource texts. Any other value, including null, throws
        /// NotSupportedException.
        /// </summary>
        private string ConvertToUsbStatus(string usbStatus)
        {
            switch (usbStatus)
            {
                case "0": return Application.Current.FindResourceSafe<string>("Setting_Panel_Usb_Status_NotPresent");
                case "1": return Application.Current.FindResourceSafe<string>("Setting_Panel_Usb_Status_Plugged_In");
                default:
                    throw new NotSupportedException($"310 not supported usb status {usbStatus}");
            }
        }

        /// <summary>
        /// Accepts codes "0" through "5", each mapped to its own localized text; for example "3"
        /// gives the fully-stored text. Anything else throws.
        /// </summary>
        private string ConvertToExportStatus(string usbStatus)
        {
            switch (usbStatus)
            {
                case "0": return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_NotExported");
                case "1": return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_Exporting");
                case "2": return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_Exported");
                case "3": return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_FullyStored");
                case "4": return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_Unplugging");
                case "5": return Application.Current.FindResourceSafe<string>("Setting_Panel_Export_Status_UnpluggingFailed");
                default:
                    throw new NotSupportedException($"310 not supported usb status {usbStatus}");
            }
        }

        /// <summary>
        /// Rebuilds both display texts from the stored raw codes with the newly selected language,
        /// without querying the device. Each conversion is wrapped in its own TryDo, and before the
        /// first read both raw fields are still null, which the converters reject.
        /// </summary>
        protected override void OnChangeLang(CyroTo.UI.Events.SettingChangedEventArgs e)
        {
            CyroTo.Utils.MethodExtensions.TryDo(() => this.UsbStatusDisplay = this.ConvertToUsbStatus(this.usbStatus));
            CyroTo.Utils.MethodExtensions.TryDo(() => this.ExportStatusDisplay = this.ConvertToExportStatus(this.exportStatus));

            base.OnChangeLang(e);
        }
        #endregion

        #region IDispose
        /// <summary>
        /// Cancelling the token makes the polling loop exit at its next check, within about 500 ms
        /// or after its initial 15-second sleep. If Loaded never ran, the token is null and nothing
        /// is cancelled.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.loadTimerCTS?.Cancel();
                    this.loadTimerCTS?.Dispose();
                }

                this.disposedValue = true;
            }
        }
        #endregion
    }
}
