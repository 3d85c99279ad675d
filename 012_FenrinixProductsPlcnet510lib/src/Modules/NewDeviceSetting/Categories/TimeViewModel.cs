/*
 * Backs a device settings panel for time parameters: the time zone, the NTP server host with a
 * fixed sync interval, and a search key. These are read from and written to the currently selected
 * device with AT commands. Each device operation first asks the application for the selected tree
 * node and its online state, then branches on node type. Device nodes go through the device
 * manager's cloud channel, and LocalDevice nodes through its local socket JSON channel. Writing
 * runs Verify before sending, reboot and reset need a confirmation, and Export and Import reuse
 * the load, verify and write path.
 */
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyroTo.UI;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Abstractions;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet510lib.Internals;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories;

/// <summary>
/// 时间参数视图模型类
/// </summary>
internal class TimeViewModel : BaseViewModel, ICategoryViewModel, IChangeLang, IExportable
{
    /// <summary>
    /// Required collaborator that carries every AT command to the device, over the cloud or the
    /// local socket; the constructor rejects null for it.
    /// </summary>
    private readonly IDeviceManager deviceManager;
    /// <summary>
    /// Used only in the exception callbacks of Write, Reboot and Reset, to record failed AT command
    /// exchanges.
    /// </summary>
    private readonly ISimpleLogger logger;

    /// <summary>
    /// 时区集合
    /// </summary>
    public ObservableCollection<ComboxItemViewModel<string>> Zones { get; set; }

    /// <summary>
    /// 初始化类<see cref="TimeViewModel"/>
    /// </summary>
    /// <param name="deviceManager"></param>
    /// <param name="logger"></param>
    /// <exception cref="ArgumentNullException"></exception>
    public TimeViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
    {
        // Failing here, at construction, keeps a missing device manager from surfacing later as a
        // NullReferenceException in the middle of a read or write.
        this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        this.logger = logger;
        Zones = new();
        // The zone list is built once, at construction, with captions taken from the resources
        // current at that moment. ChangeLang refreshes those captions later when the language
        // changes.
        LoadZones();
    }

    /// <summary>
    /// Backing field for Zone, the time zone identifier sent with set_ntpzone. Verify and the write
    /// methods read this field directly rather than the property.
    /// </summary>
    private string zone;

    /// <summary>
    /// 时区
    /// </summary>
    public string Zone
    {
        get => zone;
        set => SetProperty(ref zone, value);
    }

    /// <summary>
    /// Backing field for NTPHost. Verify requires it to be non-empty and to have no leading or
    /// trailing whitespace, because autoEnable is true.
    /// </summary>
    private string nTPHost;

    /// <summary>
    /// Readonly and initialised to true with no other assignment, so the automatic-sync branches in
    /// Verify and the write methods are the ones taken.
    /// </summary>
    private readonly bool autoEnable = true;

    /// <summary>
    /// 自动同步时间
    /// </summary>
    public bool AutoEnable
    {
        // Exposed read-only, so the view can show the sync state but cannot switch it.
        get => autoEnable;
    }
    /// <summary>
    /// NTP服务器地址
    /// </summary>
    public string NTPHost
    {
        get => nTPHost;
        set => SetProperty(ref nTPHost, value);
    }

    /// <summary>
    /// Sync interval kept as a string, fixed at 3600, which lies inside the 1-86400 range that
    /// Verify checks. It is passed unchanged as the second argument of set_ntpsvr.
    /// </summary>
    private readonly string uPTM = "3600";
    /// <summary>
    /// 同步间隔
    /// </summary>
    public string UPTM
    {
        get => uPTM;
    }
    /// <summary>
    /// This default search key also appears in ClearPanel and in Verify's empty-value fallback, so
    /// all three places must be changed together.
    /// </summary>
    private string searchKey = "www.vendor.example";
    /// <summary>
    /// 搜索关键字
    /// </summary>
    public string SearchKey
    {
        get => searchKey;
        set => SetProperty(ref searchKey, value);
    }

    /// <summary>
    /// 获取设备命令
    /// </summary>
    public ICommand ReadCommand => new AsyncCommand<object>(Read);
    /// <summary>
    /// 写入设备命令
    /// </summary>
    public ICommand WriteCommand => new AsyncCommand<object>(Write);
    /// <summary>
    /// 重启设备命令
    /// </summary>
    public ICommand RebootCommand => new AsyncCommand<object>(Reboot);

    /// <summary>
    /// 恢复出厂设置命令
    /// </summary>
    public ICommand ResetCommand => new AsyncCommand<object>(Reset);

    /// <summary>
    /// The interface method is synchronous, so the call blocks the caller until Read, with its
    /// progress dialog, has finished. The three flags are not passed on, so Read always shows
    /// progress and errors.
    /// </summary>
    void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
    {
        // GetResult rethrows an exception that escapes Read directly, rather than wrapped in an
        // AggregateException as Wait would.
        Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Activation waits one second on a thread-pool thread, then loads the panel. It then calls fin
    /// through the application's Invoke extension. That extension runs the callback after the load
    /// task ends, whether it succeeded or failed.
    /// </summary>
    void ICategoryViewModel.Active(Action fin)
    {
        Task.Run(() =>
        {
            // Blocking a thread-pool thread for the delay keeps the UI thread free while the panel
            // becomes active.
            Task.Delay(1000).Wait();
            Active();
        }).ContinueWith(_ => Application.Current.Invoke(fin));
    }

    void ICategoryViewModel.Deactivate()
    {
    }
    /// <summary>
    /// Every set, reboot and reset command in this class is sent with UTF-8, so non-ASCII host
    /// names or search keys are encoded the same way on both channels.
    /// </summary>
    private static Encoding encoding = Encoding.UTF8;
    /// <summary>
    /// Clears the panel first, so an offline device, an unknown node type or a failed read never
    /// leaves values from a previously selected device on screen.
    /// </summary>
    private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
    {
        ClearPanel();

        // Only an explicit false stops the read; a null online state, which Reboot treats as a
        // local device, still goes on to query the device.
        if (isOnline != null && !isOnline.Value) //设备离线状态，什么都不读取
        {
            return;
        }

        // The tag is cast by node type. Device nodes carry a Dev and go through the cloud.
        // LocalDevice nodes carry a DiscoveredDevice and go through the local network. Any other
        // node type reads nothing.
        if (devType == DevTreeNodeType.Device)
        {
            // The hard cast throws InvalidCastException if a Device node carries a tag of another
            // type. The callers show or log that exception like any other read failure.
            var dev = (Dev)tag;
            LoadCloudDevInfo(_sn, dev.Mac);
        }
        else if (devType == DevTreeNodeType.LocalDevice)
        {
            var device = (DiscoveredDevice)tag;
            LoadLocalDevInfo(device.Ver, _sn, device.MAC);
        }
    }

    /// <summary>
    /// Resets the three editable values to their empty or default state. Because it goes through
    /// the property setters, the view sees the cleared values before the device answers.
    /// </summary>
    private void ClearPanel()
    {
        Zone = "";
        NTPHost = "";
        SearchKey = "www.vendor.example";
    }

    /// <summary>
    /// Used only from the delayed activation path, where errors are shown by ShowWhenThrowError
    /// rather than through a progress dialog.
    /// </summary>
    private void Active()
    {
        // When no device is selected, or the selection cannot be connected, nothing is loaded and
        // the previous values stay on screen.
        if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType,
                out var tag, out var isOnline))
        {
            Application.Current.ShowWhenThrowError(() => LoadPanel(_sn, devType, tag, isOnline));
        }
    }

    /// <summary>
    /// Command handler for reading. The load runs synchronously inside the func, so the progress
    /// dialog stays up until all three query results have been applied to the properties.
    /// </summary>
    private async Task Read(object e)
    {
        if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType,
                out var tag, out var isOnline))
        {
            await Application.Current.ShowProgressDialogTask(
                func: () =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, showError: true, showProgress: true);
        }
    }

    /// <summary>
    /// Command handler for writing. It refuses an explicitly offline device with a message box
    /// before any progress dialog appears.
    /// </summary>
    private async Task Write(object e)
    {
        if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType,
                out var tag, out var isOnline))
        {
            if (isOnline != null && !isOnline.Value)
            {
                Application.Current.ShowMainWindowsMessageBox(
                    Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"), "",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            await Application.Current.ShowProgressDialogTask(
                func: async () =>
                {
                    // Verify runs inside the progress dialog, so an empty zone or an invalid host
                    // is reported through the dialog's error display and stops the write before
                    // any command is sent.
                    Verify();

                    // A node type other than Device or LocalDevice passes Verify but sends
                    // nothing.
                    if (devType == DevTreeNodeType.Device)
                    {
                        var dev = (Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var device = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, device.MAC);
                    }
                },
                otherException: ex => ExceptionsHelper.GetFriendlyError(ex, 1),
                exception: (ex, errorMessage) =>
                {
                    logger.Error("Send AT command failed!" + errorMessage, ex, nameof(TimeViewModel));
                }, showError: true, showProgress: true);
        }
    }

    /// <summary>
    /// Builds a confirmation text in lines: the reboot question, then one note line chosen by
    /// online state. Example: an online device with no active transmission gives the question, a
    /// newline, then "* " and the remote note.
    /// </summary>
    private async Task Reboot(object e)
    {
        if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType,
                out var tag, out var isOnline))
        {
            var sb = new StringBuilder();

            sb.AppendFormat("{0}",
                Application.Current.FindResourceSafe("Setting_Panel_Time_Confirm_Reboot"));

            sb.AppendLine();

            // Checked after the StringBuilder is filled, so an offline device discards the built
            // text and shows only the must-be-online message.
            if (isOnline != null && !isOnline.Value)
            {
                Application.Current.ShowMainWindowsMessageBox(
                    Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"), "",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            else if (isOnline != null)
            {
                var dbManager = GlobalHelper.Default.AutofacContainerHost
                    .Resolve<IStateStorageManager>();
                if (dbManager.CheckSnState(_sn))
                {
                    Application.Current.ShowMainWindowsMessageBox(
                        Application.Current.FindResourceSafe<string>(
                            "Main_Can_Not_Reboot_Because_Transmission"), "",
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                sb.AppendFormat("* {0}",
                    Application.Current.FindResourceSafe("Msg_Reboot_Remote_Note"));
                sb.AppendLine();
            }
            else
            {
                sb.AppendFormat("* {0}",
                    Application.Current.FindResourceSafe("Msg_Reboot_Local_Note"));
                sb.AppendLine();
            }

            // The reboot command is sent only when the user confirms with OK; any other answer
            // ends the handler silently.
            if (MessageBoxResult.OK == Application.Current.ShowWindowsConfirm(sb.ToString(), ""))
            {
                await Application.Current.ShowProgressDialogTask(
                    func: async () =>
                    {
                        if (devType == DevTreeNodeType.Device)
                        {
                            var dev = (Dev)tag;
                            await RebootCloudDevice(_sn, dev.Mac);
                        }
                        else if (devType == DevTreeNodeType.LocalDevice)
                        {
                            var device = (DiscoveredDevice)tag;
                            await RebootLocalDevice(_sn, device.MAC);
                        }
                    },
                    otherException: exception =>
                    {
                        // AT result mismatches get resource-based messages that name the command;
                        // other exceptions fall back to their own message.
                        return GetATCommandFriendlyError(exception);
                    },
                    exception: (ex, errorMessage) =>
                    {
                        logger.Error("Send AT command failed!" + errorMessage, ex, nameof(TimeViewModel));
                    }, showError: true, showProgress: true);
            }
        }
    }

    /// <summary>
    /// Command handler for factory reset. It follows the same online check, confirmation and
    /// channel branching as Reboot, but with no transmission check and a fixed confirmation text.
    /// </summary>
    private async Task Reset(object e)
    {
        if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType,
                out var tag, out var isOnline))
        {
            if (isOnline != null && !isOnline.Value)
            {
                Application.Current.ShowMainWindowsMessageBox(
                     Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"), "",
                     MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (MessageBoxResult.OK == Application.Current.ShowWindowsConfirm(
                    Application.Current.FindResourceSafe<string>(
                        "Setting_Panel_Time_Confirm_Reset"), ""))
            {
                await Application.Current.ShowProgressDialogTask(
                    func: async () =>
                    {
                        if (devType == DevTreeNodeType.Device)
                        {
                            var dev = (Dev)tag;
                            await ResetCloudDevice(_sn, dev.Mac);
                        }
                        else if (devType == DevTreeNodeType.LocalDevice)
                        {
                            var device = (DiscoveredDevice)tag;
                            await ResetLocalDevice(_sn, device.MAC);
                        }
                    },
                    otherException: exception =>
                    {
                        return GetATCommandFriendlyError(exception);
                    },
                    exception: (ex, errorMessage) =>
                    {
                        logger.Error("Send AT command failed!" + errorMessage, ex, nameof(TimeViewModel));
                    }, showError: true, showProgress: true);
            }
        }
    }

    /// <summary>
    /// AT命令异常的友好提示
    /// </summary>
    private static string GetATCommandFriendlyError(Exception ex)
    {
        // Maps AT command failures to a localised message. A result that did not match fills {0}
        // with the command. A result of the wrong type also fills {1} with the raw device reply,
        // trimmed of leading and trailing CR and LF characters so the message does not end in a
        // blank line.
        switch (ex)
        {
            case AtResultNotMatchedException notMatched:
                return string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Result_Match_Error"), notMatched.Cmd);
            case AtResultTypeMatchException typeMatch:
                return string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Result_Type_Invalid"), typeMatch.Cmd, typeMatch.ATCommandResult.Raw.Trim('\r', '\n'));
            default:
                return ex.Message;
        }
    }


    private void LoadCloudDevInfo(string sn, string mac)
    {
        // All three queries come from the plcnet510 command index and go out in one batch, so one
        // round trip fills the panel.
        var ATCmdzone = ATCmdIndex.Get("get_ntpzone", "plcnet510").ToCmd();
        var ATCmdntpsvr = ATCmdIndex.Get("get_ntpsvr", "plcnet510").ToCmd();
        var ATCmdsearchkey = ATCmdIndex.Get("get_searchkey", "plcnet510").ToCmd();
        var cmds = new[] { ATCmdzone, ATCmdntpsvr, ATCmdsearchkey };
        // Blocks the calling thread for the cloud reply, with a five-second timeout. Read and
        // Export already run this inside a task or dialog.
        var results =
            deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, cmds).ConfigureAwait(false).GetAwaiter().GetResult();
        // MatchResult picks this command's reply out of the batch and, given the formatted
        // not-found message, reports a missing reply with that text. The first query value becomes
        // the property.
        var ntpzoneResult =
            results.MatchResult(ATCmdzone, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "ntpzone"), "get ntpzone");
        Zone = ntpzoneResult.QueryResults[0];
        var ntpsvrResult =
            results.MatchResult(ATCmdntpsvr, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "ntpsvr"), "get ntpsvr");
        NTPHost = ntpsvrResult.QueryResults[0];

        var searchkeyResult =
            results.MatchResult(ATCmdsearchkey, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "searchkey"), "get searchkey");
        SearchKey = searchkeyResult.QueryResults[0];
    }

    /// <summary>
    /// Same three queries and the same order of assignments as the cloud variant, sent over the
    /// local socket JSON channel. The ver argument is accepted but plays no part in the commands.
    /// </summary>
    private void LoadLocalDevInfo(string ver, string sn, string mac)
    {
        var ATCmdzone = ATCmdIndex.Get("get_ntpzone", "plcnet510").ToCmd();
        var ATCmdntpsvr = ATCmdIndex.Get("get_ntpsvr", "plcnet510").ToCmd();
        var ATCmdsearchkey = ATCmdIndex.Get("get_searchkey", "plcnet510").ToCmd();
        var cmds = new[] { ATCmdzone, ATCmdntpsvr, ATCmdsearchkey };
        var results =
           deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, cmds).ConfigureAwait(false).GetAwaiter().GetResult();
        var ntpzoneResult =
            results.MatchResult(ATCmdzone, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "ntpzone"), "get ntpzone");
        // Each assignment goes through the property setter, so the view sees each value as soon as
        // it is matched. A failure on a later reply leaves the earlier ones already applied.
        Zone = ntpzoneResult.QueryResults[0];
        var ntpsvrResult =
            results.MatchResult(ATCmdntpsvr, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "ntpsvr"), "get ntpsvr");
        NTPHost = ntpsvrResult.QueryResults[0];

        var searchkeyResult =
           results.MatchResult(ATCmdsearchkey, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "searchkey"), "get searchkey");
        SearchKey = searchkeyResult.QueryResults[0];
    }
    /// <summary>
    /// 效验
    /// </summary>
    private void Verify()
    {
        // An empty zone always fails, so Export of a device whose panel was cleared, for example
        // because it is offline, stops here.
        ThrowHelper.CheckNullOrEmpty(zone, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Dict_Time_Zone")));

        if (autoEnable)
        {
            ThrowHelper.CheckNullOrEmpty(nTPHost, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Dict_Host")));
            ThrowHelper.CheckStartEndWhitespaceChars(nTPHost, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Invalid"), Application.Current.FindResourceSafe<string>("Dict_Host")));

            // uPTM must parse as a 32-bit integer between 1 and 86400 inclusive. The message fills
            // its template with the time label and the literal range "1-86400", so the bounds and
            // that text must change together.
            ThrowHelper.CheckInt32(uPTM, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Integer"), Application.Current.FindResourceSafe<string>("Dict_Time"), "1-86400"), min: 1, max: 86400);
        }

        // An empty search key is not an error. It is replaced by the default before writing, so
        // the device never receives an empty set_searchkey value.
        if (string.IsNullOrEmpty(searchKey))
        {
            this.searchKey = "www.vendor.example";
        }
    }

    /// <summary>
    /// Sends set_ntpzone, then set_ntpsvr, then set_searchkey, one awaited call at a time. A
    /// failure stops the remaining commands, while those already accepted by the device stay in
    /// effect.
    /// </summary>
    private async Task WriteCloudDevInfo(string sn, string mac)
    {
        {
            var cmd = ATCmdIndex.Get("set_ntpzone", "plcnet510").ToCmd(zone);
            await deviceManager.SendCloudATCmdParse(sn, cmd,
                        timeout: TimeSpan.FromSeconds(5), encoding: encoding);
        }
        if (autoEnable)
        {
            // With automatic sync on, the server command carries the host and the interval string,
            // for example host plus "3600".
            var cmd = ATCmdIndex.Get("set_ntpsvr", "plcnet510").ToCmd(nTPHost, uPTM);
            await deviceManager.SendCloudATCmdParse(sn, cmd,
                        timeout: TimeSpan.FromSeconds(5), encoding: encoding);
        }
        else
        {
            // With automatic sync off, the server command is still sent, with interval 0 and a
            // fixed fallback host when NTPHost is empty.
            var cmd = ATCmdIndex.Get("set_ntpsvr", "plcnet510").ToCmd(string.IsNullOrEmpty(NTPHost) ? "ntp.ntsc.ac.cn" : NTPHost, 0);
            await deviceManager.SendCloudATCmdParse(sn, cmd,
                        timeout: TimeSpan.FromSeconds(5), encoding: encoding);
        }

        {
            // Uses the SearchKey property, which after Verify holds either the user's value or the
            // restored default.
            var cmd = ATCmdIndex.Get("set_searchkey", "plcnet510").ToCmd(SearchKey);
            await deviceManager.SendCloudATCmdParse(sn, cmd,
                        timeout: TimeSpan.FromSeconds(5), encoding: encoding);
        }

    }

    /// <summary>
    /// Local-network counterpart of WriteCloudDevInfo. It keeps the same command order and
    /// arguments so both channels leave the device in the same state.
    /// </summary>
    private async Task WriteLocalDevInfo(string sn, string mac)
    {
        {
            var cmd = ATCmdIndex.Get("set_ntpzone", "plcnet510").ToCmd(zone);
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd,
                        timeout: TimeSpan.FromSeconds(5), encoding: encoding);
        }

        if (autoEnable)
        {
            var cmd = ATCmdIndex.Get("set_ntpsvr", "plcnet510").ToCmd(nTPHost, uPTM);
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd,
                        timeout: TimeSpan.FromSeconds(5), encoding: encoding);
        }
        else
        {
            var cmd = ATCmdIndex.Get("set_ntpsvr", "plcnet510").ToCmd(string.IsNullOrEmpty(NTPHost) ? "ntp.ntsc.ac.cn" : NTPHost, 0);
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd,
                        timeout: TimeSpan.FromSeconds(5), encoding: encoding);
        }

        {
            var cmd = ATCmdIndex.Get("set_searchkey", "plcnet510").ToCmd(SearchKey);
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd,
                        timeout: TimeSpan.FromSeconds(5), encoding: encoding);
        }

    }

    /// <summary>
    /// Reboot and reset each send one parameterless command from the plcnet510 index. They wait at
    /// most five seconds for the parsed reply.
    /// </summary>
    private async Task RebootCloudDevice(string sn, string mac)
    {
        var cmd = ATCmdIndex.Get("reboot", "plcnet510").ToCmd();
        await deviceManager.SendCloudATCmdParse(sn, cmd,
                    timeout: TimeSpan.FromSeconds(5), encoding: encoding);
    }

    private async Task RebootLocalDevice(string sn, string mac)
    {
        var cmd = ATCmdIndex.Get("reboot", "plcnet510").ToCmd();
        await deviceManager.SendSocketJsonATCmdParse(sn, cmd,
                    timeout: TimeSpan.FromSeconds(5), encoding: encoding);
    }

    private async Task ResetCloudDevice(string sn, string mac)
    {
        var cmd = ATCmdIndex.Get("reset", "plcnet510").ToCmd();
        await deviceManager.SendCloudATCmdParse(sn, cmd,
                    timeout: TimeSpan.FromSeconds(5), encoding: encoding);
    }

    private async Task ResetLocalDevice(string sn, string mac)
    {
        var cmd = ATCmdIndex.Get("reset", "plcnet510").ToCmd();
        await deviceManager.SendSocketJsonATCmdParse(sn, cmd,
                    timeout: TimeSpan.FromSeconds(5), encoding: encoding);
    }

    /// <summary>
    /// Fills the zone picker with IANA time zone identifiers in a fixed order. Clearing first keeps
    /// a second call from duplicating entries. Each caption key is "Status_Panel_Time_Zone_" plus
    /// the Id with '/' replaced by '_', for example "America/Argentina/Buenos_Aires" becomes
    /// "Status_Panel_Time_Zone_America_Argentina_Buenos_Aires". ChangeZoneLang relies on that rule
    /// to rebuild the captions.
    /// </summary>
    private void LoadZones()
    {
        Zones.Clear();
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Pacific/Midway",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Midway")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Pacific/Honolulu",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Honolulu")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Anchorage",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Anchorage")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Los_Angeles",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Los_Angeles")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Tijuana",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Tijuana")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Phoenix",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Phoenix")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Chihuahua",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Chihuahua")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Denver",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Denver")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Costa_Rica",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Costa_Rica")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Regina",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Regina")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Chicago",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Chicago")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Mexico_City",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Mexico_City")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Bogota",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Bogota")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/New_York",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_New_York")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Caracas",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Caracas")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Barbados",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Barbados")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Manaus",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Manaus")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Santiago",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Santiago")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Halifax",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Halifax")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Recife",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Recife")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Sao_Paulo",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Sao_Paulo")
        });
        Zones.Add(
            new ComboxItemViewModel<string>
            {
                Id = "America/Argentina/Buenos_Aires",
                Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Argentina_Buenos_Aires")
            });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Montevideo",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Montevideo")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/St_Johns",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_St_Johns")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "America/Godthab",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_America_Godthab")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Atlantic/South_Georgia",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_South_Georgia")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Atlantic/Cape_Verde",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_Cape_Verde")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Atlantic/Azores",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Atlantic_Azores")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Africa/Casablanca",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Casablanca")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/London",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_London")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Africa/Brazzaville",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Brazzaville")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Amsterdam",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Amsterdam")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Belgrade",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Belgrade")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Brussels",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Brussels")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Madrid",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Madrid")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Sarajevo",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Sarajevo")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Africa/Windhoek",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Windhoek")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Africa/Cairo",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Cairo")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Africa/Harare",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Harare")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Amman",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Amman")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Athens",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Athens")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Istanbul",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Istanbul")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Beirut",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Beirut")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Helsinki",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Helsinki")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Jerusalem",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Jerusalem")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Minsk",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Minsk")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Baghdad",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Baghdad")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Europe/Moscow",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Europe_Moscow")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Kuwait",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kuwait")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Africa/Nairobi",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Africa_Nairobi")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Baku",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Baku")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Tbilisi",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tbilisi")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Yerevan",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yerevan")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Dubai",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Dubai")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Tehran",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tehran")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Kabul",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kabul")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Karachi",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Karachi")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Oral",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Oral")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Yekaterinburg",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yekaterinburg")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Kolkata",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kolkata")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Colombo",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Colombo")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Kathmandu",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kathmandu")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Almaty",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Almaty")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Yangon",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yangon")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Krasnoyarsk",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Krasnoyarsk")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Bangkok",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Bangkok")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Jakarta",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Jakarta")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Shanghai",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Shanghai")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Hong_Kong",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Hong_Kong")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Irkutsk",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Irkutsk")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Kuala_Lumpur",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Kuala_Lumpur")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Australia/Perth",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Perth")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Taipei",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Taipei")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Seoul",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Seoul")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Tokyo",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Tokyo")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Yakutsk",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Yakutsk")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Australia/Adelaide",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Adelaide")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Australia/Darwin",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Darwin")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Australia/Brisbane",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Brisbane")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Australia/Hobart",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Hobart")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Australia/Sydney",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Australia_Sydney")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Vladivostok",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Vladivostok")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Pacific/Guam",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Guam")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Asia/Magadan",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Asia_Magadan")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Pacific/Noumea",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Noumea")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Pacific/Majuro",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Majuro")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Pacific/Auckland",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Auckland")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Pacific/Fiji",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Fiji")
        });
        Zones.Add(new ComboxItemViewModel<string>
        {
            Id = "Pacific/Tongatapu",
            Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_Pacific_Tongatapu")
        });
    }

    /// <summary>
    /// Rebuilds captions in place from each item's Id. Any zone added to LoadZones must have a
    /// resource key that follows the same slash-to-underscore rule.
    /// </summary>
    private void ChangeZoneLang()
    {
        // The loop variable zone hides the field of the same name inside this loop only.
        foreach (var zone in Zones)
        {
            zone.Caption = Application.Current.FindResourceSafe<string>("Status_Panel_Time_Zone_" + zone.Id.Replace('/', '_'));
        }
    }
    /// <summary>
    /// Language changes only affect the zone captions; the device values shown in the panel are
    /// left as they are.
    /// </summary>
    public void ChangeLang(SettingChangedEventArgs e)
    {
        ChangeZoneLang();
    }

    /// <summary>
    /// Runs on a thread pool thread. It reloads the three values from the selected device,
    /// validates them, and returns them under the System_ keys that Import reads. The interval and
    /// sync flag are not exported. A missing or unconnectable selection throws with the
    /// must-be-online message.
    /// </summary>
    public Task<IDictionary<string, object>> Export()
    {
        return Task.Run(() =>
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                LoadPanel(_sn, devType, tag, isOnline);
                // Verify runs after the reload, so an empty search key is exported as the default
                // rather than as an empty string.
                Verify();
                IDictionary<string, object> dic = new Dictionary<string, object>();
                dic.Add("System_zone", zone);
                dic.Add("System_nTPHost", nTPHost);
                dic.Add("System_searchKey", searchKey);

                return dic;
            }
            throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
        });
    }

    /// <summary>
    /// Applies whichever of the three keys the dictionary supplies through the property setters,
    /// then validates and writes to the selected device through the same channel branching as
    /// Write. A missing or unconnectable selection throws instead of writing.
    /// </summary>
    public Task Import(IDictionary<string, object> dict)
    {
        return Task.Run(async () =>
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                dict.GetValueFromSetting<string>("System_zone", v => Zone = v);
                dict.GetValueFromSetting<string>("System_nTPHost", v => NTPHost = v);
                dict.GetValueFromSetting<string>("System_searchKey", v => SearchKey = v);

                // Validation runs on the imported values before any command is sent. An imported
                // empty zone therefore fails here, and the device is left untouched.
                Verify();
                if (devType == DevTreeNodeType.Device)
                {
                    var dev = (Dev)tag;
                    await WriteCloudDevInfo(_sn, dev.Mac);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    var device = (DiscoveredDevice)tag;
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
