/*
 * Shows a device's private hub setting (an on/off flag plus host and port) as bindable properties
 * and moves it to and from the selected device with AT commands. Reading clears the panel and
 * then, for a device not marked offline, sends a pair of get commands over the cloud channel for
 * Device nodes or the socket JSON channel for LocalDevice nodes, and fills the properties from the
 * answers. Writing checks the fields with Verify and sends the enable flag, followed by host and
 * port only when the flag is on. Export reads from the device and returns the three values under
 * fixed keys. Import applies a dictionary with those keys and writes it back. Read, Write, Export
 * and Import, and Active through its background task, look up the current selection through
 * Application.Current when they run.
 */
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.ATCommands;
using CyroTo.Models.APIResult;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using Fenrinix.Products.Plcnet510lib.Internals;
using CyroTo.Utils.Extensions;
using System.Text;
using CyroTo.Utils;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    internal class CloudViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;

        /// <summary>
        /// Backing fields start empty or false, the same state ClearPanel restores. Verify and the
        /// write methods read these fields directly.
        /// </summary>
        private bool fenrinixPrivate;
        private string host = "";
        private string port = "";

        public CloudViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            // deviceManager is required, but logger is not checked because it is used only in
            // Write's error callback.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }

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

        /// <summary>
        /// Each get of these properties builds a new AsyncCommand, so the commands keep no state of
        /// their own.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);
        public ICommand WriteCommand => new AsyncCommand<object>(Write);



        /// <summary>
        /// The three flags are ignored. The caller is blocked until Read, including its progress
        /// dialog, has finished.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        void ICategoryViewModel.Active(Action fin)
        {
            // Active runs on a pool thread after a fixed one-second delay. The continuation has no
            // options, so fin is invoked through Application.Current whether the task finished or
            // faulted.
            _ = Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                Active();
            }).ContinueWith(t => Application.Current.Invoke(fin));
        }
        void ICategoryViewModel.Deactivate()
        { }

        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            // The panel is cleared first so the previous device's values never remain. A device
            // known to be offline returns here with empty fields, while an unknown state (null)
            // still goes on to query.
            ClearPanel();
            if (isOnline == false) { return; }

            // Device types other than Device and LocalDevice load nothing and keep the
            // cleared panel.
            if (DevTreeNodeType.Device == devType)
            {
                // The tag must be a Dev for Device nodes and a DiscoveredDevice for LocalDevice
                // nodes; any other object makes the cast throw.
                var dev = (Dev)tag;
                LoadCloudDevInfo(_sn, dev.Mac);
            }
            else if (DevTreeNodeType.LocalDevice == devType)
            {
                var device = (DiscoveredDevice)tag;
                LoadLocalDevInfo(device.Ver, _sn, device.MAC);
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
            // Nothing is loaded when no connectable device is selected. Errors from LoadPanel are
            // routed through ShowWhenThrowError.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                Application.Current.ShowWhenThrowError(() => LoadPanel(_sn, devType, tag, isOnline), null);
            }
        }

        /// <summary>
        /// The argument is unused. The load runs synchronously inside the dialog delegate, which
        /// then returns an already completed task.
        /// </summary>
        private async Task Read(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                await Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);

                    return Task.CompletedTask;

                }, null, null, null, true, showProgress: true, false, minExecTime: 1000);
            }
        }



        private async Task Write(object obj)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag, out var isOnline))
            {
                // Only an explicit false is refused, with a message and before any dialog; a null
                // online state goes on to write.
                if (isOnline == false) { Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"), ""); return; }

                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    // Verify runs inside the dialog work, so its validation exceptions go through
                    // GetFriendlyError and are logged like a failed send, and nothing is sent.
                    Verify();

                    if (DevTreeNodeType.Device == devType)
                    {
                        var dev = (Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);

                    }
                    else if (DevTreeNodeType.LocalDevice == devType)
                    {
                        var device = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, device.MAC);

                    }

                }, null, ex => ex.GetFriendlyError(1), (ex, errorMessage) =>
                {
                    logger.Error("Send AT command failed!" + errorMessage, ex);
                }, true, showProgress: true, false, minExecTime: 1000);
            }
        }

        private void LoadCloudDevInfo(string sn, string mac)
        {
            // Both get commands are sent in one batch with a five-second timeout. Each answer is
            // then picked out by its own command.
            var cmd1 = ATCmdIndex.Get("get_privhuben", "plcnet510").ToCmd();
            var cmd2 = ATCmdIndex.Get("get_privhub", "plcnet510").ToCmd();

            var cres0 = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), cmds: new[] { cmd1, cmd2 }).ConfigureAwait(false).GetAwaiter().GetResult();
            // If no answer matches cmd1, the formatted not-found message built here is what
            // MatchResult receives.
            ATCommandResult cres = cres0.MatchResult(cmd1, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "privhuben"), "get privhuben");

            // Any answer other than ON or OFF leaves FenrinixPrivate at the false set by
            // ClearPanel.
            if (cres.QueryResults[0].Equals("ON")) { FenrinixPrivate = true; }
            else if (cres.QueryResults[0].Equals("OFF")) { FenrinixPrivate = false; }

            ATCommandResult cres2 = cres0.MatchResult(cmd2, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "privhub"), "get privhub");

            // The privhub answer carries the host as its first query result and the port as its
            // second.
            Host = cres2.QueryResults[0];
            Port = cres2.QueryResults[1];
        }

        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            // Same sequence as LoadCloudDevInfo, sent through the socket JSON channel instead of
            // the cloud.
            var cmd1 = ATCmdIndex.Get("get_privhuben", "plcnet510").ToCmd();
            var cmd2 = ATCmdIndex.Get("get_privhub", "plcnet510").ToCmd();

            var cres0 = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), cmds: new[] { cmd1, cmd2 }).ConfigureAwait(false).GetAwaiter().GetResult();
            ATCommandResult cres = cres0.MatchResult(cmd1, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "privhuben"), "get privhuben");

            if (cres.QueryResults[0].Equals("ON")) { FenrinixPrivate = true; }
            else if (cres.QueryResults[0].Equals("OFF")) { FenrinixPrivate = false; }

            ATCommandResult cres2 = cres0.MatchResult(cmd2, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "privhub"), "get privhub");

            Host = cres2.QueryResults[0];
            Port = cres2.QueryResults[1];
        }

        private void Verify()
        {
            // Host and port are checked only when the flag is on, because they are sent only in
            // that case. The host must be non-empty without leading or trailing whitespace. The
            // port must parse as an Int32 from 1 to 65535: "8080" passes, while "0" or "70000"
            // fails. The port label's colons are trimmed before it goes into the message.
            if (fenrinixPrivate)
            {
                ThrowHelper.CheckNullOrEmpty(host, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_CanNot_Empty"), (string)Application.Current.FindResourceSafe<string>("Dict_Host")));

                ThrowHelper.CheckStartEndWhitespaceChars(host, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Invalid"), (string)Application.Current.FindResourceSafe<string>("Dict_Host")));

                ThrowHelper.CheckInt32(port, string.Format(Application.Current.FindResourceSafe<string>("Dict_String_Template_Out_Of_Range_Integer"), ((string)Application.Current.FindResourceSafe<string>("Setting_Panel_Cloud_Port")).Trim(':'), "1-65535"), 1, 65535);
            }
        }

        /// <summary>
        /// One UTF-8 encoding is shared by every set command sent from this class.
        /// </summary>
        private static Encoding encoding = Encoding.UTF8;

        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            // When enabled, ON is sent before host and port, and each send is awaited; if the
            // first throws, the second is not sent. When disabled, only OFF is sent and no host or
            // port goes to the device.
            if (fenrinixPrivate)
            {
                {
                    var cmd = ATCmdIndex.Get("set_privhuben", "plcnet510").ToCmd("ON");
                    await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
                }
                {
                    var cmd = ATCmdIndex.Get("set_privhub", "plcnet510").ToCmd(host, port);
                    await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
                }
            }
            else
            {
                var cmd = ATCmdIndex.Get("set_privhuben", "plcnet510").ToCmd("OFF");
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }
        }


        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            // Same order and rules as WriteCloudDevInfo, sent through the socket JSON channel.
            if (fenrinixPrivate)
            {
                {
                    var cmd = ATCmdIndex.Get("set_privhuben", "plcnet510").ToCmd("ON");
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
                }
                {
                    var cmd = ATCmdIndex.Get("set_privhub", "plcnet510").ToCmd(host, port);
                    await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
                }
            }
            else
            {
                var cmd = ATCmdIndex.Get("set_privhuben", "plcnet510").ToCmd("OFF");
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

        }

        public Task<IDictionary<string, object>> Export()
        {
            return Task.Run(() =>
            {
                // Export first reloads from the device, so it returns the device's current values,
                // not unsaved edits in the panel. Verify then rejects an enabled setting whose
                // host or port is invalid.
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    LoadPanel(_sn, devType, tag, isOnline);

                    Verify();

                    IDictionary<string, object> res = new Dictionary<string, object>();
                    // These keys must match the ones Import reads. The flag is stored as a bool
                    // and the port as its string.
                    res.Add("Cloud_host", this.host);
                    res.Add("Cloud_port", this.port);
                    res.Add("Cloud_fenrinixPrivate", this.fenrinixPrivate);
                    return res;
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }

        public Task Import(IDictionary<string, object> dict)
        {
            // Values are applied through the properties so bindings see them, then checked and
            // written. Unlike Write, this path does not refuse an offline device. A node that is
            // neither Device nor LocalDevice has nothing written.
            return Task.Run(async () =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var _, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    dict.GetValueFromSetting<string>("Cloud_host", v => this.Host = v);
                    dict.GetValueFromSetting<string>("Cloud_port", v => this.Port = v);
                    dict.GetValueFromSetting<bool>("Cloud_fenrinixPrivate", v => this.FenrinixPrivate = v);

                    Verify();

                    if (DevTreeNodeType.Device == devType)
                    {
                        var dev = (Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (DevTreeNodeType.LocalDevice == devType)
                    {
                        var device = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, device.MAC);
                    }

                }
                else
                {
                    // Without a connectable selection the task faults with the same message Write
                    // shows for an offline device.
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));
                }
            });
        }
    }
}
