/*
 * Reads and writes a device's private-hub settings (an on/off flag, a host and a port) through the
 * device manager's AT-command calls, which go over the cloud path for cloud tree nodes and over
 * the socket path for local nodes. Read, Active and Export all load through LoadPanel, which
 * clears the panel and then picks a loader by node type. Write and Import run Verify and then the
 * matching writer. The three properties are the state shared by loading, validation, writing and
 * export, and each entry point looks up the selected device again from Application.Current.
 */
using System.Windows;
using System.Threading.Tasks;
using System;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Models.ATCommands;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using AsyncAwaitBestPractices.MVVM;
using System.Collections.Generic;
using CyroTo.Abstractions;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    internal class CloudViewModel
        : BaseViewModel, ICategoryViewModel,
        IExportable
    {
        #region Private Fields

        private readonly IDeviceManager deviceManager;
        /// <summary>
        /// Static UTF-8 encoding, passed to every parse call in the two writer methods.
        /// </summary>
        private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        private readonly ISimpleLogger logger;
        /// <summary>
        /// Verify and the writers read this backing field directly, and it always holds the same
        /// value as FenrinixPrivate.
        /// </summary>
        private bool fenrinixPrivate;
        private string host = "";
        private string port = "";

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// 构造函数
        /// </summary>
        public CloudViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
            : base()
        {
            // Only deviceManager is checked here; logger is stored as given and is used only in
            // Write's error callback.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }
        #endregion Public Constructors
        #region Public Properties
        public bool FenrinixPrivate
        {
            get => fenrinixPrivate;
            set => SetProperty(ref fenrinixPrivate, value);
        }

        public string Host
        {
            get => host;
            set => SetProperty(ref host, value);
        }

        public string Port
        {
            get => port;
            set => SetProperty(ref port, value);
        }
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// A new AsyncCommand is built on every read of this property, so each binding gets its own
        /// instance.
        /// </summary>
        public System.Windows.Input.ICommand ReadCommand => new AsyncCommand<object>(Read);

        public System.Windows.Input.ICommand WriteCommand => new AsyncCommand<object>(Write);
        #endregion Public Methods

        #region ICategoryViewModel Implements

        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // Blocks the caller until Read finishes, including its progress dialog; the three
            // flags are ignored.
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        void ICategoryViewModel.Active(Action fin)
        {
            _ = Task.Run(() =>
            {
                // Waits one second on a thread-pool thread before loading the panel.
                Task.Delay(1000).Wait();
                this.Active();
                return;
            }).ContinueWith(t =>
            {
                // The continuation has no options, so fin is handed to Application.Current.Invoke
                // whether the load completed or faulted.
                Application.Current.Invoke(fin);
            });
        }

        /// <summary>
        /// Nothing is reset here, so the panel keeps its values until the next load clears them.
        /// </summary>
        void ICategoryViewModel.Deactivate()
        {
        }

        #endregion ICategoryViewModel Implements

        #region Private Methods

        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            // Clearing first means an offline device or an unhandled node type leaves an empty
            // panel instead of the previous device's values.
            this.ClearPanel();
            // Only an explicit false stops the load; a null isOnline is treated like online.
            if (isOnline is not null && !isOnline.Value)
            {
                return;
            }
            if (devType == DevTreeNodeType.Device)
            {
                // The cast assumes the tag type matches the node type; if it doesn't, an
                // InvalidCastException is thrown.
                CyroTo.Models.APIResult.Dev dev = (CyroTo.Models.APIResult.Dev)tag;
                this.LoadCloudDevInfo(_sn, dev.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                CyroTo.Models.DiscoveredDevice dev = (CyroTo.Models.DiscoveredDevice)tag;
                this.LoadLocalDevInfo(dev.Ver, _sn, dev.MAC);
            }

        }
        private void ClearPanel()
        {
            FenrinixPrivate = false;
            Host = "";
            Port = "";
        }
        private void Active()
        {
            // Errors from the load are shown through ShowWhenThrowError, not thrown to the
            // background task in ICategoryViewModel.Active.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                Application.Current.ShowWhenThrowError(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                });
            }
        }

        private async Task Read(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                // LoadPanel blocks while it runs, so the lambda just returns a completed task once
                // the values are set.
                await Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, null, null, null, true, true, false, 1000);
            }
        }
        private async Task Write(object obj)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                // An explicitly offline device gets a message box and no write; a null isOnline
                // goes ahead.
                if (isOnline is not null && !isOnline.Value)
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"), "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                }
                else
                {
                    await Application.Current.ShowProgressDialogTask(() =>
                    {
                        // Verify runs inside the dialog, so a validation error goes down the same
                        // error path as a failed send and no command is sent.
                        Verify();
                        if (devType == DevTreeNodeType.Device)
                        {
                            CyroTo.Models.APIResult.Dev dev = (CyroTo.Models.APIResult.Dev)tag;
                            return WriteCloudDevInfo(_sn, dev.Mac);
                        }
                        else if (devType == DevTreeNodeType.LocalDevice)
                        {
                            CyroTo.Models.DiscoveredDevice dev = (CyroTo.Models.DiscoveredDevice)tag;
                            return WriteLocalDevInfo(_sn, dev.MAC);
                        }
                        else
                        {
                            // Any other node type writes nothing.
                            return Task.CompletedTask;
                        }
                    }, null, ex => Internals.ExceptionsHelper.GetFriendlyError(ex, 1), (ex, errorMessage) =>
                    {
                        // Logs the friendly message built by GetFriendlyError together with the
                        // exception.
                        logger.Error("Send AT command failed!" + errorMessage, ex, nameof(CloudViewModel));
                    }, true, true, false, 1000);
                }
            }
        }

        #region Cloud Device
        private void LoadCloudDevInfo(string sn, string mac)
        {
            var cmdGetPrivhuben = ATCmdIndex.Get("get_privhuben", "plcnet210").ToCmd();
            var cmdGetPrivhub = ATCmdIndex.Get("get_privhub", "plcnet210").ToCmd();
            // Both queries go in one call with a five-second timeout, and each result is matched
            // back to its command below.
            var result = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, cmdGetPrivhuben, cmdGetPrivhub).ConfigureAwait(false).GetAwaiter().GetResult();
            var resultPrivhuben = result.MatchResult(cmdGetPrivhuben, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "privhuben"), "get privhuben");
            // Only an exact "ON" or "OFF" changes the flag; any other reply leaves the false set
            // by ClearPanel.
            if (resultPrivhuben.QueryResults[0].Equals("ON"))
            {
                FenrinixPrivate = true;
            }
            else if (resultPrivhuben.QueryResults[0].Equals("OFF"))
            {
                FenrinixPrivate = false;
            }
            var resultPrivhub = result.MatchResult(cmdGetPrivhub, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "privhub"), "get privhub");
            // The host is expected at index 0 of the privhub query results and the port at index
            // 1.
            Host = resultPrivhub.QueryResults[0];
            Port = resultPrivhub.QueryResults[1];
        }
        #endregion Cloud Device

        #region Local Device
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var cmdGetPrivhuben = ATCmdIndex.Get("get_privhuben", "plcnet210").ToCmd();
            var cmdGetPrivhub = ATCmdIndex.Get("get_privhub", "plcnet210").ToCmd();
            // Same queries and parsing as LoadCloudDevInfo, but sent through the socket JSON path.
            var result = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, cmdGetPrivhuben, cmdGetPrivhub).ConfigureAwait(false).GetAwaiter().GetResult();
            var resultPrivhuben = result.MatchResult(cmdGetPrivhuben, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "privhuben"), "get privhuben");
            if (resultPrivhuben.QueryResults[0].Equals("ON"))
            {
                FenrinixPrivate = true;
            }
            else if (resultPrivhuben.QueryResults[0].Equals("OFF"))
            {
                FenrinixPrivate = false;
            }
            var resultPrivhub = result.MatchResult(cmdGetPrivhub, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "privhub"), "get privhub");
            Host = resultPrivhub.QueryResults[0];
            Port = resultPrivhub.QueryResults[1];
        }
        #endregion Local Device

        /// <summary>
        /// 验证可输入项
        /// </summary>
        private void Verify()
        {
            // Host and port are checked only when the private hub is enabled, since only then do
            // the writers send them.
            if (fenrinixPrivate)
            {
                CyroTo.Exceptions.ThrowHelper.CheckNullOrEmpty(host, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), Application.Current.FindResourceSafe<string>("Dict_Host")));
                CyroTo.Exceptions.ThrowHelper.CheckStartEndWhitespaceChars(host, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Invalid"), Application.Current.FindResourceSafe<string>("Dict_Host")));
                // The port must parse as an Int32 from 1 to 65535: "8080" passes, "0" or "70000"
                // throws. Trim(':') strips colons from the label used in the message.
                CyroTo.Exceptions.ThrowHelper.CheckInt32(port, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Integer"), Application.Current.FindResourceSafe<string>("Setting_Panel_Cloud_Port").Trim(':'), "1-65535"), 1, 65535);
            }
        }

        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            if (fenrinixPrivate)
            {
                // The ON flag is sent and confirmed as Success before the host and port are sent;
                // a failure in the first send stops the second.
                var cmd = ATCmdIndex.Get("set_privhuben", "plcnet210").ToCmd("ON");
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Success);
                cmd = ATCmdIndex.Get("set_privhub", "plcnet210").ToCmd(host, port);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Success);
            }
            else
            {
                // Disabling sends only the OFF flag, so whatever host and port the device holds
                // are left as they are.
                var cmd = ATCmdIndex.Get("set_privhuben", "plcnet210").ToCmd("OFF");
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Success);
            }
        }
        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            if (fenrinixPrivate)
            {
                var cmd = ATCmdIndex.Get("set_privhuben", "plcnet210").ToCmd("ON");
                // Same sequence as WriteCloudDevInfo, but each command is sent and parsed through
                // the socket JSON path.
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Success);
                cmd = ATCmdIndex.Get("set_privhub", "plcnet210").ToCmd(host, port);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Success);
            }
            else
            {
                var cmd = ATCmdIndex.Get("set_privhuben", "plcnet210").ToCmd("OFF");
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Success);
            }

        }

        #endregion Private Methods

        #region IExportable

        public Task<IDictionary<string, object>> Export()
        {
            return Task.Run<IDictionary<string, object>>(() =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    // Export reloads from the device first, so it writes out the device's current
                    // values and not unsaved edits. Verify then rejects the export if the hub is
                    // enabled with an invalid host or port.
                    this.LoadPanel(_sn, devType, tag, isOnline);
                    this.Verify();
                    return new Dictionary<string, object>()
                    {
                        { "Cloud_host",Host},
                        { "Cloud_port",Port},
                        { "Cloud_fenrinixPrivate",FenrinixPrivate},
                    };
                }
                else
                {
                    // Thrown whenever the selected-device lookup returns false, not only when the
                    // device is offline.
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }
        public Task Import(IDictionary<string, object> dict)
        {
            return Task.Run(async () =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    // The keys match those written by Export. Values go through the properties, so
                    // change notifications fire from this worker thread.
                    dict.GetValueFromSetting<string>($"Cloud_host", v => Host = v);
                    dict.GetValueFromSetting<string>($"Cloud_port", v => Port = v);
                    dict.GetValueFromSetting<bool>($"Cloud_fenrinixPrivate", v => FenrinixPrivate = v);

                    // Verify runs after all three values are assigned: a bad import throws before
                    // any command is sent, but the panel already shows the imported values.
                    Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        CyroTo.Models.APIResult.Dev dev = (CyroTo.Models.APIResult.Dev)tag;
                        await this.WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        CyroTo.Models.DiscoveredDevice dev = (CyroTo.Models.DiscoveredDevice)tag;
                        await this.WriteLocalDevInfo(_sn, dev.MAC);
                    }
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }
        #endregion IExportable
    }
}
