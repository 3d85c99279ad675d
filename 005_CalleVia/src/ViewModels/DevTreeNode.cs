/*
 * Gives a device node in the tree a context menu of reboot, export and import commands. The
 * commands are built once in the constructor and handed out in a fresh read-only collection on
 * each request. Reboot refuses while the device's serial number has an active state, asks for
 * confirmation, then passes the serial number to the current plugin with call code 101. Export
 * collects settings from the main window's data context, tags them with the plugin name and
 * firmware version, and writes them as encrypted JSON. Import reverses that, checks the tag, and
 * only then applies the settings.
 */
using AsyncAwaitBestPractices.MVVM;
using Microsoft.Win32;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

using CyroTo.Abstractions;
using CyroTo.Models;
using CyroTo.MEF.Abstractions;
using CyroTo.UI;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;

using CalleVia.Internals;

namespace CalleVia.ViewModels
{
    public class DevTreeNode : DeviceBaseTreeNode
    {
        /// <summary>
        /// Built once in the constructor; each collection from GetCommands copies this list but
        /// shares the same menu elements.
        /// </summary>
        private readonly List<FrameworkElement> menus;
        private readonly IPluginIndex pluginIndex;
        public DevTreeNode(BaseViewModel owner, IPluginIndex pluginIndex)
            :base(owner)
        {
            // Rejecting null here lets Reboot call FindPlugin without a further check.
            this.pluginIndex = pluginIndex ?? throw new System.ArgumentNullException(nameof(pluginIndex));
            // The strings are resource keys for the menu captions, and each entry runs its handler
            // as an async command.
            this.menus = new List<FrameworkElement>
            {
                MenuItemBuilder.Build( "Main_Tree_Node_Memu_Reboot",new AsyncCommand<object>( Reboot)),
                 MenuItemBuilder.Build( "Main_Tree_Node_Memu_Export",new AsyncCommand<object>( Export)),
                  MenuItemBuilder.Build( "Main_Tree_Node_Memu_Import",new AsyncCommand<object>( Import)),
            };
        }

        protected override ReadOnlyObservableCollection<FrameworkElement> GetCommands()
        {

            return new ReadOnlyObservableCollection<FrameworkElement>(new ObservableCollection<FrameworkElement>(menus));
        }

        public override  void ChangeLan()
        {
            // Tag must hold a Dev here, or the cast throws; the status is set again from
            // OnlineStatus before the base class handles the language change.
            var dev = (CyroTo.Models.APIResult.Dev)this.Tag;
            this.SetStatus(dev.OnlineStatus);
            base.ChangeLan();
        }

        private async Task Reboot(object obj)
        {           
            IStateStorageManager manager = GlobalHelper.Default.AutofacContainerHost.Resolve<IStateStorageManager>();
            string sn = ((CyroTo.Models.APIResult.Dev)this.Tag).Devid;

            // An active state for this serial number blocks the reboot with a message, before any
            // confirmation is asked.
            if (manager.CheckSnState(sn))
            {
                Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe<string>("Main_Can_Not_Reboot_Because_Transmission"));
              
                return;
            }
            // The prompt has two lines: the reboot confirmation and a bulleted remote note.
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("{0}", Application.Current.FindResourceSafe("Setting_Panel_Time_Confirm_Reboot"));
            stringBuilder.AppendLine();
            stringBuilder.AppendFormat("* {0}", Application.Current.FindResourceSafe("Msg_Reboot_Remote_Note"));
            stringBuilder.AppendLine();
            // Any result other than OK cancels the reboot.
            if (MessageBoxResult.OK != Application.Current.ShowWindowsConfirm(stringBuilder.ToString()))
            {
                return;
            }
            (string SN, DevTreeNodeType PNodeType) parameter = (sn, DevTreeNodeType.Device);
            string fullName = GlobalHelper.Default.GetCurrentPlugin();
           
            // The plugin is looked up by the current plugin's full name, and FastCall receives
            // code 101 with the serial number and the Device node type as a tuple.
            await this.pluginIndex.FindPlugin(fullName).Value.FastCall(101, parameter);



        }

        private async Task Export(object obj)
        {
            var sfd = new SaveFileDialog()
            {
                Filter = "params settings|*.paramssettings"
            };
            if (sfd.ShowDialog() == false)
            {
                return;
            }
            string filePath = sfd.FileName;
            DevTreeNodeType devType = default(DevTreeNodeType);
            // The device is read only after a file is chosen; if none is selected or it can't
            // connect, nothing is written.
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out _, out devType, out object tag, out _))
            {
                return;
            }
            await Application.Current.ShowProgressDialogTask(async () =>
            {
                // The main window's DataContext is fetched through Invoke because this runs inside
                // the progress task; it must implement IExportable, or the cast throws.
                var dict = await ((IExportable)Application.Current.Invoke(() => Application.Current.MainWindow.DataContext)).Export();
                if (devType == DevTreeNodeType.Device)
                {
                    dict.Add("version", GlobalHelper.Default.GetCurrentPlugin() + "@" + ((CyroTo.Models.APIResult.Dev)tag).DeviceStatus.Version);
                }
                else if (devType == DevTreeNodeType.LocalDevice)
                {
                    dict.Add("version", GlobalHelper.Default.GetCurrentPlugin() + "@" + ((DiscoveredDevice)tag).Ver);
                }
                // The JSON is UTF-8 encoded and then encrypted with the bytes of KEY; Import needs
                // the same key to read it back.
                File.WriteAllBytes(filePath, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dict)).AESEncrypt(KEY.ToByteArray()));
            });
        }

        private async Task Import(object obj)
        {
            var ofd = new OpenFileDialog()
            {
                Filter = "params settings|*.paramssettings"
            };
            if (ofd.ShowDialog() == false)
            {
                return;
            }
          
            string filepath = ofd.FileName;
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendFormat("{0}", Application.Current.FindResourceSafe( "Main_Import_Confirm"));
            stringBuilder.AppendLine();
            if (MessageBoxResult.OK != Application.Current.ShowWindowsConfirm(stringBuilder.ToString()))
            {
                return;
            }
            // Reverses Export's steps: decrypt with the same key, decode UTF-8, and parse the JSON
            // into a flat dictionary.
            Dictionary<string, object> jobject = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(File.ReadAllBytes(filepath).AESDecrypt(KEY.ToByteArray())));
            DevTreeNodeType devType = default(DevTreeNodeType);
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out _, out devType, out object tag, out _))
            {
                return;
            }
            await Application.Current.ShowProgressDialogTask(async () =>
            {
                string[] ver1 = ((string)jobject["version"]).Split('@');
                // A plugin mismatch always rejects the file, and a firmware mismatch rejects it
                // for Device and LocalDevice; other node types skip the firmware check.
                if (GlobalHelper.Default.GetCurrentPlugin() == ver1[0])
                {
                    if (devType == DevTreeNodeType.Device)
                    {
                        if (((CyroTo.Models.APIResult.Dev)tag).DeviceStatus.Version != ver1[1])
                        {
                            throw new Exception(Application.Current.FindResourceSafe<string>("Setting_File_Not_Match"));
                        }
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        if (((DiscoveredDevice)tag).Ver != ver1[1])
                        {
                            throw new Exception(Application.Current.FindResourceSafe<string>("Setting_File_Not_Match"));
                        }
                    }
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe<string>("Setting_File_Not_Match"));
                }

                // Only a file that passed the checks reaches the main window's Import; a mismatch
                // exception leaves the lambda before this line.
                await ((IExportable)Application.Current.Invoke(() => Application.Current.MainWindow.DataContext)).Import(jobject);
            });
        }
    }
}
