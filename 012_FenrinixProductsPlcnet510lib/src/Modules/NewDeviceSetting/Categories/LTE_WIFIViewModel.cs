/*
 * Shows and edits the LTE and Wi-Fi settings of the device selected in the device tree, reading
 * them from the device and writing them back as AT commands. The node type decides the transport:
 * a Device node goes through the cloud send methods and a LocalDevice node through the socket JSON
 * send methods, with the same command sequence on both paths. Read, Active and Export all reach
 * the device through LoadPanel, which clears the fields and then loads them. Write and Import run
 * Verify and then the write method for the node type. The private fields are the shared state:
 * loads set them through the properties, while Verify and the writers read the fields directly, so
 * a write sends exactly what the panel holds at that moment.
 */
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Autofac;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection.Emit;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Fenrinix.Products.Plcnet510lib.Internals;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using CyroTo;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.UI.Wpf.Utils;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    internal class LTE_WIFIViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        /// <summary>
        /// Required by every load and write, so the constructor rejects null; the logger is not
        /// checked and is only used by Write's error callback.
        /// </summary>
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;
        private bool lTEEnable;
        private bool apnEnable;
        private string ap = string.Empty;
        private string userName = string.Empty;
        private string password = string.Empty;
        /// <summary>
        /// 3 is also the value ClearPanel restores and the value the writers send when the APN is
        /// turned off.
        /// </summary>
        private int lteAuth = 3;
        private bool wifiEnable;
        /// <summary>
        /// Holds the device-side value, either "wwan" or "wlan", as listed in Wifi_Modes; loads and
        /// writes compare against these exact strings, and any other value skips the SSID and
        /// password step.
        /// </summary>
        private string wifi_Mode = "wwan";
        /// <summary>
        /// These fields start as null rather than empty, until ClearPanel or a load sets them;
        /// Verify's IsNullOrEmpty check on the SSID rejects both null and empty.
        /// </summary>
        private string wifi_SSID ;
        private string wifi_Pwd ;
        private int wifiDhcp = 1;
        private string wifi_IP ;
        private string wifi_Mask ;
        private string wifi_GW ;
        private string wifi_DNS ;
        [Obsolete("", true)]
        private int wifi_Auth = 0;
        /// <summary>
        /// One encoding shared by every single-command send in the load and write paths.
        /// </summary>
        private static Encoding encoding = Encoding.UTF8;

        public LTE_WIFIViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger= logger;
        }

        /// <summary>
        /// A new collection is built on each get; Value is what Wifi_Mode stores and what
        /// set_wfmode sends, and Name is the text shown in the list.
        /// </summary>
        public ObservableCollection<ComboxItem<string>> Wifi_Modes => new ObservableCollection<ComboxItem<string>>([
            new (){ Value = "wwan", Name="station"},
            new (){ Value = "wlan", Name="ap"}]);

        /// <summary>
        /// Each setter goes through SetProperty so bound controls see values set by loads,
        /// ClearPanel and Import.
        /// </summary>
        public bool LTEEnable { get => lTEEnable; set => SetProperty(ref lTEEnable, value); }
        public bool APNEnable { get => apnEnable; set => SetProperty(ref apnEnable, value); }
        public string Ap { get => ap; set => SetProperty(ref ap, value); }
        public string UserName { get => userName; set => SetProperty(ref userName, value); }
        public string Password { get => password; set => SetProperty(ref password, value); }
        public int LteAuth { get => lteAuth; set => SetProperty(ref lteAuth, value); }
        public bool WifiEnable { get => wifiEnable; set => SetProperty(ref wifiEnable, value); }
        public string Wifi_Mode { get => wifi_Mode; set => SetProperty(ref wifi_Mode, value); }
        public string Wifi_SSID { get => wifi_SSID; set => SetProperty(ref wifi_SSID, value); }
        public string Wifi_Pwd { get => wifi_Pwd; set => SetProperty(ref wifi_Pwd, value); }
        public int WifiDhcp { get => wifiDhcp; set => SetProperty(ref wifiDhcp, value); }
        public string Wifi_IP { get => wifi_IP; set => SetProperty(ref wifi_IP, value); }
        public string Wifi_Mask { get => wifi_Mask; set => SetProperty(ref wifi_Mask, value); }
        public string Wifi_GW { get => wifi_GW; set => SetProperty(ref wifi_GW, value); }
        public string Wifi_DNS { get => wifi_DNS; set => SetProperty(ref wifi_DNS, value); }
        [Obsolete("", true)]
        public int Wifi_Auth { get => wifi_Auth; set => SetProperty(ref wifi_Auth, value); }

        /// <summary>
        /// Each read of these properties creates a new AsyncCommand around Read or Write; the
        /// command parameter is ignored by both.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);
        public ICommand WriteCommand => new AsyncCommand<object>(Write);

        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // Blocks the caller until the read completes, so callers run it off the UI thread,
            // which Read's progress dialog needs.
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();        
        }

        /// <summary>
        /// Waits one second on a pool thread and then loads the panel without a progress dialog;
        /// ContinueWith runs for any outcome, so fin is invoked on the UI dispatcher even if
        /// loading faulted.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                Active();
            }).ContinueWith(t=>Application.Current.Invoke(fin));
        }

        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// Clears first, so an offline node or a node of any other type leaves defaults in the
        /// panel instead of the previous device's values. A null isOnline counts as online, and
        /// only an explicit false stops the load. The tag's type follows the node type: Dev for a
        /// cloud Device, DiscoveredDevice for a LocalDevice.
        /// </summary>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            ClearPanel();
            if (isOnline.HasValue && !isOnline.Value) { return; }
            if (devType == DevTreeNodeType.Device)
            {
                Dev dev = (Dev)tag;   
                // For example, a Device node whose isOnline is null reaches here and loads over
                // the cloud using the tag cast to Dev.
                LoadCloudDevInfo(_sn, dev.Mac);               

            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                DiscoveredDevice dev = (DiscoveredDevice)tag;

                LoadLocalDevInfo(dev.Ver, _sn, dev.MAC);
                return;
            }
        }

        /// <summary>
        /// Resets to the field defaults, with one difference: the SSID, password and address fields
        /// become empty strings instead of null.
        /// </summary>
        private void ClearPanel()
        {
            LTEEnable = false;
            APNEnable =false;
            Ap = string.Empty;
            UserName = string.Empty;
            Password = string.Empty;
            LteAuth = 3;
            WifiEnable = false;
            Wifi_Mode = "wwan";
            Wifi_SSID = "";
            Wifi_Pwd = "";
            WifiDhcp = 1;
            Wifi_IP = string.Empty;
            Wifi_Mask = string.Empty;
            Wifi_GW = string.Empty;
            Wifi_DNS = string.Empty;
        }

        /// <summary>
        /// Uses the same selection check as Read, but errors from LoadPanel are shown through
        /// ShowWhenThrowError rather than inside a progress dialog.
        /// </summary>
        private void Active()
        {
            string msg = default, _sn = default;
            DevTreeNodeType devType = default;
            object tag = default;
            bool? isOnline = default;
            // When no device is selected or it cannot be connected, nothing happens and the panel
            // keeps its current values.
            if (Application.Current
                .GetCurrentSelectedDeviceAndCanConnect(out msg, out _sn, out devType, out tag, out isOnline))
            {
                Application.Current.ShowWhenThrowError(() => LoadPanel(_sn, devType, tag, isOnline));
            }
        }

        /// <summary>
        /// LoadPanel blocks on its own sends, so the delegate returns a completed task only after
        /// all reads are done, and the dialog stays open until then.
        /// </summary>
        private async Task Read(object e)
        {
            string msg = default, _sn = default;
            DevTreeNodeType devType = default;
            object tag = default;
            bool? isOnline = default;
            if(Application.Current
                .GetCurrentSelectedDeviceAndCanConnect(out msg, out _sn, out devType, out tag, out isOnline))
            {
               await Application.Current.ShowProgressDialogTask(() =>
               {
                   LoadPanel(_sn, devType, tag, isOnline);

                   return Task.CompletedTask;
               });
            }
        }

        /// <summary>
        /// Before writing, refuses a device that is explicitly offline and shows a message box; a
        /// null isOnline goes ahead. Validation and every send run inside one progress dialog, so
        /// an exception from either is turned into a message by GetFriendlyError and then logged by
        /// the last callback.
        /// </summary>
        private async Task Write(object e)
        {
            string msg = default, _sn = default;
            DevTreeNodeType devType = default;
            object tag = default;
            bool? isOnline = default;
            if (Application.Current.
               GetCurrentSelectedDeviceAndCanConnect(out msg, out _sn, out devType, out tag, out isOnline))
            {
                if (isOnline.HasValue && !isOnline.Value)
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"), "");
                    return;
                }

                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    // Verify runs before any command is sent, so invalid input leaves the device
                    // unchanged.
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
                }, null, ex => Internals.ExceptionsHelper.GetFriendlyError(ex, 1), (ex, errorMessage) =>
                {
                    // The friendly message is appended to the log text, and the exception is
                    // passed along with it.
                    logger.Error("Send AT command failed!" + errorMessage, ex, "LTE_WIFIViewModel");
                });
            }
        }

        /// <summary>
        /// Sends three queries in one cloud batch with a five-second timeout and matches each reply
        /// to its command, then loads the Wi-Fi details one query at a time. Every call blocks with
        /// GetResult, so this must run off the UI thread. Numeric replies go through int.Parse, so
        /// a non-numeric value throws a FormatException and stops the load partway.
        /// </summary>
        private void LoadCloudDevInfo(string sn, string mac)
        {
            var cmd = ATCmdIndex.Get("get_ltesw", "plcnet510").ToCmd();
            var cmd2 = ATCmdIndex.Get("get_apn", "plcnet510").ToCmd();
            var cmd3 = ATCmdIndex.Get("get_wifisw", "plcnet510").ToCmd();
            MqttA_ATResult[] v2 = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, cmd, cmd2, cmd3).ConfigureAwait(false).GetAwaiter().GetResult();
            ATCommandResult v2_0 = v2.MatchResult(cmd, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("ltesw"),"get ltesw");
            // Only "1" enables the switch: a reply of "0" gives false, and "1" gives true.
            LTEEnable = int.Parse(v2_0.QueryResults[0]) == 1;
            // Unlike ltesw and wifisw, a missing apn reply is tolerated: TryMatchResult returns
            // false, and the APN fields keep the values ClearPanel set.
            bool tryResult = v2.TryMatchResult(cmd2, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("apn"),"get apn",out var v2_1,out var v2_1_error);
            if (tryResult)
            {
                // The reply fields are, in order: enable, access point, user name, password and
                // auth. For example, a reply whose fields are "1", a name, a user, a password and
                // "2" gives APNEnable true and LteAuth 2.
                APNEnable = int.Parse(v2_1.QueryResults[0]) == 1;
                Ap = v2_1.QueryResults[1];
                UserName = v2_1.QueryResults[2];
                Password = v2_1.QueryResults[3];
                LteAuth = int.Parse(v2_1.QueryResults[4]);
            }
            ATCommandResult v2_2 = v2.MatchResult(cmd3, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("wifisw"),"get wifisw");
            WifiEnable = int.Parse(v2_2.QueryResults[0]) == 1;
            // The Wi-Fi mode and address details are loaded even when the Wi-Fi switch is off.
            LoadCloudWifiInfo();

            // Each Try call returns a tuple of success flag, result and exception. On failure it
            // is rethrown as a new Exception with the command name prefixed and the original
            // exception kept as the inner one.
            void LoadCloudWifiInfo()
            {
                var wfmode = deviceManager.TrySendCloudATCmdParse(sn, ATCmdIndex.Get("get_wfmode", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
                if (wfmode.Item1)
                {
                    Wifi_Mode = wfmode.Item2.QueryResults[0];
                    // The property setter has already stored the reply in the field, so this
                    // branches on the device's reported mode.
                    if (wifi_Mode.Equals("wwan"))
                    {
                        var wsta = deviceManager.TrySendCloudATCmdParse(sn, ATCmdIndex.Get("get_wsta", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
                        if (wsta.Item1)
                        {
                            Wifi_SSID = wsta.Item2.QueryResults[0];
                            Wifi_Pwd = wsta.Item2.QueryResults[1];
                        }
                        else
                        {
                            throw new Exception("get wsta " + wsta.Item3.Message, wsta.Item3);
                        }
                    }
                    else if (wifi_Mode.Equals("wlan"))
                    {
                        var wap = deviceManager.TrySendCloudATCmdParse(sn, ATCmdIndex.Get("get_wap", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
                        if (wap.Item1)
                        {
                            Wifi_SSID = wap.Item2.QueryResults[0];
                            Wifi_Pwd = wap.Item2.QueryResults[1];
                        }
                        else
                        {
                            throw new Exception("get wap " + wap.Item3.Message, wap.Item3);
                        }
                    }
                    // DHCP and address settings are fetched in one batch for both modes, including
                    // when the mode matched neither branch.
                    var dhcpCmd = ATCmdIndex.Get("get_wifidhcp", "plcnet510").ToCmd();
                    var nsCmd = ATCmdIndex.Get("get_wifins", "plcnet510").ToCmd();
                    MqttA_ATResult[] v3 = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, dhcpCmd, nsCmd).ConfigureAwait(false).GetAwaiter().GetResult();
                    ATCommandResult dhcp = v3.MatchResult(dhcpCmd, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("wifidhcp"), "get wifidhcp");
                    // Verify treats 0 as static addressing that needs all four address fields; the
                    // default is 1.
                    WifiDhcp = int.Parse(dhcp.QueryResults[0]);
                    ATCommandResult ns = v3.MatchResult(nsCmd, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("wifins"), "get wifins");
                    // The reply fields are, in order: IP, mask, gateway and DNS.
                    Wifi_IP = ns.QueryResults[0];
                    Wifi_Mask = ns.QueryResults[1];
                    Wifi_GW = ns.QueryResults[2];
                    Wifi_DNS = ns.QueryResults[3];
                }
                else
                {
                    throw new Exception("get wfmode " + wfmode.Item3.Message, wfmode.Item3);
                }
            }
        }
        /// <summary>
        /// Follows the same query sequence and reply parsing as LoadCloudDevInfo, but over the
        /// local socket JSON calls; a change to one path's parsing has to be repeated in the other.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var cmd = ATCmdIndex.Get("get_ltesw", "plcnet510").ToCmd();
            var cmd2 = ATCmdIndex.Get("get_apn", "plcnet510").ToCmd();
            var cmd3 = ATCmdIndex.Get("get_wifisw", "plcnet510").ToCmd();
            MqttA_ATResult[] v2 = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5),null, cmd, cmd2, cmd3).ConfigureAwait(false).GetAwaiter().GetResult();
            ATCommandResult v_0 = v2.MatchResult(cmd, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("ltesw"),"get ltesw");
            LTEEnable = int.Parse(v_0.QueryResults[0]) == 1;
            bool tryResult = v2.TryMatchResult(cmd2, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("apn"),"get apn",out var v2_0,out var v2_0_error);
            if (tryResult)
            {
                APNEnable = int.Parse(v2_0.QueryResults[0]) == 1;
                Ap = v2_0.QueryResults[1];
                UserName = v2_0.QueryResults[2];
                Password = v2_0.QueryResults[3];
                LteAuth = int.Parse(v2_0.QueryResults[4]);
            }
            ATCommandResult v2_1 = v2.MatchResult(cmd3, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("wifisw"),"get wifisw");
            WifiEnable = int.Parse(v2_1.QueryResults[0]) == 1;
            // As on the cloud path, Wi-Fi details load even when the Wi-Fi switch is off.
            LoadLocalWifiInfo();

            void LoadLocalWifiInfo()
            {
                var wfmode = deviceManager.TrySendSocketJsonATCmdParse(sn, ATCmdIndex.Get("get_wfmode", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
                if (wfmode.Item1)
                {
                    Wifi_Mode = wfmode.Item2.QueryResults[0];
                    if (wifi_Mode.Equals("wwan"))
                    {
                        var wsta = deviceManager.TrySendSocketJsonATCmdParse(sn, ATCmdIndex.Get("get_wsta", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
                        if (wsta.Item1)
                        {
                            Wifi_SSID = wsta.Item2.QueryResults[0];
                            Wifi_Pwd = wsta.Item2.QueryResults[1];
                        }
                        else
                        {
                            throw new Exception("get wsta " + wsta.Item3.Message, wsta.Item3);
                        }
                    }
                    else if (wifi_Mode.Equals("wlan"))
                    {
                        var wap = deviceManager.TrySendSocketJsonATCmdParse(sn, ATCmdIndex.Get("get_wap", "plcnet510").ToCmd(), TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query).ConfigureAwait(false).GetAwaiter().GetResult();
                        if (wap.Item1)
                        {
                            Wifi_SSID = wap.Item2.QueryResults[0];
                            Wifi_Pwd = wap.Item2.QueryResults[1];
                        }
                        else
                        {
                            throw new Exception("get wap " + wap.Item3.Message, wap.Item3);
                        }
                    }
                    var dhcpCmd = ATCmdIndex.Get("get_wifidhcp", "plcnet510").ToCmd();
                    var nsCmd = ATCmdIndex.Get("get_wifins", "plcnet510").ToCmd();
                    MqttA_ATResult[] v3 = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, dhcpCmd, nsCmd).ConfigureAwait(false).GetAwaiter().GetResult();
                    ATCommandResult dhcp = v3.MatchResult(dhcpCmd, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("wifidhcp"), "get wifidhcp");
                    WifiDhcp = int.Parse(dhcp.QueryResults[0]);
                    ATCommandResult ns = v3.MatchResult(nsCmd, Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result").FormatTo("wifins"), "get wifins");
                    Wifi_IP = ns.QueryResults[0];
                    Wifi_Mask = ns.QueryResults[1];
                    Wifi_GW = ns.QueryResults[2];
                    Wifi_DNS = ns.QueryResults[3];
                }
                else
                {
                    throw new Exception("get wfmode " + wfmode.Item3.Message, wfmode.Item3);
                }
            }
        }

        /// <summary>
        /// Reads the fields and throws on the first rule that fails; it returns nothing and changes
        /// no state. The APN rules apply only when LTE and APN are both on, because the writers
        /// blank the APN fields otherwise. The access point, user name and LTE password must be 0
        /// to 64 characters, using only letters, digits, underscore and asterisk.
        /// </summary>
        private void Verify()
        {
            if (lTEEnable && apnEnable)
            {
                ThrowHelper.CheckLength(ap, Application.Current.FindResourceSafe<string>("Dict_String_Template_Length")
                    .FormatTo(Application.Current.FindResourceSafe("Setting_Access_Point"), "0-64"), 0, 64);
                ThrowHelper.CheckCharacter(ap, Application.Current.FindResourceSafe<string>("Dict_String_Template_Character_Invalid")
                    .FormatTo(Application.Current.FindResourceSafe("Setting_Access_Point"), Application.Current.FindResourceSafe("Dict_String_Template_Character_Letters_Num_Underline_Asterisk")),
                    ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers | ThrowHelper.Characters.Underline | ThrowHelper.Characters.Asterisk);
                ThrowHelper.CheckLength(userName, Application.Current.FindResourceSafe<string>("Dict_String_Template_Length")
                    .FormatTo(Application.Current.FindResourceSafe("Setting_User_Name"), "0-64"), 0, 64);
                ThrowHelper.CheckCharacter(userName, Application.Current.FindResourceSafe<string>("Dict_String_Template_Character_Invalid")
                    .FormatTo(Application.Current.FindResourceSafe("Setting_User_Name"), Application.Current.FindResourceSafe("Dict_String_Template_Character_Letters_Num_Underline_Asterisk")),
                    ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers | ThrowHelper.Characters.Underline | ThrowHelper.Characters.Asterisk);
                ThrowHelper.CheckLength(password, Application.Current.FindResourceSafe<string>("Dict_String_Template_Length")
                    .FormatTo(Application.Current.FindResourceSafe("Status_Panel_LTE_WIFI_Password"), "0-64"), 0, 64);
                ThrowHelper.CheckCharacter(password, Application.Current.FindResourceSafe<string>("Dict_String_Template_Character_Invalid")
                    .FormatTo(Application.Current.FindResourceSafe("Status_Panel_LTE_WIFI_Password"), Application.Current.FindResourceSafe("Dict_String_Template_Character_Letters_Num_Underline_Asterisk")),
                    ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers | ThrowHelper.Characters.Underline | ThrowHelper.Characters.Asterisk);
            }
            // Every Wi-Fi rule is skipped when Wi-Fi is off, even though the load still filled in
            // the Wi-Fi fields.
            if (wifiEnable)
            {
                // An empty SSID is rejected in both modes before any mode-specific rule runs.
                if(String.IsNullOrEmpty(wifi_SSID)) { throw CyroTo.UI.Wpf.Utils.Exceptions.Throw("Dict_String_Template_CanNot_Empty", "SSID"); }
                // In ap mode the password label reads 8-32 and allows only letters, digits and
                // underscore; for example, a three-character password fails the length check. The
                // SSID character check here takes the backslash character instead of a
                // character-class set.
                if (wifi_Mode.Equals("wlan"))
                {
                    ThrowHelper.CheckCharacter(wifi_SSID, Application.Current.FindResourceSafe<string>("Dict_String_Template_Invalid")
                        .FormatTo("SSID", "8-32"),'\\');
                    ThrowHelper.CheckLength(wifi_Pwd, Application.Current.FindResourceSafe<string>("Dict_String_Template_Length")
                        .FormatTo(Application.Current.FindResourceSafe("Dict_Password"), "8-32"), 8, 32);
                    ThrowHelper.CheckCharacter(wifi_Pwd, Application.Current.FindResourceSafe<string>("Dict_String_Template_Character_Invalid")
                        .FormatTo(Application.Current.FindResourceSafe("Dict_Password"), Application.Current.FindResourceSafe("Dict_String_Template_Character_Letters_Num_Underline")),
                        ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers | ThrowHelper.Characters.Underline);

                }
                else if (wifi_Mode.Equals("wwan"))
                {
                    // In station mode only a maximum password length of 32 is checked, so an empty
                    // password passes.
                    ThrowHelper.CheckLengthMax(wifi_Pwd, Application.Current.FindResourceSafe<string>("Dict_String_Template_Length")
                        .FormatTo(Application.Current.FindResourceSafe("Dict_Password"), "0-32"), 32);

                }
                // Only 0 triggers the static address checks; these check that each field is
                // present, not its format.
                if (wifiDhcp == 0)
                {
                    ThrowHelper.CheckNullOrEmpty(wifi_IP, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")
                        .FormatTo("IP"));
                    ThrowHelper.CheckNullOrEmpty(wifi_Mask, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")
                        .FormatTo(Application.Current.FindResourceSafe("Status_Panel_Net_Mask")));
                    ThrowHelper.CheckNullOrEmpty(wifi_GW, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")
                        .FormatTo(Application.Current.FindResourceSafe("Status_Panel_Net_GW")));

                    ThrowHelper.CheckNullOrEmpty(wifi_DNS, Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty")
                        .FormatTo("DNS"));
                }
            }
        }

        /// <summary>
        /// Sends one command at a time, in this order: LTE switch, APN (only when LTE is on), Wi-Fi
        /// switch, then mode and the mode-specific settings (only when Wi-Fi is on). Each send is
        /// awaited before the next one starts. The APN command goes through the Try variant, which
        /// returns its outcome as a tuple rather than from a plain send.
        /// </summary>
        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            var cmd = ATCmdIndex.Get("set_ltesw", "plcnet510").ToCmd(lTEEnable ? 1 : 0);
            await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);

            if (lTEEnable)
            {
                // When the APN is off, the fields are reset through the properties so the panel
                // shows the blanks. set_apn then carries 0, three empty strings and auth 3.
                if (!apnEnable) { Ap = string.Empty; UserName = string.Empty; Password = string.Empty; LteAuth = 3; }
                var cmd2 = ATCmdIndex.Get("set_apn", "plcnet510").ToCmd(apnEnable ? 1 : 0, Ap, userName, password, lteAuth);
                var (success, result, exception) = await deviceManager.TrySendCloudATCmdParse(sn, cmd2, TimeSpan.FromSeconds(5), encoding);
            }
            var cmd3 = ATCmdIndex.Get("set_wifisw", "plcnet510").ToCmd(wifiEnable ? 1 : 0);
            await deviceManager.SendCloudATCmdParse(sn, cmd3, TimeSpan.FromSeconds(5), encoding);

            if (wifiEnable)
            {
                var cmd4 = ATCmdIndex.Get("set_wfmode", "plcnet510").ToCmd(wifi_Mode);
                await deviceManager.SendCloudATCmdParse(sn, cmd4, TimeSpan.FromSeconds(5), encoding);

                // Station mode sends SSID and password, then DHCP, then the four address fields,
                // whatever they hold when DHCP is 1. AP mode sends only SSID and password.
                if (wifi_Mode.Equals("wwan"))
                {
                    var cmd5 = ATCmdIndex.Get("set_wsta", "plcnet510").ToCmd(wifi_SSID, wifi_Pwd);
                    await deviceManager.SendCloudATCmdParse(sn, cmd5, TimeSpan.FromSeconds(5), encoding);

                    var cmd6 = ATCmdIndex.Get("set_wifidhcp", "plcnet510").ToCmd(wifiDhcp);
                    await deviceManager.SendCloudATCmdParse(sn, cmd6, TimeSpan.FromSeconds(5), encoding);

                    var cmd7 = ATCmdIndex.Get("set_wifins", "plcnet510").ToCmd(wifi_IP, wifi_Mask, wifi_GW, wifi_DNS);
                    await deviceManager.SendCloudATCmdParse(sn, cmd7, TimeSpan.FromSeconds(5), encoding);
                }
                else if (wifi_Mode.Equals("wlan"))
                {
                    var cmd5 = ATCmdIndex.Get("set_wap", "plcnet510").ToCmd(wifi_SSID, wifi_Pwd);
                    await deviceManager.SendCloudATCmdParse(sn, cmd5, TimeSpan.FromSeconds(5), encoding);
                }
            }
        }
        /// <summary>
        /// Mirrors WriteCloudDevInfo command for command over the local socket JSON calls; the
        /// order and conditions must stay the same on both paths.
        /// </summary>
        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            var cmd = ATCmdIndex.Get("set_ltesw", "plcnet510").ToCmd(lTEEnable ? 1 : 0);
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);

            if (lTEEnable)
            {
                // As on the cloud path, turning the APN off resets the panel fields and sends 0,
                // three empty strings and auth 3.
                if (!apnEnable) { Ap = string.Empty; UserName = string.Empty; Password = string.Empty; LteAuth = 3; }
                var cmd2 = ATCmdIndex.Get("set_apn", "plcnet510").ToCmd(apnEnable ? 1 : 0, Ap, userName, password, lteAuth);
                var(success, result, exception) = await deviceManager.TrySendSocketJsonATCmdParse(sn, cmd2, TimeSpan.FromSeconds(5), encoding);
            }
            var cmd3 = ATCmdIndex.Get("set_wifisw", "plcnet510").ToCmd(wifiEnable ? 1 : 0);
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd3, TimeSpan.FromSeconds(5), encoding);

            if (wifiEnable)
            {
                var cmd4 = ATCmdIndex.Get("set_wfmode", "plcnet510").ToCmd(wifi_Mode);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd4, TimeSpan.FromSeconds(5), encoding);

                // Only station mode sends the DHCP and address commands after the SSID and
                // password.
                if (wifi_Mode.Equals("wwan"))
                {
                    var cmd5 = ATCmdIndex.Get("set_wsta", "plcnet510").ToCmd(wifi_SSID, wifi_Pwd);
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd5, TimeSpan.FromSeconds(5), encoding);

                    var cmd6 = ATCmdIndex.Get("set_wifidhcp", "plcnet510").ToCmd(wifiDhcp);
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd6, TimeSpan.FromSeconds(5), encoding);

                    var cmd7 = ATCmdIndex.Get("set_wifins", "plcnet510").ToCmd(wifi_IP, wifi_Mask, wifi_GW, wifi_DNS);
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd7, TimeSpan.FromSeconds(5), encoding);
                }
                else if (wifi_Mode.Equals("wlan"))
                {
                    var cmd5 = ATCmdIndex.Get("set_wap", "plcnet510").ToCmd(wifi_SSID, wifi_Pwd);
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd5, TimeSpan.FromSeconds(5), encoding);
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread and reloads the values from the device, so unsaved panel edits are
        /// replaced and not exported. Verify then runs on the loaded values, so a device whose
        /// current settings break a rule cannot be exported. Each key is "LTE_WIFI_" plus the field
        /// name, and Import reads the same keys with the same bool, string or int types.
        /// </summary>
        public Task<IDictionary<string, object>> Export()
        {
            return Task.Run<IDictionary<string, object>>(() =>
            {
                string msg = default, _sn = default;
                DevTreeNodeType devType = default;
                object tag = default;
                bool? isOnline = default;
                // Any failed selection check produces the device-must-be-online message, whatever
                // the actual reason.
                if (Application.Current
               .GetCurrentSelectedDeviceAndCanConnect(out msg, out _sn, out devType, out tag, out isOnline))
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    Verify();
                    var dict = new Dictionary<string, object>()
                    {
                        {"LTE_WIFI_lTEEnable",lTEEnable },
                        {"LTE_WIFI_apnEnable",apnEnable },
                        {"LTE_WIFI_ap",ap },
                        {"LTE_WIFI_userName",userName },
                        {"LTE_WIFI_password",password },
                        {"LTE_WIFI_lteAuth",lteAuth },
                        {"LTE_WIFI_wifiEnable",wifiEnable },
                        {"LTE_WIFI_wifi_Mode",wifi_Mode },
                        {"LTE_WIFI_wifi_SSID",wifi_SSID },
                        {"LTE_WIFI_wifi_Pwd",wifi_Pwd },
                        {"LTE_WIFI_wifiDhcp",wifiDhcp },
                        {"LTE_WIFI_wifi_IP",wifi_IP },
                        {"LTE_WIFI_wifi_Mask",wifi_Mask },
                        {"LTE_WIFI_wifi_GW",wifi_GW },
                        {"LTE_WIFI_wifi_DNS",wifi_DNS },
                    };
                    return dict;
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }

        /// <summary>
        /// Assigns each setting through its property, runs Verify and then writes to the device
        /// with the method matching the node type. Nothing is read back afterwards. For a node that
        /// is neither a Device nor a LocalDevice, the task completes after Verify without sending
        /// anything.
        /// </summary>
        public Task Import(IDictionary<string, object> dict)
        {
            return Task.Run(async () =>
            {
                string msg = default, _sn = default;
                DevTreeNodeType devType = default;
                object tag = default;
                bool? isOnline = default;
                if (Application.Current
               .GetCurrentSelectedDeviceAndCanConnect(out msg, out _sn, out devType, out tag, out isOnline))
                {
                    // Values go through the property setters, so the panel shows the imported
                    // settings; both enable flags are applied before Verify reads them.
                    dict.GetValueFromSetting<bool>("LTE_WIFI_lTEEnable", v => LTEEnable = v);
                    dict.GetValueFromSetting<bool>("LTE_WIFI_apnEnable", v => APNEnable = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_ap", v => Ap = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_userName", v => UserName = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_password", v => Password = v);
                    dict.GetValueFromSetting<int>("LTE_WIFI_lteAuth", v => LteAuth = v);
                    dict.GetValueFromSetting<bool>("LTE_WIFI_wifiEnable", v => WifiEnable = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_wifi_Mode", v => Wifi_Mode = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_wifi_SSID", v => Wifi_SSID = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_wifi_Pwd", v => Wifi_Pwd = v);
                    dict.GetValueFromSetting<int>("LTE_WIFI_wifiDhcp", v => WifiDhcp = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_wifi_IP", v => Wifi_IP = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_wifi_Mask", v => Wifi_Mask = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_wifi_GW", v => Wifi_GW = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI_wifi_DNS", v => Wifi_DNS = v);
                    // Runs after every assignment, so the rules see the complete imported set,
                    // including ones that depend on the mode and DHCP values.
                    Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        var dev = (Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);
                        return;
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var dev = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, dev.MAC);

                        return;
                    }
                }
                else
                {
                    // As in Export, any failed selection check is reported as the device needing
                    // to be online.
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }

    }
}
