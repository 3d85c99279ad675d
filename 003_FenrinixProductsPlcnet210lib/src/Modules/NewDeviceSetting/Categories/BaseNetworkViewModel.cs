/*
 * Edits one device setting, Priority, which ranks the LTE and WAN links; the panel binds to it and
 * the private priority field holds it. Reads send the "get_netlevel" AT command for "plcnet210"
 * and turn the reply text into 0 or 1. Writes turn Priority back into text and send
 * "set_netlevel". Each direction goes over the cloud for a Device tree node or over a local socket
 * for a LocalDevice node. Every entry point first asks Application.Current for the selected
 * connectable device. When there is none, the commands, Load and Active do nothing, while Export
 * and Import throw.
 */
using Autofac;
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using Fenrinix.Products.Plcnet210lib.Internals;
using CyroTo;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// Category page model whose only setting is Priority; Export and Import carry it through the
    /// IExportable dictionary.
    /// </summary>
    class BaseNetworkViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        /// <summary>
        /// Encoding given to both set_netlevel sends, shared by all instances.
        /// </summary>
        private static Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// Required: the constructor throws ArgumentNullException when it is null, while the logger
        /// is stored as given and read only in Write's error callback.
        /// </summary>
        private IDeviceManager deviceManager;
        private ISimpleLogger logger;
        public BaseNetworkViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }

        private int priority;
        /// <summary>
        /// 0 stands for "LTE&gt;WAN" and 1 for "WAN&gt;LTE"; the loaders only ever assign 0 or 1,
        /// and the writers send "LTE&gt;WAN" for any value other than 1.
        /// </summary>
        public int Priority { get => priority; set => SetProperty(ref priority, value); }

        /// <summary>
        /// Each access builds a new AsyncCommand around Read or Write; both ignore the command
        /// parameter.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);
        public ICommand WriteCommand => new AsyncCommand<object>(Write);

 

        #region ICategoryViewModel
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // Blocks the caller until Read, with its progress dialog, has finished; the noClean,
            // showError and showProgress flags are not consulted.
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        void ICategoryViewModel.Active(Action fin)
        {
            // Runs the reload off the calling thread after a fixed one-second delay. The
            // continuation has no options, so fin is invoked on the UI thread whether Active
            // finished or threw.
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                Active();
            }).ContinueWith((t) =>
            {
                Application.Current.Invoke(fin);
            });
        }

        void ICategoryViewModel.Deactivate()
        { }

        /// <summary>
        /// Resets the panel and then loads Priority from the device. A device reported offline
        /// (isOnline false) stops after the reset and keeps Priority 0, while an unknown state
        /// (null) still loads. The tag is cast by devType, an API Dev for cloud nodes and a
        /// DiscoveredDevice for local ones; any other node type leaves Priority at 0.
        /// </summary>
        private void LoadPanel(string _sn, CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType devType, object tag, bool? isOnline)
        {
                ClearPanel();

                if (isOnline.HasValue && !isOnline.Value) return;

                if (devType == CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType.Device)
                {
                    var dev = (CyroTo.Models.APIResult.Dev)tag;
                    LoadCloudDevInfo(_sn, dev.Mac);
                }
                else if (devType == CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType.LocalDevice)
                {
                    var dev = (CyroTo.Models.DiscoveredDevice)tag;
                    
                    LoadLocalDevInfo(dev.Ver, _sn, dev.MAC);

                }
        }

        private void ClearPanel()
        { 
                Priority = 0;
                
        }

        /// <summary>
        /// Uses the same device lookup as the commands, but load errors go through
        /// ShowWhenThrowError instead of a progress dialog.
        /// </summary>
        private void Active()
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var e, out string _sn, out CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                Application.Current.ShowWhenThrowError(new Action(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                }));
            }
        }

        #region Read and Write
        private async Task Read(object e)
        {
            // With no connectable selected device, Read completes without loading anything.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var ee, out string _sn, out CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType devType, out object tag, out bool? isOnline))
                await Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                });
        }

        private async Task Write(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var ee, out string _sn, out CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                // Only an explicit false is rejected here; a null online state goes on to the
                // device.
                if (isOnline.HasValue && !isOnline.Value)
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online") as String);
                    return;
                }

                // The third argument turns an exception into a friendly message through
                // ExceptionsHelper, and the fourth logs the exception together with that message.
                await Application.Current.ShowProgressDialogTask(async () =>
                {

                    Verify();
                    if (devType == CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType.Device)
                    {
                        var dev = (CyroTo.Models.APIResult.Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (devType == CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType.LocalDevice)
                    {
                        var dev = (CyroTo.Models.DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, dev.MAC);
                    }


                }, null, (ex) => { return ExceptionsHelper.GetFriendlyError(ex, 1); }, (ex, errorMessage) =>
                {
                    logger.Error("Send AT command failed!" + errorMessage, ex, nameof(BaseNetworkViewModel));
                });


            }
        }
        #endregion


        private void LoadCloudDevInfo(string sn, string mac)
        {

            var timeSpan = TimeSpan.FromSeconds(5);


            var s1 = CyroTo.Models.ATCommands.ATCmdIndex.Get("get_netlevel", "plcnet210");
            var all = new[] { s1 };

            var cmds = all.Select(a => a.ToCmd()).ToArray();
            // Sends the single command over the cloud with a 5 second timeout and blocks on it.
            // MatchResult picks the reply for cmds[0] and is given a not-found message built from
            // the localized format and "netlevel".
            var res = deviceManager.SendCloudA_ATCmds(sn, timeSpan, null, cmds).ConfigureAwait(false).GetAwaiter().GetResult()
                .MatchResult(cmds[0], string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "netlevel"), "get netlevel");

            // Maps the first query result: "WAN>LTE" gives 1, while "LTE>WAN" or any other text
            // gives 0. For example, a device answering "WAN>LTE" shows Priority 1.
            switch (res.QueryResults[0])
            {
                case ("LTE>WAN"):
                    Priority = 0;
                    break;
                case ("WAN>LTE"):
                    Priority = 1;
                    break;
                default:
                    Priority = 0;
                    break;
            }

        }

        /// <summary>
        /// Local counterpart of LoadCloudDevInfo, with the same command, timeout and mapping, sent
        /// through SendSocketJsonATCmds.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var s1 = CyroTo.Models.ATCommands.ATCmdIndex.Get("get_netlevel", "plcnet210");
            var all = new[] { s1 };
            var timeSpan = TimeSpan.FromSeconds(5);

            var cmds = all.Select(a => a.ToCmd()).ToArray();
            var res = deviceManager.SendSocketJsonATCmds(sn, timeSpan, null, cmds).ConfigureAwait(false).GetAwaiter().GetResult()
                .MatchResult(cmds[0], string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "netlevel"), "get netlevel");
            
            switch (res.QueryResults[0])
            {
                case ("LTE>WAN"):
                    Priority = 0;
                    break;
                case ("WAN>LTE"):
                    Priority = 1;
                    break;
                default:
                    Priority = 0;
                    break;
            }
        }

        private void Verify()
        {
        }

        private async Task WriteCloudDevInfo(string sn, string mac)
        {
            var timeSpan = TimeSpan.FromSeconds(5);
            // Reads the backing field directly: 1 becomes "WAN>LTE", and 0 or any other value
            // becomes "LTE>WAN", so a Priority of 7 is written as "LTE>WAN".
            var e2Str = (priority == 0) ? "LTE>WAN" : (priority== 1) ? "WAN>LTE" : "LTE>WAN";
            var s3 = CyroTo.Models.ATCommands.ATCmdIndex.Get("set_netlevel", "plcnet210")
                .ToCmd(e2Str);


            var cmd =  s3 ;
            // Cloud send with a 5 second timeout, UTF-8 encoding and OK as the expected result
            // type.
            await deviceManager.SendCloudATCmdParse(sn, cmd, timeSpan, encoding, CyroTo.Models.ATCommands.ATCommandResultType.OK);


        }

        /// <summary>
        /// Uses the same text mapping as WriteCloudDevInfo, sent over the local socket path.
        /// </summary>
        private async Task WriteLocalDevInfo(string sn, string mac)
        {
            var timeSpan = TimeSpan.FromSeconds(5);
            var e2Str = (this.priority == 0) ? "LTE>WAN" : (this.priority == 1) ? "WAN>LTE" : "LTE>WAN" ;
            var s3 = CyroTo.Models.ATCommands.ATCmdIndex.Get("set_netlevel", "plcnet210")
                .ToCmd(e2Str);



            var cmd = s3;
            await deviceManager.SendSocketJsonATCmdParse(sn, cmd, timeSpan, encoding, CyroTo.Models.ATCommands.ATCommandResultType.OK); ;

        }

        #endregion



        public Task<IDictionary<string, object>> Export()
        {
            // Runs on the thread pool. The local function re-reads the device first, so the
            // exported value comes from the device, not from unsaved edits in the panel.
            return Task.Run(exportT);

            IDictionary<string, object> exportT()
            {

                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var e, out string _sn, out CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    LoadPanel(_sn, devType, tag, isOnline);

                    Verify();
                    var r = new Dictionary<string, object>();
                    // The single export key, which Import reads back under the same name.
                    r.Add("System_Priority", priority);

                    return r;
                }
                else
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));

            }
        }

        public Task Import(IDictionary<string, object> dict)
        {
            // Task.Run given an async delegate returns a task that completes only when importT's
            // device write has finished.
            return Task.Run(importT);

            async Task importT()
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out var e, out string _sn, out CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    // The callback assigns Priority before the write, so the write below sends
                    // whatever priority then holds.
                    dict.GetValueFromSetting<int>("System_Priority", (v) => { Priority = v; });

                    Verify();
                    if (devType == CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType.Device)
                    {
                        var dev = (CyroTo.Models.APIResult.Dev)tag;
                        await WriteCloudDevInfo(_sn, dev.Mac);
                    }
                    else if (devType == CyroTo.UI.Wpf.Mvvm.Models.DevTreeNodeType.LocalDevice)
                    {
                        var dev = (CyroTo.Models.DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, dev.MAC);
                    }


                }
                else
                    throw new Exception(Application.Current.FindResourceSafe<string>("Msg_Device_Must_Online"));

            }
        }
    }
}
