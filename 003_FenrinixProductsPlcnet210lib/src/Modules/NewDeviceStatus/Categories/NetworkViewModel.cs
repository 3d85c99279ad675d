/*
 * Shows, for the device selected in the tree, whether it reaches two cloud servers and which
 * network mode it uses, and on request measures the ping delay to either server.
 * ICategoryViewModel.Load and Active check the selected device, then LoadPanel clears the bindable
 * properties and picks a transport by node type: cloud devices are queried through
 * SendCloudA_ATCmds and locally discovered ones through SendSocketJsonATCmds, each with the
 * get_clouds and get_netmode AT commands. PingCommand runs Ping, which stores the serial number in
 * deviceSn before PingCloud or PingLocal read it, and routes errors to a message mapper and the
 * logger. The WAN, LTE and Wi-Fi panel loaders are marked Obsolete and are reached only through
 * LoadNetworkTypePanel.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CyroTo.Abstractions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils.Extensions;


namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// Implements the category interface explicitly, so Load, Active and Deactivate can be called
    /// only through an ICategoryViewModel reference, not on NetworkViewModel itself.
    /// </summary>
    internal class NetworkViewModel : BaseViewModel, Fenrinix.Products.Plcnet210lib.Modules.Categories.ICategoryViewModel
    {
        #region Service


        /// <summary>
        /// Shared by both delay methods to decode the raw get_pingsvr response; being static, every
        /// instance uses the same UTF-8 encoding.
        /// </summary>
        private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;


        #endregion



        #region PingCommand
        /// <summary>
        /// Filled into the get_pingsvr command template by ToCmd, so both the cloud and the local
        /// delay requests target this host.
        /// </summary>
        private const string PING_HOST = "www.baidu.com";

        #endregion

        #region 服务器连通性

        /// <summary>
        /// Holds WPF path markup, not words: the two load methods set it to a fixed geometry when
        /// the device reports this server as reachable, and ClearPanel sets it back to an empty
        /// string.
        /// </summary>
        private string serverConnectionStatus_Fenrinix = "";

        public string ServerConnectionStatus_Fenrinix
        {
            get => serverConnectionStatus_Fenrinix; set => SetProperty(ref serverConnectionStatus_Fenrinix, value);
        }

        /// <summary>
        /// Starts gray; the load methods switch it to green together with the path string above.
        /// </summary>
        private Color serverConnectionStatus_Fenrinix_Color = Colors.Gray;
        public Color ServerConnectionStatus_Fenrinix_Color
        {
            get => serverConnectionStatus_Fenrinix_Color; set => SetProperty(ref serverConnectionStatus_Fenrinix_Color, value);
        }




        private Visibility fenrinixCloudDelayVisibility = Visibility.Collapsed;

        public Visibility FenrinixCloudDelayVisibility
        {
            get => fenrinixCloudDelayVisibility; set => SetProperty(ref fenrinixCloudDelayVisibility, value);
        }


        /// <summary>
        /// Initial text is "0ms", but ClearPanel sets it to null, and PingCloud or PingLocal
        /// replace it with the get_pingsvr answer, minus any "+PINGSVR:" prefix, when the command
        /// parameter is "c".
        /// </summary>
        private string fenrinixCloudDelay = "0ms";
        public string FenrinixCloudDelay
        {
            get => fenrinixCloudDelay; set => SetProperty(ref fenrinixCloudDelay, value);
        }





        /// <summary>
        /// Same scheme as the Fenrinix status, driven by the second get_clouds query result instead
        /// of the first.
        /// </summary>
        private string serverConnectionStatus_Private = "";

        public string ServerConnectionStatus_Private
        {
            get => serverConnectionStatus_Private; set => SetProperty(ref serverConnectionStatus_Private, value);
        }

        private Color serverConnectionStatus_Private_Color = Colors.Gray;
        public Color ServerConnectionStatus_Private_Color
        {
            get => serverConnectionStatus_Private_Color; set => SetProperty(ref serverConnectionStatus_Private_Color, value);
        }


        private Visibility privateCloudDelayVisibility = Visibility.Collapsed;

        public Visibility PrivateCloudDelayVisibility
        {
            get => privateCloudDelayVisibility; set => SetProperty(ref privateCloudDelayVisibility, value);
        }

        /// <summary>
        /// This starts as null, unlike FenrinixCloudDelay which starts as "0ms".
        /// </summary>
        private string privateCloudDelay;
        /// <summary>
        /// Written by the ping methods when the command parameter is "p"; ClearPanel resets it to
        /// null.
        /// </summary>
        public string PrivateCloudDelay
        {
            get => privateCloudDelay; set => SetProperty(ref privateCloudDelay, value);
        }


        #endregion




        #region 设备联网连通属性

        // Connection Status

        private string networkType = "------";
        /// <summary>
        /// Set from the first query result of get_netmode on each load; ClearPanel restores the
        /// "------" placeholder.
        /// </summary>
        public string NetworkType
        {
            get => networkType; set => SetProperty(ref networkType, value);
        }


        // WAN
        private Visibility wan_Visibility = Visibility.Collapsed;
        /// <summary>
        /// The three *_Visibility properties are switched together by the obsolete panel loaders so
        /// that only one of WAN, LTE or Wi-Fi is visible at a time; ClearPanel collapses all three.
        /// </summary>
        public Visibility Wan_Visibility
        {
            get => wan_Visibility; set => SetProperty(ref wan_Visibility, value);
        }

        private string wan_IP = "------";
        public string Wan_IP
        {
            get => wan_IP; set => SetProperty(ref wan_IP, value);
        }

        // LTE
        private Visibility lte_Visibility = Visibility.Collapsed;
        public Visibility Lte_Visibility
        {
            get => lte_Visibility; set => SetProperty(ref lte_Visibility, value);
        }

        private string lte_IP = "------";
        public string Lte_IP
        {
            get => lte_IP; set => SetProperty(ref lte_IP, value);
        }


        private string lte_NetworkType = "------";
        public string Lte_NetworkType
        {
            get => lte_NetworkType; set => SetProperty(ref lte_NetworkType, value);
        }

        private int lte_SignalStrength = 0;
        /// <summary>
        /// Parsed with int.Parse from the get_ltesig answer in the obsolete LTE loaders; a
        /// non-numeric answer throws FormatException there.
        /// </summary>
        public int Lte_SignalStrength
        {
            get => lte_SignalStrength; set => SetProperty(ref lte_SignalStrength, value);
        }

        // WIFI
        private Visibility wifi_Visibility = Visibility.Collapsed;
        public Visibility Wifi_Visibility
        {
            get => wifi_Visibility; set => SetProperty(ref wifi_Visibility, value);
        }


        private string wifi_IP = "------";
        public string Wifi_IP
        {
            get => wifi_IP; set => SetProperty(ref wifi_IP, value);
        }

        private string wifi_Info = "------";
        public string Wifi_Info
        {
            get => wifi_Info; set => SetProperty(ref wifi_Info, value);
        }

        private int wifi_SignalStrength = 0;
        /// <summary>
        /// Parsed with int.Parse from the get_wsig answer in the obsolete Wi-Fi loaders, with the
        /// same FormatException on non-numeric text.
        /// </summary>
        public int Wifi_SignalStrength
        {
            get => wifi_SignalStrength; set => SetProperty(ref wifi_SignalStrength, value);
        }
        #endregion


        #region 属性


        readonly IDeviceManager deviceManager;
        readonly ISimpleLogger logger;
        #endregion


        #region Constructors
        /// <summary>
        /// deviceManager is required and checked; logger is stored as given and is used only by the
        /// logging callback in Ping.
        /// </summary>
        public NetworkViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }

        #endregion


        #region Command

        /// <summary>
        /// Each read of the property builds a new command wrapping Ping; the command parameter's
        /// string form chooses which delay to measure.
        /// </summary>
        public ICommand PingCommand
        {
            get
            {
                return new AnotherCommandImplementation(Ping);
            }
        }

        #endregion

        #region Methods

        void Fenrinix.Products.Plcnet210lib.Modules.Categories.ICategoryViewModel.Load(bool noClean,bool showError, bool showProgress)
        {
            // The device lookup runs on the calling thread. Only LoadPanel runs inside the
            // progress dialog, and the caller blocks on the dialog's task until it completes,
            // including the 1000 ms minExecTime.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var errorMessage, out var _sn, out var devType, out var tag, out var isOnline))
            {
                Application.Current.ShowProgressDialogTask(
                    () =>
                    {

                        // LoadPanel blocks on its AT commands, so all work and any exception
                        // happen before this lambda returns, and the returned task is always
                        // already completed.
                        LoadPanel(noClean, _sn, devType, tag, isOnline);
                        return Task.CompletedTask;

                    },
                    showError: showError,
                    showProgress: showProgress,
                    minExecTime: 1000).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }


        /// <summary>
        /// Runs the refresh off the calling thread and reports back through fin instead of
        /// returning a task; noClean is always false here, so the panel is cleared first.
        /// </summary>
        void Fenrinix.Products.Plcnet210lib.Modules.Categories.ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                // Waits one second on the worker thread before checking the selected device.
                Task.Delay(1000).Wait();
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var errorMessage, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    // LoadPanel runs through ShowWhenThrowError here rather than the progress
                    // dialog used by Load, so no minimum run time applies.
                    Application.Current.ShowWhenThrowError(
                        () =>
                        {
                            LoadPanel(false, _sn, devType, tag, isOnline);

                        });

                }

            }).ContinueWith(t =>
            {
                // ContinueWith is given no options, so this runs whether the task completed,
                // faulted or found no connectable device; fin is always invoked, through
                // Application.Current.Invoke.
                Application.Current.Invoke(fin);
            });



        }

        /// <summary>
        /// Does nothing; the properties keep their last values until a later load changes them.
        /// </summary>
        void Fenrinix.Products.Plcnet210lib.Modules.Categories.ICategoryViewModel.Deactivate()
        {

        }


        /// <summary>
        /// Shared by Load and Active. A null isOnline is treated like online; only an explicit
        /// false stops, and it stops after clearing. Example: noClean=false with isOnline=false
        /// leaves every property at its ClearPanel value.
        /// </summary>
        private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            if (!noClean)
            {
                ClearPanel();
            }

            if (isOnline != null && !isOnline.Value)
            {
                return;
            }

            if (devType == DevTreeNodeType.Device)
            {
                // The tag type follows devType. Device nodes carry a Dev and LocalDevice nodes a
                // DiscoveredDevice, so a mismatch throws InvalidCastException. Any other node type
                // leaves the panel cleared.
                var cloudTag = (Dev)tag;
                LoadCloudDevInfo(cloudTag.OnlineStatus == 1, _sn, cloudTag.Mac);

            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                var localTag = (DiscoveredDevice)tag;
                LoadLocalDevInfo(localTag.Ver, _sn, localTag.MAC);
            }
        }

        /// <summary>
        /// Resets each text, number and visibility property to its placeholder; the delay strings
        /// go to null (default) rather than "0ms", and the two status colors are not touched.
        /// </summary>
        private void ClearPanel()
        {
            // Connection Status

            ServerConnectionStatus_Fenrinix = "";

            //Usr连通 延时
            FenrinixCloudDelayVisibility = Visibility.Collapsed;
            FenrinixCloudDelay = default;

            //私有服务连通 延时
            ServerConnectionStatus_Private = "";
            PrivateCloudDelayVisibility = Visibility.Collapsed;
            PrivateCloudDelay = default;

            // Network Status
            NetworkType = "------";
            // WAN
            Wan_Visibility = Visibility.Collapsed;
            Wan_IP = "------";

            // LTE
            Lte_Visibility = Visibility.Collapsed;
            Lte_IP = "------";
            Lte_NetworkType = "------";

            Lte_SignalStrength = 0;

            // WIFI
            Wifi_Visibility = Visibility.Collapsed;
            Wifi_IP = "------";
            Wifi_Info = "------";
            Wifi_SignalStrength = 0;
        }


        /// <summary>
        /// Sends both AT commands in one call with a 5-second timeout and waits synchronously for
        /// the combined results.
        /// </summary>
        private void LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {


            var getConnectCmd = ATCmdIndex.Get("get_clouds", "plcnet210").ToCmd();
            var getNetModeCmd = ATCmdIndex.Get("get_netmode", "plcnet210").ToCmd();
            // The wait blocks the thread running the progress-dialog lambda when called from Load,
            // and the worker thread when called from Active.
            var results = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] {
                getConnectCmd,
                getNetModeCmd
            }).ConfigureAwait(false).GetAwaiter().GetResult();

            // NetworkType is written before the get_clouds result is read, so it is already
            // updated if a later step fails.
            var ret_NET = results.MatchResult(getNetModeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "netmode"), "get netmode");
            // 获取网络类型
            NetworkType = ret_NET.QueryResults[0];

            // get_clouds needs at least two query results: index 0 for the Fenrinix server, index
            // 1 for the private server. Only the exact string "1" marks a server reachable; any
            // other value leaves the status as it was, which after ClearPanel is the empty string.
            var ret_IMEI = results.MatchResult(getConnectCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "clouds"), "get clouds");

            // 通过Cloud连通usr服务器
            if (ret_IMEI.QueryResults[0].Equals("1"))
            {
                // The assigned markup is identical in all four reachable branches of the two load
                // methods.
                ServerConnectionStatus_Fenrinix = "M22.785004,8.4599915L13.740021,17.51001 9.2100067,12.980011 6.2000122,16 13.740021,23.545013 25.804993,11.480011z M16,0C24.834991,0 32,7.1700134 32,16 32,24.834991 24.834991,32 16,32 7.1699982,32 0,24.834991 0,16 0,7.1700134 7.1699982,0 16,0z";
                ServerConnectionStatus_Fenrinix_Color = Colors.Green;
            }

            // 通过Cloud连通私有服务器
            if (ret_IMEI.QueryResults[1].Equals("1"))
            {
                ServerConnectionStatus_Private = "M22.785004,8.4599915L13.740021,17.51001 9.2100067,12.980011 6.2000122,16 13.740021,23.545013 25.804993,11.480011z M16,0C24.834991,0 32,7.1700134 32,16 32,24.834991 24.834991,32 16,32 7.1699982,32 0,24.834991 0,16 0,7.1700134 7.1699982,0 16,0z";
                ServerConnectionStatus_Private_Color = Colors.Green;
            }


        }

        /// <summary>
        /// Mirrors LoadCloudDevInfo over SendSocketJsonATCmds with the same commands and 5-second
        /// timeout, but reads get_clouds before get_netmode, so here NetworkType is written last.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {

            var getConnectCmd = ATCmdIndex.Get("get_clouds", "plcnet210").ToCmd();
            var getNetModeCmd = ATCmdIndex.Get("get_netmode", "plcnet210").ToCmd();
            
            var results = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] {
                getConnectCmd ,
                getNetModeCmd 
            }).ConfigureAwait(false).GetAwaiter().GetResult(); ;


            var ret_IMEI = results.MatchResult(getConnectCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "clouds"), "get clouds");

            // 通过Cloud连通usr服务器
            if (ret_IMEI.QueryResults[0].Equals("1"))
            {
                ServerConnectionStatus_Fenrinix = "M22.785004,8.4599915L13.740021,17.51001 9.2100067,12.980011 6.2000122,16 13.740021,23.545013 25.804993,11.480011z M16,0C24.834991,0 32,7.1700134 32,16 32,24.834991 24.834991,32 16,32 7.1699982,32 0,24.834991 0,16 0,7.1700134 7.1699982,0 16,0z";
                ServerConnectionStatus_Fenrinix_Color = Colors.Green;
            }

            // 通过Cloud连通私有服务器
            if (ret_IMEI.QueryResults[1].Equals("1"))
            {
                ServerConnectionStatus_Private = "M22.785004,8.4599915L13.740021,17.51001 9.2100067,12.980011 6.2000122,16 13.740021,23.545013 25.804993,11.480011z M16,0C24.834991,0 32,7.1700134 32,16 32,24.834991 24.834991,32 16,32 7.1699982,32 0,24.834991 0,16 0,7.1700134 7.1699982,0 16,0z";
                ServerConnectionStatus_Private_Color = Colors.Green;
            }



            var ret_NetMode = results.MatchResult(getNetModeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "netmode"), "get netmode");
            // 获取网络类型
            NetworkType = ret_NetMode.QueryResults[0];


        }


        /// <summary>
        /// Routes by lower-case network name and type: 0 uses the cloud loaders, 1 the socket
        /// loaders, and any other type awaits a completed task and does nothing. An unknown
        /// networkType throws InvalidOperationException. Example: ("lte", 1) runs
        /// LoadLocalLTePanel.
        /// </summary>
        [Obsolete("暂时去掉")]
        private async Task LoadNetworkTypePanel(string sn, string networkType, int type)
        {
            switch (networkType)
            {
                case "wan":
                    await (type == 0 ? LoadCloudWANPanel(sn) : type == 1 ? LoadLocalWANPanel(sn) : Task.CompletedTask);
                    break;


                case "lte":
                    await (type == 0 ? LoadCloudLTePanel(sn) : type == 1 ? LoadLocalLTePanel(sn) : Task.CompletedTask);
                    break;

                case "wifi":
                    await (type == 0 ? LoadCloudWIFIPanel(sn) : type == 1 ? LoadLocalWIFIPanel(sn) : Task.CompletedTask);
                    break;

                default:
                    throw new InvalidOperationException("Invalid AT cmd result！");
            }


        }



        /// <summary>
        /// Handler for PingCommand. The device check and the offline early return run before the
        /// dialog opens, so an offline or unselected device gets neither a dialog nor a message.
        /// </summary>
        private async void Ping(object obj)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag,out var isOnline))
            {
                // deviceSn is instance state read by PingCloud and PingLocal, so it must be set
                // before they run; a second Ping started meanwhile overwrites it.
                deviceSn = _sn;

                if (isOnline != null && !isOnline.Value)
                {
                    return;
                }

                await Application.Current.ShowProgressDialogTask(async () =>
                {

                    if (devType == DevTreeNodeType.Device)
                    {
                        var cloudTag = (Dev)tag;
                        // The command parameter's string form picks the server: "c" for Fenrinix,
                        // "p" for private, and anything else updates nothing.
                        await PingCloud(obj.ToString());

                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var localTag = (DiscoveredDevice)tag;
                        await PingLocal(obj.ToString());
                    }

                }, null, (ex) =>
                {
                    // Turns an exception into the dialog's message: AT match failures name the
                    // command, type mismatches add the raw response with carriage returns and line
                    // feeds trimmed from both ends, and anything else, including the wrapped get
                    // pingsvr failure, uses ex.Message.
                    if (ex is AtResultNotMatchedException ex1)
                    {
                        return string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error"), ex1.Cmd);
                    }
                    else if (ex is AtResultTypeMatchException ex2)
                    {
                        return string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid"),
                            ex2.Cmd, ex2.ATCommandResult.Raw.Trim('\r', '\n'));
                    }
                    return ex.Message;
                }, (ex, errorMessage) =>
                {
                    // Logs the message produced by the mapper above together with the exception,
                    // tagged with the class name.
                    logger.Error($"Send AT command failed!{errorMessage}", ex, nameof(NetworkViewModel));
                },
                showError: true,
                showProgress: true,
                minExecTime: 1000);
            }
        }

        /// <summary>
        /// Set only by Ping and read by PingCloud and PingLocal; null until the first Ping.
        /// </summary>
        string deviceSn;


        /// <summary>
        /// Uses the Try variant, which reports failure in the tuple: Item1 is success, Item2 the
        /// parsed result and Item3 the error, with a 10-second timeout. Example: a first query
        /// result "+PINGSVR:35" becomes "35"; a result without that prefix is returned unchanged.
        /// </summary>
        private async Task<string> LoadCloudDelay(string sn)
        {
            var tuple = await deviceManager.TrySendCloudATCmdParseRaw(sn, ATCmdIndex.Get("get_pingsvr", "plcnet210").ToCmd(PING_HOST), TimeSpan.FromSeconds(10), encoding).ConfigureAwait(false);

            if (tuple.Item1)
            {
                if (tuple.Item2.QueryResults[0].StartsWith("+PINGSVR:")) {

                    return tuple.Item2.QueryResults[0].Substring("+PINGSVR:".Length);
                }
                return tuple.Item2.QueryResults[0];
            }
            else
            {
                // Failure is rethrown wrapping Item3, with its message prefixed by "get pingsvr ",
                // which is what the Ping dialog then shows through ex.Message.
                throw new Exception("get pingsvr " + tuple.Item3.Message, tuple.Item3);
            }
        }

        /// <summary>
        /// Shows only the WAN section and fills its address from get_ip over the cloud transport;
        /// visibility is set before sending, so the section is shown even if the command fails.
        /// </summary>
        [Obsolete("暂时去掉")]
        private async Task LoadCloudWANPanel(string sn)
        {
            Wan_Visibility = Visibility.Visible;
            Lte_Visibility = Visibility.Collapsed;
            Wifi_Visibility = Visibility.Collapsed;

            var getIPCmd = ATCmdIndex.Get("get_ip", "plcnet210").ToCmd();

            var results = await deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, new string[]{getIPCmd});

            var ret_ip = results.MatchResult(getIPCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ip"), "get ip");
            // 设备地址
            Wan_IP = ret_ip.QueryResults[0];
        }

        /// <summary>
        /// Sends get_ip, get_ltemode and get_ltesig in one cloud call and reads the first field of
        /// each; the signal field must parse as an int.
        /// </summary>
        [Obsolete("暂时去掉")]
        private async Task LoadCloudLTePanel(string sn)
        {
            Wan_Visibility = Visibility.Collapsed;
            Lte_Visibility = Visibility.Visible;
            Wifi_Visibility = Visibility.Collapsed;

            var getIPCmd = ATCmdIndex.Get("get_ip", "plcnet210").ToCmd();
            var getLTEModeCmd = ATCmdIndex.Get("get_ltemode", "plcnet210").ToCmd();
            var getLTESigCmd = ATCmdIndex.Get("get_ltesig", "plcnet210").ToCmd();

            var results = await deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { getIPCmd, getLTEModeCmd,getLTESigCmd});

            var ret_ip = results.MatchResult(getIPCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ip"), "get ip");
            Lte_IP = ret_ip.QueryResults[0];

            var ret_ltemode = results.MatchResult(getLTEModeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ltemode"), "get ltemode");
            // 当前模式
            Lte_NetworkType = ret_ltemode.QueryResults[0];


            var ret_ltesig = results.MatchResult(getLTESigCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ltesig"), "get ltesig");

            // 信号
            Lte_SignalStrength = int.Parse(ret_ltesig.QueryResults[0]);
        }

        /// <summary>
        /// Same shape as the LTE loader, with get_wslk for the link text and get_wsig for the
        /// signal strength.
        /// </summary>
        [Obsolete("暂时去掉")]
        private async Task LoadCloudWIFIPanel(string sn)
        {
            Wan_Visibility = Visibility.Collapsed;
            Lte_Visibility = Visibility.Collapsed;
            Wifi_Visibility = Visibility.Visible;

            var getIPCmd = ATCmdIndex.Get("get_ip", "plcnet210").ToCmd();
            var getWSLKModeCmd = ATCmdIndex.Get("get_wslk", "plcnet210").ToCmd();
            var getWSIGCmd = ATCmdIndex.Get("get_wsig", "plcnet210").ToCmd();

            var results = await deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { getIPCmd, getWSLKModeCmd, getWSIGCmd });


            var ret_ip = results.MatchResult(getIPCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ip"), "get ip");
            Wifi_IP = ret_ip.QueryResults[0];

            var ret_wslk = results.MatchResult(getWSLKModeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wslk"), "get wslk");
            // 当前模式
            Wifi_Info = ret_wslk.QueryResults[0];


            var ret_wsig = results.MatchResult(getWSIGCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wsig"), "get wsig");


            // 信号
            Wifi_SignalStrength = int.Parse(ret_wsig.QueryResults[0]);
        }




        /// <summary>
        /// Reads the serial number from deviceSn, not from a parameter; the parameter only selects
        /// the target property. "c" and "p" send the identical get_pingsvr request to PING_HOST and
        /// differ only in which property receives the answer.
        /// </summary>
        private async Task PingCloud(string type)
        {
            if (type == "c")
            {
                // Only the delay text is updated here. FenrinixCloudDelayVisibility is left
                // untouched, so it stays as ClearPanel left it.
                FenrinixCloudDelay = await LoadCloudDelay(deviceSn);
            }
            else if (type == "p")
            {
                PrivateCloudDelay = await LoadCloudDelay(deviceSn);
            }

        }

        /// <summary>
        /// Socket counterpart of LoadCloudDelay with the same prefix stripping and error wrapping;
        /// here the await has no ConfigureAwait(false).
        /// </summary>
        private async Task<string> LoadLocalDelay(string sn)
        {
            var tuple = await deviceManager.TrySendSocketJsonATCmdParseRaw(sn, ATCmdIndex.Get("get_pingsvr", "plcnet210").ToCmd(PING_HOST), TimeSpan.FromSeconds(10), encoding);

            if (tuple.Item1)
            {
                if (tuple.Item2.QueryResults[0].StartsWith("+PINGSVR:"))
                {
                    return tuple.Item2.QueryResults[0].Substring("+PINGSVR:".Length);
                }
                return tuple.Item2.QueryResults[0];
            }
            else
            {
                throw new Exception("get pingsvr " + tuple.Item3.Message, tuple.Item3);
            }
        }

        /// <summary>
        /// The three socket loaders match their cloud counterparts except that they send through
        /// SendSocketJsonATCmds.
        /// </summary>
        [Obsolete("暂时去掉")]
        private async Task LoadLocalWANPanel(string sn)
        {
            Wan_Visibility = Visibility.Visible;
            Lte_Visibility = Visibility.Collapsed;
            Wifi_Visibility = Visibility.Collapsed;

            var getIPCmd = ATCmdIndex.Get("get_ip", "plcnet210").ToCmd();
            var results = await deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { getIPCmd });


            var ret_ip = results.MatchResult(getIPCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ip"), "get ip");
            //设备地址
            Wan_IP = ret_ip.QueryResults[0];
        }

        [Obsolete("暂时去掉")]
        private async Task LoadLocalLTePanel(string sn)
        {
            Wan_Visibility = Visibility.Collapsed;
            Lte_Visibility = Visibility.Visible;
            Wifi_Visibility = Visibility.Collapsed;

            var getIPCmd = ATCmdIndex.Get("get_ip", "plcnet210").ToCmd();
            var getLTEModeCmd = ATCmdIndex.Get("get_ltemode", "plcnet210").ToCmd();
            var getLTESigCmd = ATCmdIndex.Get("get_ltesig", "plcnet210").ToCmd();

            var results = await deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { getIPCmd, getLTEModeCmd, getLTESigCmd});

            var ret_ip = results.MatchResult(getIPCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ip"), "get ip");
            // 设备地址
            Lte_IP = ret_ip.QueryResults[0];


            var ret_ltemode = results.MatchResult(getLTEModeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ltemode"), "get ltemode");
            // 当前模式
            Lte_NetworkType = ret_ltemode.QueryResults[0];

            var ret_ltesig = results.MatchResult(getLTESigCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ltesig"), "get ltesig");

            // 信号
            Lte_SignalStrength = int.Parse(ret_ltesig.QueryResults[0]);
        }

        [Obsolete("暂时去掉")]
        private async Task LoadLocalWIFIPanel(string sn)
        {
            Wan_Visibility = Visibility.Collapsed;
            Lte_Visibility = Visibility.Collapsed;
            Wifi_Visibility = Visibility.Visible;

            var getIPCmd = ATCmdIndex.Get("get_ip", "plcnet210").ToCmd();
            var getWSLKModeCmd = ATCmdIndex.Get("get_wslk", "plcnet210").ToCmd();
            var getWSIGCmd = ATCmdIndex.Get("get_wsig", "plcnet210").ToCmd();

            var results = await deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { getIPCmd, getWSLKModeCmd, getWSIGCmd });

            var ret_ip = results.MatchResult(getIPCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "ip"), "get ip");
            //设备地址
            Wifi_IP = ret_ip.QueryResults[0];


            var ret_wslk = results.MatchResult(getWSLKModeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wslk"), "get wslk");
            // SSID和密码
            // 当前模式

            Wifi_Info = ret_wslk.QueryResults[0];


            var ret_wsig = results.MatchResult(getWSIGCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wsig"), "get wsig");

            // 信号
            Wifi_SignalStrength = int.Parse(ret_wsig.QueryResults[0]);
        }



        /// <summary>
        /// Same selector rule and shared request as PingCloud, sent over the socket transport.
        /// </summary>
        private async Task PingLocal(string type)
        {
            if (type == "c")
            {
                FenrinixCloudDelay = await LoadLocalDelay(deviceSn);
            }
            else if (type == "p")
            {
                PrivateCloudDelay = await LoadLocalDelay(deviceSn);
            }

        }


        #endregion
    }
}
