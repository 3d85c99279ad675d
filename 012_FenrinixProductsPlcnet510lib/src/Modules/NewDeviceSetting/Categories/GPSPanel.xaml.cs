/*
 * Provides a WPF settings panel and view model that read and write a device's positioning mode
 * over AT commands. Read, Active, Load and Export go through LoadPanel, which resets the mode and
 * then queries "get_positioning" by cloud or by local socket, depending on the selected tree
 * node's type. GetPositioning turns the reply into an index. Write and Import check that index
 * with Verify, turn it back into a string with ConvertToPositioning and send "set_positioning".
 * The selectedMode field is the single state that all of these share.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prism.Events;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Controls;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.UI.Wpf.Utils;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet510lib.Internals;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using AsyncAwaitBestPractices.MVVM;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// GPSPanel.xaml 的交互逻辑
    /// </summary>
    public partial class GPSPanel : BaseUserControl
    {
        public GPSPanel(IEventAggregator eventAggregator, ConfigHelper configHelper) : base(eventAggregator, configHelper)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds a relative pack URI from the lowercased language code, so "EN-US" becomes
        /// ".../Resources/Language/en-us.xaml", and returns it as the only dictionary.
        /// </summary>
        protected override ResourceDictionary[] LangSettingChanged(string lang)
        {
            var dict = new ResourceDictionary();
            dict.Source = new Uri($"/Fenrinix.Products.Plcnet510lib;component/Resources/Language/{lang.ToLower()}.xaml", UriKind.Relative);
            return new ResourceDictionary[] { dict };
        }

        /// <summary>
        /// Marking the event handled stops it from bubbling to ordinary handlers on ancestor
        /// elements.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
            e.Handled = true;
        }

    }

    class GPSViewModel : BaseViewModel, ICategoryViewModel, CyroTo.UI.Abstractions.IExportable
    {
        /// <summary>
        /// UTF-8 is the encoding passed to both the cloud and the local write calls.
        /// </summary>
        private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;

        public GPSViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            // deviceManager is required; logger is stored as given.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException($"deviceManager");
            this.logger = logger;
        }

        /// <summary>
        /// Obsolete with error set to true, so any code that references this member fails to
        /// compile; the live setting is SelectedMode.
        /// </summary>
        [Obsolete("弃用", true)]
        public ComboxItem<string>[] Modes
        {
            get
            {
                return new[] {
                    new ComboxItem<string>(){
                            Value="G",
                            Name="GPS"
                        },
                        new ComboxItem<string>(){
                            Value="B",
                            Name="北斗"
                        },
                        new ComboxItem<string>(){
                            Value="GA",
                            Name="伽利略"
                        },
                        new ComboxItem<string>(){
                            Value="G_B",
                            Name="GPS+北斗"
                        },
                };
            }
        }

        [Obsolete("弃用", true)]
        string mode = "G";
        [Obsolete("弃用", true)]
        public string Mode
        {
            get => mode;
            set => SetProperty(ref mode, value);
        }

        /// <summary>
        /// Index shared by loading, verifying, writing, export and import: 0 to 3 are valid, and -1
        /// comes from an unrecognised device reply.
        /// </summary>
        int selectedMode = 0;
        /// <summary>
        /// 0:GPS 1:GPS+北斗 2:北斗 3:伽利略
        /// </summary>
        public int SelectedMode
        {
            get => selectedMode;
            set => SetProperty(ref selectedMode, value);
        }

        [Obsolete("弃用", true)]
        int interval = 10;
        [Obsolete("弃用", true)]
        public int Interval
        {
            get => interval;
            set => SetProperty(ref interval, value);
        }

        /// <summary>
        /// Each property read wraps Read or Write in a new AsyncCommand; the command parameter is
        /// ignored.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);
        public ICommand WriteCommand => new AsyncCommand<object>(Write);


        /// <summary>
        /// Blocks the caller until Read finishes, including its progress dialog; the three flags
        /// have no effect here.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
            => Read(null).ConfigureAwait(false).GetAwaiter().GetResult();

        /// <summary>
        /// Waits a fixed second on a pool thread and then loads. Because ContinueWith runs whatever
        /// the task's outcome, fin is invoked on the application dispatcher even if Active throws.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                Active();
            }).ContinueWith(t => Application.Current.Invoke(fin));
        }

        void ICategoryViewModel.Deactivate() { }

        /// <summary>
        /// The reset comes first, so an explicitly offline device (isOnline false) or an unmatched
        /// node type leaves the mode at 0. A null isOnline still loads. The tag is cast to Dev or
        /// DiscoveredDevice according to the node type, and the cast throws if it holds another
        /// type.
        /// </summary>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            ClearPanel();
            if (isOnline.HasValue && !isOnline.Value)
                return;

            if (devType == DevTreeNodeType.Device)
            {
                var dev = (Dev)tag;
                LoadCloudDevInfo(_sn, dev.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                var dev = (DiscoveredDevice)tag;
                LoadLocalDevInfo(dev.Ver, _sn, dev.MAC);
            }
        }

        private void ClearPanel()
        {
            SelectedMode = 0;
        }

        /// <summary>
        /// Loads only when a connectable device is selected; LoadPanel's errors are passed to
        /// ShowWhenThrowError.
        /// </summary>
        private void Active()
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                Application.Current.ShowWhenThrowError(() => LoadPanel(_sn, devType, tag, isOnline));
            }
        }

        /// <summary>
        /// The lambda runs the blocking LoadPanel and only then returns the completed task, so the
        /// progress dialog covers the whole device round trip.
        /// </summary>
        private async Task Read(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                await Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// An explicitly offline device gets a message box and no dialog. Verify runs inside the
        /// dialog task, so an invalid mode reaches the error callbacks instead of escaping.
        /// </summary>
        private async Task Write(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                if (isOnline.HasValue && !isOnline.Value)
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        var dev = (Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var dev = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, dev.MAC);
                    }
                }
                , null, ex => ExceptionsHelper.GetFriendlyError(ex, 1)
                , (ex, errorMessage) =>
                {
                    var msg = "Send AT command failed!";
                    logger.Error(msg + errorMessage, ex, nameof(GPSViewModel));
                }
                ).ConfigureAwait(false);
            }

        }

        /// <summary>
        /// Sends "get_positioning" for plcnet510 through the cloud path with a 5-second timeout and
        /// blocks for the reply. MatchResult picks this command's result, using the formatted
        /// not-found message, and the first query result becomes the mode.
        /// </summary>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            var getPositioning = ATCmdIndex.Get("get_positioning", "plcnet510").ToCmd();
            var as_result = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, getPositioning).ConfigureAwait(false).GetAwaiter().GetResult();
            var atcmd_result = as_result.MatchResult(getPositioning,
                string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "positioning"),
                "get positioning");
            SelectedMode = GetPositioning(atcmd_result.QueryResults[0]);
        }

        /// <summary>
        /// Same as the cloud load, but the command goes through the local socket JSON path.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var getRuningParamsCmd = ATCmdIndex.Get("get_positioning", "plcnet510").ToCmd();
            var p2p_result = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, getRuningParamsCmd).ConfigureAwait(false).GetAwaiter().GetResult();
            var atcmd_result = p2p_result.MatchResult(getRuningParamsCmd,
               string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "positioning"), "get positioning");
            SelectedMode = GetPositioning(atcmd_result.QueryResults[0]);
        }

        /// <summary>
        /// Throws unless selectedMode is 0 to 3. For example, the -1 from an unrecognised reply
        /// stops both writing and export.
        /// </summary>
        private void Verify()
        {
            if (selectedMode != 0 && selectedMode != 1 && selectedMode != 1 && selectedMode != 2 && selectedMode != 3)
                throw Exceptions.Throw("Dict_String_Template_CanNot_Empty", "Setting_Panel_GPS_Mode_Name");
        }

        /// <summary>
        /// The argument comes from ConvertToPositioning, so index 1 is sent as "G_B"; an OK result
        /// is expected within 5 seconds.
        /// </summary>
        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            var cmd = ATCmdIndex.Get("set_positioning", "plcnet510").ToCmd(ConvertToPositioning(selectedMode));
            await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            var cmd = ATCmdIndex.Get("set_positioning", "plcnet510").ToCmd(ConvertToPositioning(selectedMode));
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
        }

        /// <summary>
        /// Unknown strings map to -1 instead of throwing, so loading still succeeds and Verify
        /// rejects the value later.
        /// </summary>
        private int GetPositioning(string positioning)
        {
            return positioning switch
            {
                "G" => 0,
                "G_B" => 1,
                "B" => 2,
                "L" => 3,
                _ => -1,
            };
        }

        /// <summary>
        /// Inverse of GetPositioning, so "B" goes to 2 and back to "B". Indexes outside 0 to 3
        /// throw NotSupportedException.
        /// </summary>
        private string ConvertToPositioning(int positioning)
        {
            return positioning switch
            {
                0 => "G",
                1 => "G_B",
                2 => "B",
                3 => "L",
                _ => throw new NotSupportedException($"510 not supported positioning {positioning}"),
            };
        }

        /// <summary>
        /// Reloads from the device on a pool thread before verifying, so the export reflects the
        /// device, not the screen. For an explicitly offline device LoadPanel only resets, so 0 is
        /// exported.
        /// </summary>
        public Task<IDictionary<string, Object>> Export()
            => Task.Run<IDictionary<string, Object>>(() =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var sn, out var devType, out var tag, out var isOnline))
                {
                    LoadPanel(sn, devType, tag, isOnline);
                    Verify();

                    return new Dictionary<string, object>() {
                        { $"GPS_selectedMode", selectedMode},
                    };
                }
                else
                {
                    // Thrown when no connectable device is selected; the returned task faults with
                    // it.
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });

        /// <summary>
        /// Unlike Write, there is no offline check and no progress dialog. The task faults with
        /// whatever Verify or the send throws.
        /// </summary>
        public Task Import(IDictionary<string, Object> dict)
            => Task.Run(async () =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var sn, out var devType, out var tag, out var isOnline))
                {
                    // The "GPS_selectedMode" key matches the one written by Export, so an exported
                    // file round-trips.
                    dict.GetValueFromSetting<int>($"GPS_selectedMode", o => SelectedMode = o);
                    Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        var dev = (Dev)tag;
                        await WriteCloudDevInfo(sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var dev = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(sn, dev.MAC);
                    }
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });

    }
}
