/*
 * Defines the positioning-mode settings category for a plcnet210 device: a marker class whose
 * attributes register a panel and view model, the WPF panel, and the view model that reads and
 * writes the mode. Reading sends the get_positioning AT command over the cloud or the local socket
 * path, chosen by the selected tree node's type, and maps the reply into SelectedMode. Writing
 * checks that value with Verify, converts it back to a device code and sends set_positioning,
 * expecting an OK reply. Export and Import reuse these read and write paths on a pool thread, and
 * SelectedMode is the one piece of state all of them share.
 */
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using Fenrinix.Products.Plcnet210lib.Internals;
using Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories;
using Prism.Events;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyroTo.Utils.Extensions;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.UI.Wpf;
using CyroTo.Models.APIResult;
using static CyroTo.UI.Wpf.Utils.Exceptions;
using System.Security.Cryptography.X509Certificates;
using CyroTo.Utils;
using System.Runtime.CompilerServices;
using CyroTo.Models;
using System.Buffers.Text;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using AsyncAwaitBestPractices.MVVM;
namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories;
using LanguageAbstractions = Fenrinix.Products.Plcnet210lib.Resources.Language.Abstractions;


/// <summary>
/// GPS
/// </summary>
[Category(typeof(GPSPanel), typeof(GPSViewModel))]
[Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("ID", "{8495DB9B-041B-407B-9DCE-525540C57FCD}")]
[Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("SORT", 8)]
[Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("NAME", "GPS")]
[Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("RESOURCES_KEY", "Category_Tab_Header_Setting_Positioning")]
[Fenrinix.Products.Plcnet210lib.Modules.Categories.CategoryMetadata("MODULE", "DeviceSetting")]
internal class GPSCategory
{
}



public partial class GPSPanel : BaseUserControl
{
    public GPSPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Returns the language dictionary for the panel; the code is lower-cased into a relative
    /// component URI, so "EN-US" resolves to Resources/Language/en-us.xaml inside this assembly.
    /// </summary>
    protected override ResourceDictionary[] LangSettingChanged(string lang)
    {
        return new ResourceDictionary[]
        {
            new ResourceDictionary(){Source = new Uri("/Fenrinix.Products.Plcnet210lib;component/Resources/Language/"+lang.ToLower()+".xaml",UriKind.Relative) }
        };
    }

    private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Marking the routed event handled keeps the combo box's selection change from reaching
        // handlers higher in the tree that did not register for handled events.
        e.Handled = true;
    }
}

internal class GPSViewModel : BaseViewModel, ICategoryViewModel, IExportable
{
    private readonly IDeviceManager deviceManager;
    private readonly ISimpleLogger logger;
    /// <summary>
    /// Shared by both write paths as the encoding passed to the parse calls.
    /// </summary>
    private static System.Text.Encoding encoding = Encoding.UTF8;
    /// <summary>
    /// These fields and their properties are marked obsolete with error set, so any use outside
    /// other obsolete members fails to compile.
    /// </summary>
    [System.Obsolete("弃用", true)] private string mode = "G";
    [System.Obsolete("弃用", true)] private int interval = 10;
    /// <summary>
    /// Numeric mode code: 0 stands for the device code "L" and -1 for any other reply (see
    /// GetPositioning and ConvertToPositioning).
    /// </summary>
    private int selectedMode;

    public GPSViewModel(
        IDeviceManager deviceManager
        , ISimpleLogger logger)
    {
        // The logger is not null-checked, so the exception callback in Write would throw if a null logger
        // was injected.
        this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        this.logger = logger;
    }

    [System.Obsolete("弃用", true)]
    public ComboxItem<string>[] Modes =>
        new ComboxItem<string>[]
        {
            new() {Value = "G", Name = "GPS"}, new() {Value = "B", Name = "北斗"}, new() {Value = "GA", Name = "伽利略"},
            new() {Value = "G_B", Name = "GPS+北斗"}
        };

    [Obsolete("弃用", true)]
    public string Mode
    {
        get => this.mode;
        set => this.SetProperty(ref this.mode, value);
    }

    public int SelectedMode
    {
        get => this.selectedMode;
        set => this.SetProperty(ref this.selectedMode, value);
    }
    [Obsolete("弃用", true)]
    public int Interval
    {
        get => this.interval;
        set => this.SetProperty(ref this.interval, value);
    }

    void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
    {
        // Blocks the calling thread until the read, including its progress dialog, has finished.
        this.Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
    }

    void ICategoryViewModel.Active(Action fin)
    {
        // Runs on a pool thread, waits one second before loading, then invokes fin on the UI
        // dispatcher; ContinueWith runs fin even if the load task faulted.
        _ = Task.Run(() =>
        {
            Task.Delay(1000).Wait();
            this.Active();
        }).ContinueWith(t => Application.Current.Invoke(fin));
    }

    void ICategoryViewModel.Deactivate()
    {
    }

    /// <summary>
    /// 核心按钮事件，通用
    /// </summary>
    public ICommand ReadCommand => new AsyncCommand<object>(this.Read);

    public ICommand WriteCommand => new AsyncCommand<object>(this.Write);

    private void LoadPanel(string _sn, DevTreeNodeType devType, object? tag, bool? isOnline)
    {
        // Clearing first means an offline device, or a node that is neither Device nor
        // LocalDevice, leaves the mode at 0 rather than at a stale value.
        ClearPanel();

        // A null isOnline is treated as online; only an explicit false stops the load.
        if (isOnline.HasValue && isOnline.Value == false)
        {
            return;
        }

        if (devType == DevTreeNodeType.Device)
        {
            // The tag is cast to the type that matches devType, so a node whose tag has another
            // type throws InvalidCastException here.
            var dev = (Dev)tag!;
            this.LoadCloudDevInfo(_sn, dev.Mac);
        }
        else if (devType == DevTreeNodeType.LocalDevice)
        {
            var dev = (DiscoveredDevice)tag!;
            this.LoadLocalDevInfo(dev.Ver!, _sn, dev.MAC!);
        }
    }

    private void ClearPanel()
    {
        this.SelectedMode = 0;
    }

    private void Active()
    {
        if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
        {
            // Errors thrown while loading are routed through ShowWhenThrowError instead of
            // escaping the pool thread that called Active.
            Application.Current.ShowWhenThrowError(() => { this.LoadPanel(_sn!, devType, tag, isOnline); });
        }
    }

    private async Task Read(object e)
    {
        if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
        {
            await Application.Current.ShowProgressDialogTask(async () =>
            {
                this.LoadPanel(_sn!, devType, tag, isOnline);
                await Task.CompletedTask;
            });
        }
    }

    async Task Write(object e)
    {
        if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline))
        {
            // Unlike Read, Write refuses an explicitly offline device with a message box before
            // any progress dialog is shown.
            if (isOnline.HasValue && isOnline.Value == false)
            {
                Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online")!.To<string>(), "");
                return;
            }
            await Application.Current.ShowProgressDialogTask(async () =>
            {
                // Verify runs inside the progress task, so its exception goes through otherException
                // and exception instead of escaping to the command.
                this.Verify();
                if (devType == DevTreeNodeType.Device)
                {
                    var dev = (Dev)tag!;
                    await this.WriteCloudDevInfo(_sn!, dev.Mac);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    var dev = (DiscoveredDevice)tag!;
                    await this.WriteLocalDevInfo(_sn!, dev.MAC!);
                }
            }
            , otherException: ex => ExceptionsHelper.GetFriendlyError(ex, 1)
            , exception: (ex, errorMessage) =>
            {
                this.logger.Error("Send AT command failed!" + errorMessage, ex, nameof(GPSViewModel));
            });
        }
    }

    private void LoadCloudDevInfo(string sn, string mac)
    {
        var query1 = ATCmdIndex.Get("get_positioning", "plcnet210").ToCmd();
        //GPS模式
        var result = this.deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, query1).ConfigureAwait(false).GetAwaiter().GetResult();
        // MatchResult pairs the reply with query1, using the localized not-found message filled
        // with "positioning"; the mode is then read from the first query result.
        var r1 = result.MatchResult(query1, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.To<string>(), "positioning"), "get positioning");
        this.SelectedMode = this.GetPositioning(r1.QueryResults![0]);
    }

    private void LoadLocalDevInfo(string ver, string sn, string mac)
    {
        var query1 = ATCmdIndex.Get("get_positioning", "plcnet210").ToCmd();
        //GPS模式
        var result = this.deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, query1).ConfigureAwait(false).GetAwaiter().GetResult();
        var r1 = result.MatchResult(query1, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result")!.To<string>(), "positioning"), "get positioning");
        this.SelectedMode = this.GetPositioning(r1.QueryResults![0]);
    }

    private void Verify()
    {
        // Only mode 0 passes; any other value, such as the -1 produced by an unrecognized reply,
        // throws the localized error built from the two resource keys.
        if (this.selectedMode != 0)
        {
            throw Throw(nameof(LanguageAbstractions.L.Dict_String_Template_CanNot_Empty), nameof(LanguageAbstractions.L.Setting_Panel_GPS_Mode_Name));
        }
    }

    private async Task WriteCloudDevInfo(string sn, string mac)
    {
        // The current mode is converted before sending, so an unsupported value throws
        // NotSupportedException before anything is sent.
        var a1 = ATCmdIndex.Get("set_positioning", "plcnet210").ToCmd(this.ConvertToPositioning(this.selectedMode));
        // The parsed reply is discarded, so success depends only on the call not throwing.
        // OK is the reply type expected.
        _ = await this.deviceManager.SendCloudATCmdParse(sn, a1, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
    }

    private async Task WriteLocalDevInfo(string sn, string mac)
    {
        var a1 = ATCmdIndex.Get("set_positioning", "plcnet210").ToCmd(this.ConvertToPositioning(this.selectedMode));
        _ = await this.deviceManager.SendSocketJsonATCmdParse(sn, a1, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
    }

    /// <summary>
    /// Maps the device's reply to a mode code: "L" gives 0, and any other string, including an
    /// empty one, gives -1.
    /// </summary>
    private int GetPositioning(string positioning)
    {
        int value;
        switch (positioning)
        {
            case "L":
                value = 0;
                break;
            default:
                value = -1;
                break;
        }

        return value;
    }

    /// <summary>
    /// Inverse of GetPositioning for the one known value: 0 gives "L"; any other number throws,
    /// e.g. -1 throws with the message "210 not supported positioning -1".
    /// </summary>
    private string ConvertToPositioning(int positioning)
    {
        string value;
        switch (positioning)
        {
            case 0:
                value = "L";
                break;
            default:
                throw new NotSupportedException($"210 not supported positioning {positioning}");
        }

        return value;
    }

    /// <summary>
    /// 外部调用导出,(运行在非main ui线程)
    /// 调用App.Current.GetCurrentSelectedDeviceAndCanConnect获取当前选中节点和设备在线情况
    /// 然后使用LoadPanel，注意isOnline可能为null但是sn，devtype，tag不可能为null
    /// 请使用Application.Current.Invoke 与ui线程交互
    /// </summary>
    public Task<IDictionary<string, object?>> Export()
    {
        return Task.Run(Export);

        IDictionary<string, object?> Export()
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var sn, out var devType, out var tag, out var isOnline))
            {
                // Reads the device again first, so the exported value is the device's current mode
                // and not whatever the panel last showed.
                this.LoadPanel(sn!, devType, tag, isOnline);
                // LoadPanel has already reset the mode and returned for an offline device; this
                // check turns that case into an error instead of exporting 0.
                if (isOnline.HasValue && isOnline.Value == false)
                {
                    throw new ArgumentException(Application.Current.FindResourceSafe("Msg_Device_Must_Online")!.To<string>());
                }
                this.Verify();
                var dict = new Dictionary<string, object?>();
                // This key is the one Import reads back.
                dict.Add("GPS_selectedMode", this.selectedMode);
                return dict;
            }
            // Reached when no connectable device is selected; the same online message is used.
            throw new Exception(Application.Current.FindResourceSafe("Msg_Device_Must_Online")!.To<string>());
        }
    }

    /// <summary>
    /// 导入 ,(运行在非main ui线程)
    /// 调用App.Current.GetCurrentSelectedDeviceAndCanConnect获取当前选中节点和设备在线情况
    /// 请使用Application.Current.Invoke 与ui线程交互
    /// </summary>
    public Task Import(IDictionary<string, object?> dict)
    {
        return Task.Run(Import);

        async Task Import()
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var sn, out var devType, out var tag, out var isOnline))
            {
                // The imported value replaces SelectedMode before Verify runs, so an unsupported
                // value stops the import before anything is sent.
                dict.GetValueFromSetting<int>("GPS_selectedMode", v => this.SelectedMode = v);
                this.Verify();
                if (devType == DevTreeNodeType.Device)
                {
                    var dev = (Dev)tag!;
                    await this.WriteCloudDevInfo(sn!, dev.Mac);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    var dev = (DiscoveredDevice)tag!;
                    await this.WriteLocalDevInfo(sn!, dev.MAC!);
                }
                // Any node type other than Device or LocalDevice returns here without writing
                // anything.
                return;
            }
            // As in Export, failing to get a connectable selected device ends in the
            // online-required message.
            throw new Exception(Application.Current.FindResourceSafe("Msg_Device_Must_Online")!.To<string>());
        }
    }
}
