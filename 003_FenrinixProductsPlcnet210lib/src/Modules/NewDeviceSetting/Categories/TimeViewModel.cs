/*
 * Reads, edits and writes three time-related settings of a device (a time zone, an NTP host and a
 * search key) and can send it a reboot or reset command. Every command, panel activation, export
 * and import first asks the application for the currently selected device. It then branches on the
 * tree node type: a Device goes through the cloud send methods, and a LocalDevice goes through the
 * socket JSON send methods. LoadPanel fills the shared zone, nTPHost and searchKey fields from the
 * device. Verify checks those fields, and the write methods then send them, so Verify has to run
 * before any write. Zones holds the selectable time-zone list, and ChangeLang refreshes its
 * localized captions.
 */
using Autofac;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Fenrinix.Products.Plcnet210lib.Internals;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// 时间管理
    /// </summary>
    class TimeViewModel : BaseViewModel, ICategoryViewModel,IChangeLang, IExportable
    {
        /// <summary>
        /// Only this dependency is null-checked in the constructor, and every read, write, reboot
        /// and reset goes through it.
        /// </summary>
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;

        /// <summary>
        /// Backing fields shared by LoadPanel, Verify, the write methods and Export, so a value
        /// loaded from the device is exactly what a later write sends back unless the user edits
        /// it.
        /// </summary>
        private string zone;
        private string nTPHost;
        /// <summary>
        /// Readonly and set to true, so Verify always runs the host and range checks, and the write
        /// methods send nTPHost together with uPTM.
        /// </summary>
        private readonly bool autoEnable = true;
        /// <summary>
        /// Held as a string and range-checked by Verify as an integer from 1 to 86400; "3600"
        /// parses to 3600, which is inside that range.
        /// </summary>
        private readonly string uPTM = "3600";
        /// <summary>
        /// The same literal is restored by ClearPanel and by Verify when the field is empty, so the
        /// search key is never sent empty.
        /// </summary>
        private string searchKey = "www.FENRINIX.cn";

        /// <summary>
        /// Filled once by LoadZones in the constructor; each item pairs a zone identifier (Id) with
        /// a localized caption.
        /// </summary>
        public ObservableCollection<ComboxItemViewModel<string>> Zones { get; set; } = new ObservableCollection<ComboxItemViewModel<string>>();

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="deviceManager"></param>
        public TimeViewModel(IDeviceManager deviceManager,ISimpleLogger logger)
        {
            // LoadZones runs here so the list is populated before any view binds to Zones.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException("deviceManager");
            this.logger = logger;
            LoadZones();
        }

        /// <summary>
        /// Holds a zone Id from Zones, read from the device by LoadPanel; Verify rejects it when
        /// null or empty.
        /// </summary>
        public string Zone
        {
            get => zone;
            set => SetProperty(ref zone, value);
        }

        /// <summary>
        /// Exposes the fixed readonly flag; there is no setter, so the view cannot change which
        /// branch the write methods take.
        /// </summary>
        public bool AutoEnable
        {
            get => autoEnable;
        }

        /// <summary>
        /// Rejected by Verify when empty or when it starts or ends with whitespace.
        /// </summary>
        public string NTPHost
        {
            get => nTPHost;
            set => SetProperty(ref nTPHost, value);
        }

        /// <summary>
        /// Read-only; no path in this class changes it from "3600".
        /// </summary>
        public string UPTM
        {
            get => uPTM;
        }

        /// <summary>
        /// Loaded from the device, reset by ClearPanel, and replaced with the default by Verify
        /// when empty.
        /// </summary>
        public string SearchKey
        {
            get => searchKey;
            set => SetProperty(ref searchKey, value);
        }
        #region Command Properties
        /// <summary>
        /// Each command wraps one private async method, and each of those methods begins by
        /// resolving the selected device; when that lookup fails, the method does nothing.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);
        public ICommand WriteCommand => new AsyncCommand<object>(Write);
        public ICommand RebootCommand => new AsyncCommand<object>(Reboot);
        public ICommand ResetCommand => new AsyncCommand<object>(Reset);
        #endregion

        #region ICategoryViewModel Implementation
        /// <summary>
        /// Reuses Read, so loading the category goes through the same device lookup and progress
        /// dialog as the Read button.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // Blocks the caller until the read finishes, so callers run it off the UI thread, which
            // Read's progress dialog needs. The three flags are not used here.
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The panel reload starts on a worker thread one second after activation, and the callback
        /// fin is then handed back to the UI.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                // Blocks the worker thread, not the UI thread, for the one-second delay before
                // Active queries the device.
                Task.Delay(1000).Wait();
                Active();

            }).ContinueWith(t =>
            {
                // ContinueWith has no continuation options here, so fin is marshalled to the
                // application dispatcher whether Active finished normally or threw.
                Application.Current.Invoke(fin);
            });
        }

        void ICategoryViewModel.Deactivate()
        { }
        #endregion

        /// <summary>
        /// UTF-8 is the encoding passed to every parsed AT send in this class (write, reboot and
        /// reset).
        /// </summary>
        private static Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// 加载面板
        /// </summary>
        /// <param name="_sn">设备SN</param>
        /// <param name="devType">设备类型</param>
        /// <param name="tag">设备</param>
        /// <param name="isOnline">是否在线</param>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            // Clearing first means that an offline device, or a node type that is neither Device
            // nor LocalDevice, leaves the fields at their empty or default values instead of
            // showing the previous device's values.
            ClearPanel();

            // Only an explicit false counts as offline; a null isOnline falls through and the
            // device is queried.
            if (isOnline.HasValue && isOnline.Value == false)
            {
                //离线
                return;
            }

            if (devType == DevTreeNodeType.Device)
            {
                // The tag type must match the node type: Device nodes carry a Dev, and LocalDevice
                // nodes carry a DiscoveredDevice; any other tag fails the cast.
                Dev dev = (Dev)tag;
                LoadCloudDevInfo(_sn, dev.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                DiscoveredDevice device = (DiscoveredDevice)tag;
                LoadLocalDevInfo(device.Ver, _sn, device.MAC);
            }
        }

        /// <summary>
        /// Resets the three editable settings to their blank state; Zone and NTPHost go empty, so
        /// Verify rejects them until real values are loaded or entered.
        /// </summary>
        private void ClearPanel()
        {
            Zone = "";
            NTPHost = "";
            SearchKey = "www.FENRINIX.cn";
        }

        /// <summary>
        /// Same device lookup and LoadPanel call as Read, but run through ShowWhenThrowError rather
        /// than inside a progress dialog; this is the path used by panel activation.
        /// </summary>
        private void Active()
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var e, out var _sn, out var devType, out var tag, out var isOnline))
            {
                Application.Current.ShowWhenThrowError(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                });
            }
        }

        /// <summary>
        /// LoadPanel is synchronous and blocks on the device round trip, so the delegate does all
        /// its work before returning an already completed task.
        /// </summary>
        private async Task Read(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var error, out var _sn, out var devType, out var tag, out var isOnline))
            {
                await Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                });
            }
        }

        /// <summary>
        /// Refuses to send to an explicitly offline device before any dialog opens. Validation and
        /// the sends then run inside the progress dialog.
        /// </summary>
        private async Task Write(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var error, out var _sn, out var devType, out var tag, out var isOnline))
            {
                if (isOnline.HasValue && isOnline.Value == false)
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online").ToString());
                    return;
                }

                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    // Verify runs inside the dialog delegate, so a validation failure goes through
                    // the same error formatter and logging callback as a failed AT send, and
                    // nothing is sent.
                    Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        Dev dev = (Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        DiscoveredDevice device = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, device.MAC);
                    }

                }, null, (ex) => ExceptionsHelper.GetFriendlyError(ex, 1), (ex, errorMessage) =>
                {
                    // The error text from the formatter is appended to the fixed log prefix, and
                    // the original exception is passed along.
                    logger.Error("Send AT command failed!" + errorMessage, ex, "TimeViewModel");
                });
            }
        }

        /// <summary>
        /// Builds a confirmation message, blocks remote devices that are in the middle of
        /// transmission, asks the user, and only then sends the reboot command of the matching
        /// path.
        /// </summary>
        private async Task Reboot(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var error, out var _sn, out var devType, out var tag, out var isOnline))
            {

                StringBuilder sb = new StringBuilder();
                // The first line of the confirmation text is the reboot prompt; a note for remote
                // or local devices is added below it.
                sb.AppendFormat("{0}", Application.Current.FindResourceSafe("Setting_Panel_Time_Confirm_Reboot"));
                sb.AppendLine();
                // The offline check comes after the prompt text is started but before any dialog,
                // so an offline device only sees the must-be-online message.
                if (isOnline.HasValue && isOnline.Value == false)
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online").ToString());
                    return;
                }

                // Because explicit false has already returned, HasValue here means isOnline is
                // true; null is treated as the local case in the else branch.
                if (isOnline.HasValue)
                {
                    //远程设备 需要判断是否正在透传，正在透传则不能复位
                    if (GlobalHelper.Default.AutofacContainerHost.Resolve<IStateStorageManager>().CheckSnState(_sn))
                    {
                        // When the state store reports the serial number as busy, the user sees
                        // this message and no confirmation or command follows.
                        Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Main_Can_Not_Reboot_Because_Transmission").ToString());
                        return;
                    }
                    sb.AppendFormat("* {0}", Application.Current.FindResourceSafe("Msg_Reboot_Remote_Note"));
                    sb.AppendLine();
                }
                else
                {
                    //本地设备 
                    sb.AppendFormat("* {0}", Application.Current.FindResourceSafe("Msg_Reboot_Local_Note"));
                    sb.AppendLine();
                }
                // Any result other than OK, such as closing the confirm window, cancels the
                // reboot.
                if (MessageBoxResult.OK != Application.Current.ShowWindowsConfirm(sb.ToString()))
                {
                    return;
                }
                // Dispatches on node type like Write; no Verify call is made because reboot sends
                // no settings.
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    if (devType == DevTreeNodeType.Device)
                    {
                        Dev dev = (Dev)tag;
                        await RebootCloudDevice(_sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        DiscoveredDevice device = (DiscoveredDevice)tag;
                        await RebootLocalDevice(_sn, device.MAC);
                    }

                }, null, (ex) =>
                {
                    // Turns the two AT result exceptions into localized messages that include the
                    // command. For a type mismatch the raw device reply is also included, with
                    // leading and trailing CR/LF removed. Any other exception shows its own
                    // Message.
                    if (ex is AtResultNotMatchedException atrnmEx)
                    {
                        return string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error").ToString(), atrnmEx.Cmd);
                    }

                    if (ex is AtResultTypeMatchException atrtmEx)
                    {
                        return string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid").ToString(), atrtmEx.Cmd, atrtmEx.ATCommandResult.Raw.Trim('\r', '\n'));
                    }

                    return ex.Message;
                }, (ex, errorMessage) =>
                {
                    logger.Error("Send AT command failed!" + errorMessage, ex, "TimeViewModel");
                });
            }
        }

        /// <summary>
        /// Same flow as Reboot but simpler: an offline refusal, one fixed confirmation and then the
        /// reset command, with no transmission-state check.
        /// </summary>
        private async Task Reset(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var error, out var _sn, out var devType, out var tag, out var isOnline))
            {
                if (isOnline.HasValue && isOnline.Value == false)
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online").ToString());
                    return;
                }
                // Anything other than OK cancels, so no reset command is sent.
                if (MessageBoxResult.OK != Application.Current.ShowWindowsConfirm(Application.Current.FindResourceSafe("Setting_Panel_Time_Confirm_Reset").ToString()))
                {
                    return;
                }
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    if (devType == DevTreeNodeType.Device)
                    {
                        Dev dev = (Dev)tag;
                        await ResetCloudDevice(_sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        DiscoveredDevice device = (DiscoveredDevice)tag;
                        await ResetLocalDevice(_sn, device.MAC);
                    }

                }, null, (ex) =>
                {
                    // Same error formatting as Reboot: matched command name, or command plus
                    // trimmed raw reply, or the plain exception message.
                    if (ex is AtResultNotMatchedException atrnmEx)
                    {
                        return string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error").ToString(), atrnmEx.Cmd);
                    }

                    if (ex is AtResultTypeMatchException atrtmEx)
                    {
                        return string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid").ToString(), atrtmEx.Cmd, atrtmEx.ATCommandResult.Raw.Trim('\r', '\n'));
                    }

                    return ex.Message;

                }, (ex, errorMessage) =>
                {
                    logger.Error("Send AT command failed!" + errorMessage, ex, "TimeViewModel");
                });
            }
        }

        /// <summary>
        /// Sends the three queries as one cloud batch with a five-second timeout and blocks on the
        /// result. The method is therefore meant to run off the UI thread, as Read, Active and
        /// Export do.
        /// </summary>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            var atq = ATCmdIndex.Get("get_ntpzone", "plcnet210").ToCmd();
            var atq2 = ATCmdIndex.Get("get_ntpsvr", "plcnet210").ToCmd();
            var atq3 = ATCmdIndex.Get("get_searchkey", "plcnet210").ToCmd();
            var r = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, atq, atq2, atq3)
                .ConfigureAwait(false).GetAwaiter().GetResult();

            //get ntpzone
            ATCommandResult atr = r.MatchResult(atq, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ntpzone"), "get ntpzone");
            // MatchResult pairs the batch reply with its own query and is given a "result not
            // found" message naming the setting; only the first query value is used.
            Zone = atr.QueryResults[0];

            //get ntpsvr
            ATCommandResult atr2 = r.MatchResult(atq2, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ntpsvr"), "get ntpsvr");
            // Same matching for the NTP host query; the first returned value becomes NTPHost.
            NTPHost = atr2.QueryResults[0];

            //get searchkey
            ATCommandResult atr3 = r.MatchResult(atq3, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "searchkey"), "get searchkey");
            // Same matching for the search key query; the first returned value becomes SearchKey.
            SearchKey = atr3.QueryResults[0];
        }

        /// <summary>
        /// Local counterpart of LoadCloudDevInfo: the same three queries, timeout and first-value
        /// extraction, sent over the socket JSON channel instead.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var atq = ATCmdIndex.Get("get_ntpzone", "plcnet210").ToCmd();
            var atq2 = ATCmdIndex.Get("get_ntpsvr", "plcnet210").ToCmd();
            var atq3 = ATCmdIndex.Get("get_searchkey", "plcnet210").ToCmd();
            var r = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, atq, atq2, atq3)
                .ConfigureAwait(false).GetAwaiter().GetResult();

            //get ntpzone
            var atr = r.MatchResult(atq, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ntpzone"), "get ntpzone");
            Zone = atr.QueryResults[0];

            //get ntpsvr
            var atr2 = r.MatchResult(atq2, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "ntpsvr"), "get ntpsvr");
            NTPHost = atr2.QueryResults[0];

            //get searchkey
            var atr3 = r.MatchResult(atq3, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result").ToString(), "searchkey"), "get searchkey");
            SearchKey = atr3.QueryResults[0];
        }

        /// <summary>
        /// Throws through ThrowHelper with a localized message when a field is invalid. It is
        /// called before every write and during Export, so it guards everything sent to the device
        /// or saved.
        /// </summary>
        private void Verify()
        {
            // Every check reads the backing fields, so a value set through the properties or by
            // LoadPanel is what gets validated.
            ThrowHelper.CheckNullOrEmpty(zone, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_CanNot_Empty").ToString(), Application.Current.FindResourceSafe("Dict_Time_Zone").ToString()));
            if (autoEnable)
            {
                ThrowHelper.CheckNullOrEmpty(nTPHost, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_CanNot_Empty").ToString(), Application.Current.FindResourceSafe("Dict_Host").ToString()));
                ThrowHelper.CheckStartEndWhitespaceChars(nTPHost, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Invalid").ToString(), Application.Current.FindResourceSafe("Dict_Host").ToString()));
                // Range 1 to 86400 inclusive; with the fixed "3600" the check passes, while "0" or
                // "86401" would throw the out-of-range message labelled with the time resource.
                ThrowHelper.CheckInt32(uPTM, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer").ToString(), Application.Current.FindResourceSafe("Dict_Time").ToString(), "1-86400"), 1, 86400);
            }
            // Assigns the backing field directly instead of going through SearchKey, so the write
            // methods that follow send the default value.
            if (string.IsNullOrEmpty(searchKey))
            {
                searchKey = "www.FENRINIX.cn";
            }
        }

        /// <summary>
        /// Sends the zone, the NTP host with uPTM, and the search key as separate cloud commands.
        /// Each one expects an OK result and is awaited before the next is built, so they reach the
        /// device in that order.
        /// </summary>
        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            // Uses this.zone, the field that Verify has just checked.
            string atqs2 = ATCmdIndex.Get("set_ntpzone", "plcnet210").ToCmd(this.zone);
            await deviceManager.SendCloudATCmdParse(sn, atqs2, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
            if (autoEnable)
            {
                // With autoEnable true this branch always runs, and set_ntpsvr takes the host and
                // the uPTM string as its two arguments.
                var atqs3 = ATCmdIndex.Get("set_ntpsvr", "plcnet210").ToCmd(nTPHost, uPTM);
                await deviceManager.SendCloudATCmdParse(sn, atqs3, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
            }
            else
            {
                var atqs4 = ATCmdIndex.Get("set_ntpsvr", "plcnet210").ToCmd(string.IsNullOrEmpty(nTPHost) ? "ntp.ntsc.ac.cn" : nTPHost, 0);
                await deviceManager.SendCloudATCmdParse(sn, atqs4, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
            }
            // Sent last, with the value Verify may have replaced by the default.
            var atqs5 = ATCmdIndex.Get("set_searchkey", "plcnet210").ToCmd(searchKey);
            await deviceManager.SendCloudATCmdParse(sn, atqs5, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Socket JSON counterpart of WriteCloudDevInfo: the same commands in the same order, each
        /// awaited and expected to answer OK.
        /// </summary>
        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            string atqs2 = ATCmdIndex.Get("set_ntpzone", "plcnet210").ToCmd(this.zone);
            await deviceManager.SendSocketJsonATCmdParse(sn, atqs2, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
            if (autoEnable)
            {
                var atqs3 = ATCmdIndex.Get("set_ntpsvr", "plcnet210").ToCmd(nTPHost, uPTM);
                await deviceManager.SendSocketJsonATCmdParse(sn, atqs3, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
            }
            else
            {
                var atqs4 = ATCmdIndex.Get("set_ntpsvr", "plcnet210").ToCmd(string.IsNullOrEmpty(nTPHost) ? "ntp.ntsc.ac.cn" : nTPHost, 0);
                await deviceManager.SendSocketJsonATCmdParse(sn, atqs4, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
            }
            var atqs5 = ATCmdIndex.Get("set_searchkey", "plcnet210").ToCmd(searchKey);
            await deviceManager.SendSocketJsonATCmdParse(sn, atqs5, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// The reboot command takes no arguments and expects an OK reply within five seconds over
        /// the cloud path.
        /// </summary>
        private async Task RebootCloudDevice(string sn, string mac)
        {
            string atql = ATCmdIndex.Get("reboot", "plcnet210").ToCmd();
            await deviceManager.SendCloudATCmdParse(sn, atql, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }


        /// <summary>
        /// Same reboot command and OK expectation over the socket JSON channel.
        /// </summary>
        private async Task RebootLocalDevice(string sn, string mac)
        {
            string atql = ATCmdIndex.Get("reboot", "plcnet210").ToCmd();
            await deviceManager.SendSocketJsonATCmdParse(sn, atql, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// The reset command takes no arguments and expects an OK reply over the cloud path.
        /// </summary>
        private async Task ResetCloudDevice(string sn, string mac)
        {
            string atql = ATCmdIndex.Get("reset", "plcnet210").ToCmd();
            await deviceManager.SendCloudATCmdParse(sn, atql, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Same reset command and OK expectation over the socket JSON channel.
        /// </summary>
        private async Task ResetLocalDevice(string sn, string mac)
        {
            string atql = ATCmdIndex.Get("reset", "plcnet210").ToCmd();
            await deviceManager.SendSocketJsonATCmdParse(sn, atql, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Rebuilds the selectable zone list. Each Id is a zone identifier sent as-is by
        /// set_ntpzone. Each Caption comes from a resource key built from that Id, which
        /// ChangeZoneLang depends on.
        /// </summary>
        private void LoadZones()
        {
            // Clearing first means a repeated call rebuilds the list instead of appending
            // duplicates.
            Zones.Clear();
            // Naming convention: the caption key is "Status_Panel_Time_Zone_" plus the Id with
            // every '/' turned into '_'. A new entry must follow it, or ChangeZoneLang will look
            // up a different key.
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Pacific/Midway", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Midway") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Pacific/Honolulu", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Honolulu") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Anchorage", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Anchorage") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Los_Angeles", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Los_Angeles") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Tijuana", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Tijuana") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Phoenix", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Phoenix") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Chihuahua", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Chihuahua") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Denver", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Denver") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Costa_Rica", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Costa_Rica") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Regina", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Regina") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Chicago", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Chicago") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Mexico_City", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Mexico_City") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Bogota", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Bogota") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/New_York", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_New_York") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Caracas", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Caracas") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Barbados", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Barbados") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Manaus", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Manaus") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Santiago", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Santiago") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Halifax", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Halifax") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Recife", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Recife") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Sao_Paulo", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Sao_Paulo") });
            // An Id with two slashes shows that every separator is replaced, not just the first.
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Argentina/Buenos_Aires", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Argentina_Buenos_Aires") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Montevideo", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Montevideo") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/St_Johns", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_St_Johns") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "America/Godthab", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Godthab") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Atlantic/South_Georgia", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_South_Georgia") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Atlantic/Cape_Verde", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_Cape_Verde") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Atlantic/Azores", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_Azores") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Africa/Casablanca", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Casablanca") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/London", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_London") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Africa/Brazzaville", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Brazzaville") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Amsterdam", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Amsterdam") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Belgrade", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Belgrade") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Brussels", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Brussels") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Madrid", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Madrid") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Sarajevo", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Sarajevo") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Africa/Windhoek", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Windhoek") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Africa/Cairo", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Cairo") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Africa/Harare", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Harare") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Amman", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Amman") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Athens", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Athens") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Istanbul", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Istanbul") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Beirut", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Beirut") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Helsinki", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Helsinki") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Jerusalem", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Jerusalem") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Minsk", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Minsk") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Baghdad", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Baghdad") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Europe/Moscow", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Moscow") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Kuwait", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kuwait") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Africa/Nairobi", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Nairobi") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Baku", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Baku") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Tbilisi", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tbilisi") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Yerevan", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yerevan") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Dubai", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Dubai") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Tehran", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tehran") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Kabul", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kabul") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Karachi", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Karachi") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Oral", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Oral") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Yekaterinburg", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yekaterinburg") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Kolkata", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kolkata") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Colombo", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Colombo") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Kathmandu", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kathmandu") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Almaty", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Almaty") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Yangon", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yangon") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Krasnoyarsk", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Krasnoyarsk") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Bangkok", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Bangkok") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Jakarta", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Jakarta") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Shanghai", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Shanghai") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Hong_Kong", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Hong_Kong") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Irkutsk", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Irkutsk") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Kuala_Lumpur", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kuala_Lumpur") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Australia/Perth", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Perth") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Taipei", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Taipei") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Seoul", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Seoul") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Tokyo", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tokyo") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Yakutsk", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yakutsk") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Australia/Adelaide", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Adelaide") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Australia/Darwin", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Darwin") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Australia/Brisbane", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Brisbane") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Australia/Hobart", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Hobart") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Australia/Sydney", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Sydney") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Vladivostok", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Vladivostok") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Pacific/Guam", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Guam") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Asia/Magadan", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Magadan") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Pacific/Noumea", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Noumea") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Pacific/Majuro", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Majuro") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Pacific/Auckland", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Auckland") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Pacific/Fiji", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Fiji") });
            Zones.Add(new ComboxItemViewModel<string>() { Id = "Pacific/Tongatapu", Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Tongatapu") });

        }

        /// <summary>
        /// Recomputes each caption from its Id, so it needs no second table. For example,
        /// "America/Argentina/Buenos_Aires" becomes the key
        /// "Status_Panel_Time_Zone_America_Argentina_Buenos_Aires", matching the key used in
        /// LoadZones.
        /// </summary>
        private void ChangeZoneLang()
        {
            foreach (var item in Zones)
            {
                item.Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_" + item.Id.Replace('/', '_'));
            }
        }

        /// <summary>
        /// Only the zone captions are refreshed on a language change; the loaded settings values
        /// are left untouched.
        /// </summary>
        public void ChangeLang(SettingChangedEventArgs e)
        {
            ChangeZoneLang();
        }

        /// <summary>
        /// Exports whatever the device currently holds, not the unsaved edits, because LoadPanel
        /// overwrites the fields before they are read. It runs on a worker thread because LoadPanel
        /// blocks on the device.
        /// </summary>
        public Task<IDictionary<string, object>> Export()
        {
            return Task.Run<IDictionary<string, object>>(() =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var e, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    // For an explicitly offline device, LoadPanel only clears the fields, so zone
                    // is empty and the Verify call below rejects it.
                    LoadPanel(_sn, devType, tag, isOnline);

                    // Also fills the default search key when the device returned an empty one, so
                    // the exported value is never empty.
                    Verify();

                    //保存内容
                    Dictionary<string, object> kvp = new Dictionary<string, object>();
                    // These three key names must match the ones Import reads, or an exported file
                    // would not restore.
                    kvp.Add("System_zone", zone);
                    kvp.Add("System_nTPHost", nTPHost);
                    kvp.Add("System_searchKey", searchKey);
                    return kvp;
                }
                else
                {
                    // Thrown when no connectable device is selected; Import uses the same message.
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }

        /// <summary>
        /// Applies saved values to the panel and writes them straight to the selected device,
        /// without a confirmation or progress dialog.
        /// </summary>
        public Task Import(IDictionary<string, object> dict)
        {
            return Task.Run(async () =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var e, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    // Each value is applied through its property setter, so the fields that Verify
                    // and the write methods read are updated first.
                    dict.GetValueFromSetting<string>("System_zone", (v) => { Zone = v; });
                    dict.GetValueFromSetting<string>("System_nTPHost", (v) => { NTPHost = v; });
                    dict.GetValueFromSetting<string>("System_searchKey", (v) => { SearchKey = v; });
                    // A bad imported value throws here, before any command is sent.
                    Verify();

                    // Same node-type dispatch as Write. Other node types update the fields but
                    // send nothing.
                    if (devType == DevTreeNodeType.Device)
                    {
                        Dev dev = (Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);

                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        DiscoveredDevice device = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, device.MAC);
                    }
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }
    }
}
