/*
 * Reads and writes a device's LTE switch and APN settings (enable flag, access point, user name,
 * password, auth value) by sending AT commands, either through the cloud or over a local socket,
 * depending on the type of the selected device tree node. Read, Load and Active find the currently
 * selected device, then LoadPanel resets the bound properties and, unless the device is known to
 * be offline, fills them from the replies to get_ltesw and get_apn. Write and Import check the
 * values with Verify, send set_ltesw, and send set_apn only when LTE is enabled. Export reloads
 * from the device and returns a dictionary whose keys Import reads back. The backing fields are
 * the shared state, changed both by UI bindings and by these background tasks.
 */
using System;
using System.Collections.Generic;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using Fenrinix.Products.Plcnet210lib.Properties;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet210lib.Internals;
using CyroTo.UI.Wpf.Mvvm;
using Microsoft;
using AsyncAwaitBestPractices.MVVM;
using System.Windows.Input;
using System.Threading.Tasks;
using Ookii.Dialogs.Wpf;
using System.Windows;
using System.Text;
using CyroTo.UI.Wpf;
using System.Windows.Controls;
using Newtonsoft.Json;
using CyroTo.Models;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    internal class LTE_WIFIViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;

        /// <summary>
        /// Shared by all instances and passed to every set command sent by the two write methods.
        /// </summary>
        static Encoding encoding = Encoding.UTF8;

        public LTE_WIFIViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            // Only deviceManager is null-checked; logger is stored as given.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }

        private bool lTEEnable;
        public bool LTEEnable
        {
            get => lTEEnable;
            set => SetProperty(ref lTEEnable, value);
        }

        private bool apnEnable;
        public bool APNEnable
        {
            get => apnEnable;
            set => SetProperty(ref apnEnable, value);
        }

        private string ap = string.Empty;
        public string Ap
        {
            get => ap;
            set => SetProperty(ref ap, value);
        }

        private string userName = string.Empty;
        public string UserName
        {
            get => userName;
            set => SetProperty(ref userName, value);
        }

        private string password = string.Empty;
        public string Password
        {
            get => password;
            set => SetProperty(ref password, value);
        }

        /// <summary>
        /// 3 is the default auth value, and ClearPanel and both write methods reset to the same 3,
        /// so these four places must agree.
        /// </summary>
        private int lteAuth = 3;
        public int LteAuth
        {
            get => lteAuth;
            set => SetProperty(ref lteAuth, value);
        }

        /// <summary>
        /// Each read of these properties builds a new AsyncCommand instance.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);
        public ICommand WriteCommand => new AsyncCommand<object>(Write);

        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // Blocks the caller until Read finishes, including its progress dialog; the three
            // flags have no effect here.
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        void ICategoryViewModel.Active(Action fin)
        {
            // Waits one second on a pool thread before loading, then runs fin on the UI thread;
            // ContinueWith has no options, so fin runs even when Active threw.
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                Active();
            }).ContinueWith(t =>
            {
                Application.Current.Invoke(fin);
            });
        }

        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// Clears first so values from a previously selected device never stay on screen. isOnline
        /// false returns with the cleared defaults, but null (unknown) still tries the device. The
        /// tag cast depends on devType: a Dev for cloud nodes, a DiscoveredDevice for local ones,
        /// and any other node type leaves the panel cleared.
        /// </summary>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            ClearPanel();

            if (isOnline == false)
            {
                return;
            }

            if (devType == DevTreeNodeType.Device)
            {
                //load cloud device info
                var dev = (Dev)tag;
                LoadCloudDevInfo(_sn, dev.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                //load local device info
                var discoveredDevice = (DiscoveredDevice)tag;
                LoadLocalDevInfo(discoveredDevice.Ver, _sn, discoveredDevice.MAC);
            }
        }

        private void ClearPanel()
        {
            //reset property
            LTEEnable = false;
            APNEnable = false;
            Ap = string.Empty;
            UserName = string.Empty;
            Password = string.Empty;
            LteAuth = 3;
        }

        private void Active()
        {
            // Unlike Read, errors are shown without a progress dialog; when no device can be
            // selected nothing happens and msg is discarded.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string msg, out string _sn, out DevTreeNodeType devType,
               out object tag, out bool? isOnline))
            {
                Application.Current.ShowWhenThrowError(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                });
            }
        }

        private async Task Read(object e)
        {
            //get current selected device
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string msg, out string _sn, out DevTreeNodeType devType,
                out object tag, out bool? isOnline))
            {
                // LoadPanel blocks on its own sends, so the delegate does all its work
                // synchronously and then returns an already completed task.
                await Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    return Task.CompletedTask;

                }, showError: true);
            }
        }

        private async Task Write(object e)
        {
            //get current selected device
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string msg, out string _sn, out DevTreeNodeType devType,
                out object tag, out bool? isOnline))
            {
                // Write refuses a device marked offline with a message, whereas Read just shows
                // cleared defaults.
                if (isOnline == false)
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Msg_Device_Must_Online)), string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Verify runs inside the dialog task, so validation failures take the same error
                // path as failed sends: converted by GetFriendlyError and logged with the "Send AT
                // command failed!" prefix.
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    Verify();

                    if (devType == DevTreeNodeType.Device)
                    {
                        //write cloud device info
                        var dev = (Dev)tag;

                        await WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        //write local device info
                        var discoveredDevice = (DiscoveredDevice)tag;

                        await WriteLocalDevInfo(_sn, discoveredDevice.MAC);
                    }
                }, null, ex => ExceptionsHelper.GetFriendlyError(ex, 1), (ex, errorMessage) =>
                {
                    logger.Error("Send AT command failed!" + errorMessage, ex, nameof(LTE_WIFIViewModel));
                }, true, true, false, 1000);
            }
        }

        private void LoadCloudDevInfo(string sn, string mac)
        {
            // The variable's own name is the index key (nameof gives "get_ltesw"), so renaming the
            // variable changes which command is looked up.
            string get_ltesw = ATCmdIndex.Get(nameof(get_ltesw), "plcnet210").ToCmd();
            string get_apn = ATCmdIndex.Get(nameof(get_apn), "plcnet210").ToCmd();
            // Both queries go in one batch with a 5-second timeout and the call blocks; replies
            // are matched by command text below, not by their position in the array.
            MqttA_ATResult[] results = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { get_apn, get_ltesw }).ConfigureAwait(false).GetAwaiter().GetResult();

            // The LTE switch reply is required, and the formatted not-found message is handed to
            // MatchResult for when it is missing.
            ATCommandResult get_ltesw_result = results.MatchResult(get_ltesw, string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Msg_AT_Command_Not_Found_Result)), "ltesw"), "get ltesw");
            // Only the number 1 counts as enabled: "1" gives true, while "0" or "2" give false; a
            // non-numeric reply makes int.Parse throw.
            LTEEnable = int.Parse(get_ltesw_result.QueryResults[0]) == 1;

            // The APN reply is optional; if no match is found, the APN properties keep the
            // defaults ClearPanel set. Fields are read by position, e.g.
            // ["1","internet","u","p","2"] gives APNEnable true, Ap "internet", UserName "u",
            // Password "p", LteAuth 2.
            if (results.TryMatchResult(get_apn, string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Msg_AT_Command_Not_Found_Result)), "apn"), "get apn",
                out var get_apn_result, out _))
            {
                APNEnable = int.Parse(get_apn_result.QueryResults[0]) == 1;
                Ap = get_apn_result.QueryResults[1];
                UserName = get_apn_result.QueryResults[2];
                Password = get_apn_result.QueryResults[3];
                LteAuth = int.Parse(get_apn_result.QueryResults[4]);
            }
        }

        /// <summary>
        /// Same queries and parsing as LoadCloudDevInfo but sent as socket JSON, so any change to
        /// reply parsing has to be made in both methods.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            string get_ltesw = ATCmdIndex.Get(nameof(get_ltesw), "plcnet210").ToCmd();
            string get_apn = ATCmdIndex.Get(nameof(get_apn), "plcnet210").ToCmd();
            MqttA_ATResult[] results = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, new string[] { get_apn, get_ltesw }).ConfigureAwait(false).GetAwaiter().GetResult();

            ATCommandResult get_ltesw_result = results.MatchResult(get_ltesw, string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Msg_AT_Command_Not_Found_Result)), "ltesw"), "get ltesw");
            LTEEnable = int.Parse(get_ltesw_result.QueryResults[0]) == 1;

            if (results.TryMatchResult(get_apn, string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Msg_AT_Command_Not_Found_Result)), "apn"), "get apn",
                out var get_apn_result, out _))
            {
                APNEnable = int.Parse(get_apn_result.QueryResults[0]) == 1;
                Ap = get_apn_result.QueryResults[1];
                UserName = get_apn_result.QueryResults[2];
                Password = get_apn_result.QueryResults[3];
                LteAuth = int.Parse(get_apn_result.QueryResults[4]);
            }
        }

        /// <summary>
        /// Checks run only when both LTE and APN are enabled; otherwise any values pass, because
        /// the write methods blank them when APN is off. Each of the three strings must be 0 to 64
        /// characters long and use only letters, digits, underline or asterisk. The checks read the
        /// backing fields directly.
        /// </summary>
        private void Verify()
        {
            if (LTEEnable)
            {
                if (APNEnable)
                {

                    ThrowHelper.CheckLength(ap, string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Length)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Setting_Access_Point)), "0-64"), 0, 64);
                    ThrowHelper.CheckCharacter(ap,
                        string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Character_Invalid)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Setting_Access_Point)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Character_Letters_Num_Underline_Asterisk))), ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers | ThrowHelper.Characters.Underline | ThrowHelper.Characters.Asterisk);

                    ThrowHelper.CheckLength(userName, string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Length)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Setting_User_Name)), "0-64"), 0, 64);
                    ThrowHelper.CheckCharacter(userName,
                        string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Character_Invalid)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Setting_User_Name)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Character_Letters_Num_Underline_Asterisk))), ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers | ThrowHelper.Characters.Underline | ThrowHelper.Characters.Asterisk);

                    ThrowHelper.CheckLength(password, string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Length)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Status_Panel_LTE_WIFI_Password)), "0-64"), 0, 64);
                    ThrowHelper.CheckCharacter(password,
                        string.Format(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Character_Invalid)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Status_Panel_LTE_WIFI_Password)), Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Dict_String_Template_Character_Letters_Num_Underline_Asterisk))), ThrowHelper.Characters.Letters | ThrowHelper.Characters.Numbers | ThrowHelper.Characters.Underline | ThrowHelper.Characters.Asterisk);
                }
            }
        }

        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            //disable / enable 
            string cmd = ATCmdIndex.Get("set_ltesw", "plcnet210").ToCmd(LTEEnable ? 1 : 0);
            // The non-Try send is used here, so a failure on the switch command throws and stops
            // the write before set_apn.
            await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);

            // With LTE off only the switch is sent, and the device's APN settings are left as they
            // were.
            if (LTEEnable)
            {
                // Resetting the properties here also updates the screen; e.g. LTE on and APN off
                // sends set_apn with 0, three empty strings and 3.
                if (!APNEnable)
                {
                    Ap = string.Empty;
                    UserName = string.Empty;
                    Password = string.Empty;
                    LteAuth = 3;
                }

                string set_apn = ATCmdIndex.Get(nameof(set_apn), "plcnet210").ToCmd(APNEnable ? 1 : 0, Ap, UserName, Password, LteAuth);

                //try set, ignore error
                await deviceManager.TrySendCloudATCmdParse(sn, set_apn, TimeSpan.FromSeconds(5), encoding);
            }
        }

        /// <summary>
        /// Mirrors WriteCloudDevInfo over the local socket; keep the two in step.
        /// </summary>
        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            //disable / enable 
            string cmd = ATCmdIndex.Get("set_ltesw", "plcnet210").ToCmd(LTEEnable ? 1 : 0);
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);

            if (LTEEnable)
            {
                if (!APNEnable)
                {
                    Ap = string.Empty;
                    UserName = string.Empty;
                    Password = string.Empty;
                    LteAuth = 3;
                }

                string set_apn = ATCmdIndex.Get(nameof(set_apn), "plcnet210").ToCmd(APNEnable ? 1 : 0, Ap, UserName, Password, LteAuth);

                //try set, ignore error
                await deviceManager.TrySendSocketJsonATCmdParse(sn, set_apn, TimeSpan.FromSeconds(5), encoding);
            }
        }

        /// <summary>
        /// Runs on a pool thread and reloads from the device first, so the export holds the
        /// device's values, not unsaved edits on screen. For a device marked offline, LoadPanel
        /// leaves the defaults and those are exported without error. Verify can throw if the device
        /// holds values outside its rules.
        /// </summary>
        public Task<IDictionary<string, object>> Export()
        {
            return Task.Run<IDictionary<string, object>>(() =>
            {
                //get current selected device
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType,
                    out object tag, out bool? isOnline))
                {
                    LoadPanel(_sn, devType, tag, isOnline);

                    Verify();

                    // Keys come from the backing field names, e.g. "LTE_WIFI_lTEEnable"; renaming
                    // a field changes its key and stops older exports from importing.
                    Dictionary<string, object> settings = new Dictionary<string, object>
                    {
                        { "LTE_WIFI" + $"_{nameof(lTEEnable)}", lTEEnable },
                        { "LTE_WIFI" + $"_{nameof(apnEnable)}", apnEnable },
                        { "LTE_WIFI" + $"_{nameof(ap)}", ap },
                        { "LTE_WIFI" + $"_{nameof(userName)}", userName },
                        { "LTE_WIFI" + $"_{nameof(password)}", password },
                        { "LTE_WIFI" + $"_{nameof(lteAuth)}", lteAuth }
                    };

                    return settings;
                }
                else
                {
                    // Raised when no device can be selected or connected, whatever the reason; the
                    // message is the same "must be online" text.
                    throw new Exception(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Msg_Device_Must_Online)));
                }

            });
        }

        /// <summary>
        /// Applies the dictionary to the properties, then validates and writes like Write does, but
        /// without the isOnline check or a progress dialog. The property setters run on a pool
        /// thread here.
        /// </summary>
        public Task Import(IDictionary<string, object> dict)
        {
            return Task.Run(async () =>
            {
                //get current selected device
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string msg, out string _sn, out DevTreeNodeType devType,
                    out object tag, out bool? isOnline))
                {
                    // Keys must match the ones built in Export exactly.
                    dict.GetValueFromSetting<bool>("LTE_WIFI" + $"_{nameof(lTEEnable)}", (v) => LTEEnable = v);
                    dict.GetValueFromSetting<bool>("LTE_WIFI" + $"_{nameof(apnEnable)}", (v) => APNEnable = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI" + $"_{nameof(ap)}", (v) => Ap = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI" + $"_{nameof(userName)}", (v) => UserName = v);
                    dict.GetValueFromSetting<string>("LTE_WIFI" + $"_{nameof(password)}", (v) => Password = v);
                    dict.GetValueFromSetting<int>("LTE_WIFI" + $"_{nameof(lteAuth)}", (v) => LteAuth = v);

                    // Runs after all six values are set, so the checks see the imported
                    // combination of LTE and APN flags.
                    Verify();

                    if (devType == DevTreeNodeType.Device)
                    {
                        //write cloud device info
                        var dev = (Dev)tag;

                        await WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        //write local device info
                        var discoveredDevice = (DiscoveredDevice)tag;

                        await WriteLocalDevInfo(_sn, discoveredDevice.MAC);
                    }
                }
                else
                {
                    // Thrown inside the task, so the caller only sees it when awaiting the
                    // returned Task.
                    throw new Exception(Application.Current.FindResourceSafe<string>(nameof(Properties.Resources.Msg_Device_Must_Online)));
                }
            });
        }
    }
}
