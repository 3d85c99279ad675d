/*
 * Builds the context menu for a locally discovered device node in the device tree and carries out
 * its actions: rebooting through the current plugin, exporting and importing parameter settings as
 * an AES-encrypted JSON file, and registering the device with the device manager. The node's Tag
 * holds a DiscoveredDevice, which the IP property, the reboot action and the add action cast and
 * read. Export and import work on the device currently selected in the application and on the main
 * window's DataContext as IExportable, not on this node's own data. They write and check a
 * plugin@version string, so a file is only imported into a device whose plugin matches, and whose
 * version also matches for Device and LocalDevice nodes. A small view model lets the user pick a
 * firmware file and closes its dialog host with true once a path is set.
 */
using AsyncAwaitBestPractices.MVVM;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Runtime.ConstrainedExecution;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyroTo;
using CyroTo.Abstractions;
using CyroTo.MEF.Abstractions;
using CyroTo.Models;
using CyroTo.UI;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;
using CalleVia.Controls;
using CalleVia.Controls.Dialogs;
using CalleVia.Internals;

namespace CalleVia.ViewModels
{
    public class LocalDevTreeNode : DeviceBaseTreeNode
    {
        /// <summary>
        /// Built once in the constructor; GetCommands hands out copies, so the list itself is never
        /// exposed.
        /// </summary>
        private readonly List<FrameworkElement> menus;
        private readonly IUserManager userManager;
        private readonly IDeviceManager deviceManager;
        private readonly IPluginIndex pluginIndex;
        private readonly ISimpleLogger logger;

        /// <summary>
        /// Each dependency is required; a null argument throws ArgumentNullException before any
        /// menu is built.
        /// </summary>
        public LocalDevTreeNode(BaseViewModel owner, IUserManager userManager, IDeviceManager deviceManager, IPluginIndex pluginIndex, ISimpleLogger logger) : base(owner)
        {
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.pluginIndex = pluginIndex ?? throw new ArgumentNullException(nameof(pluginIndex));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            menus = new List<FrameworkElement>()
            {
                MenuItemBuilder.Build("Main_Tree_Node_Memu_Reboot", new AsyncCommand<object>(Reboot)),
                MenuItemBuilder.Build("Main_Tree_Node_Memu_Export", new AsyncCommand<object>(Export)),
                MenuItemBuilder.Build("Main_Tree_Node_Memu_Import", new AsyncCommand<object>(Import)),
            };
            // The add-device entry is appended only when the OFFLINE_MODE switch check yields
            // false, so it always comes last, after reboot, export and import.
            if (GlobalHelper.Default.CheckSwitch("OFFLINE_MODE") == false)
            {
                menus.Add(
                    MenuItemBuilder.Build("Main_Tree_Node_Memu_AddDevice", new AnotherCommandImplementation(AddDevice))
                );
            }
        }


        #region override

        /// <summary>
        /// Each call copies the list into a new ObservableCollection and wraps it read-only, so
        /// callers cannot change the stored menu entries through the result.
        /// </summary>
        protected override ReadOnlyObservableCollection<FrameworkElement> GetCommands()
        {
            return new ReadOnlyObservableCollection<FrameworkElement>(
                new ObservableCollection<FrameworkElement>(this.menus));
        }

        #endregion


        /// <summary>
        /// Throws InvalidCastException if Tag holds anything other than a DiscoveredDevice.
        /// </summary>
        public IPAddress IP => ((DiscoveredDevice)this.Tag).IP;

        private async Task Reboot(object obj)
        {
            StringBuilder tips = new StringBuilder();
            tips.AppendFormat("{0}", (string)Application.Current.FindResourceSafe("Setting_Panel_Time_Confirm_Reboot"));
            tips.AppendLine();
            tips.AppendFormat("* {0}", (string)Application.Current.FindResourceSafe("Msg_Reboot_Local_Note"));
            tips.AppendLine();
            // Any result other than OK, including closing the box, cancels the reboot.
            if (MessageBoxResult.OK != Application.Current.ShowWindowsConfirm(tips.ToString()))
            {
                return;
            }

            var sn = ((DiscoveredDevice)this.Tag).Sn;
            // The plugin receives a tuple of the serial number and the LocalDevice node type
            // together with call code 101.
            var node = (sn, DevTreeNodeType.LocalDevice);
            var curPlugin = GlobalHelper.Default.GetCurrentPlugin();
            await this.pluginIndex.FindPlugin(curPlugin).Value.FastCall(101, node);
        }

        /// <summary>
        /// Declared async void, so every failure of the dialog or the device manager call must be
        /// caught here; none reaches the command.
        /// </summary>
        private async void AddDevice(object obj)
        {
            // Only the main window view model can reload the tree afterwards, so under any other
            // owner nothing happens.
            if (!(this.owner is MainWindowViewModel mainVM))
            {
                return;
            }
            try
            {
                var viewAndVM = Application.Current.OpenNewWindowDialog<AddDeviceWindow, AddDeviceDialogViewModel>("DIALOG1_SHOW", out bool? ret);
                // Only an explicit true from the dialog proceeds; false or null leave the device
                // unregistered.
                if (ret == true)
                {
                    var device = (DiscoveredDevice)this.Tag;
                    await this.deviceManager.AddDevice(this.userManager.CurrentUser.UToken,
                        viewAndVM.Item2.SelectedProject,
                        viewAndVM.Item2.SelectedTemplate,
                        device.MAC, device.Sn,
                        viewAndVM.Item2.SelectedGroup,
                        viewAndVM.Item2.Name,
                        viewAndVM.Item2.CloudConfiguration);
                    // Reloads the device list only after AddDevice completed without throwing, so
                    // the new registration shows in the tree.
                    mainVM.LoadDev();
                }
            }
            catch (Exception ex)
            {
                Application.Current.ShowMainWindowsMessageBox(ExceptionsHelper.GetFriendlyError(ex));
                logger.Error("AddDevice failed!", ex, LOG_GROUP);
            }
        }

        /// <summary>
        /// Shows the firmware dialog on the RootDialog2 host with empty open and closing handlers,
        /// then displays the chosen path when the dialog returns true. A null dialog result would
        /// make the bool cast throw, which the catch block reports.
        /// </summary>
        [Obsolete("一期不做，暂时关闭")]
        private async void FirmwareUpgrades(object obj)
        {
            if (!(this.owner is MainWindowViewModel mainVM))
            {
                return;
            }
            try
            {
                var viewAndVM = Application.Current.CreateControlAndVM<FirmwareUpgradesDialog, FirmwareUpgradesViewModel>();

                if ((bool)await MaterialDesignThemes.Wpf.DialogHost.Show(viewAndVM.Item1, "RootDialog2",
                    delegate (
                        object s,
                        MaterialDesignThemes.Wpf.DialogOpenedEventArgs eventArgs) { },
                    delegate (object s,
                        MaterialDesignThemes.Wpf.DialogClosingEventArgs eventArgs) { }))
                {
                    Application.Current.ShowMainWindowsMessageBox(viewAndVM.Item2.SelectedFilePath);
                }
            }
            catch (Exception ex)
            {
                Application.Current.ShowMainWindowsMessageBox(ExceptionsHelper.GetFriendlyError(ex));
                logger.Error("FirmwareUpgrades failed!", ex, LOG_GROUP);
            }
        }

        #region IExportable

        private async Task Export(object obj)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "params settings|*.paramssettings"
            };
            // Only an explicit false cancels; the chosen path is used as is.
            if (dlg.ShowDialog() == false)
            {
                return;
            }
            var filePath = dlg.FileName;
            DevTreeNodeType devType;
            object tag;
            string combination;
            string newSN;
            bool? newIsLAN;
            // Export runs only when a device is selected and can connect; otherwise the method
            // returns without any message.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out combination, out newSN, out devType, out tag, out newIsLAN))
            {
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    // The main window's DataContext is fetched through Application.Current.Invoke;
                    // it must implement IExportable, or the cast throws inside the progress task.
                    var par = await ((IExportable)Application.Current.Invoke(()=> Application.Current.MainWindow.DataContext)).Export();
                    if (devType == DevTreeNodeType.Device)
                    {
                        par.Add("version", GlobalHelper.Default.GetCurrentPlugin() + '@' + ((CyroTo.Models.APIResult.Dev)tag).DeviceStatus.Version);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice) 
                    {
                        par.Add("version", GlobalHelper.Default.GetCurrentPlugin() + '@' + ((DiscoveredDevice)tag).Ver);
                    }
                    // Serialized to JSON, encoded as UTF-8, then AES-encrypted with the KEY bytes;
                    // Import reverses these steps with the same key, so both must stay in step.
                    File.WriteAllBytes(filePath, SecurityExtension.AESEncrypt(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(par)), KEY.ToByteArray()));
                }, null, null, null, true, true, false, 1000);
            }
        }

        private async Task Import(object obj)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "params settings|*.paramssettings"
            };
            if (dlg.ShowDialog() == false)
            {
                return;
            }
            var filePath = dlg.FileName;

            
            StringBuilder tips = new StringBuilder();
            tips.AppendFormat("{0}", (string)Application.Current.FindResourceSafe("Main_Import_Confirm"));
            tips.AppendLine();
            if (MessageBoxResult.OK != Application.Current.ShowWindowsConfirm(tips.ToString()))
            {
                return;
            }
            // Decryption and parsing happen after the confirmation but before the device check and
            // outside the progress dialog, so an unreadable file or a key mismatch fails here.
            var jobject = JsonConvert.DeserializeObject<Dictionary<string, object>>(Encoding.UTF8.GetString(SecurityExtension.AESDecrypt(File.ReadAllBytes(filePath), KEY.ToByteArray())));

            DevTreeNodeType devType;
            object tag;
            string combination;
            string newSN;
            bool? newIsLAN;
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out combination, out newSN, out devType, out tag, out newIsLAN))
            {
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    var paramsSettingsPluginName = ((string)jobject["version"]).Split('@')[0];
                    var paramsSettingsVersion = ((string)jobject["version"]).Split('@')[1];
                    var curPluginName = GlobalHelper.Default.GetCurrentPlugin();

                    // A plugin mismatch always rejects the file. The version is compared only for
                    // Device and LocalDevice nodes; for any other type the plugin match alone is
                    // enough.
                    if (curPluginName == paramsSettingsPluginName)
                    {
                        if (devType == DevTreeNodeType.Device)
                        {
                            if (((CyroTo.Models.APIResult.Dev)tag).DeviceStatus.Version != paramsSettingsVersion)
                            {
                                throw new Exception(Application.Current.FindResourceSafe<string>("Setting_File_Not_Match"));
                            }
                        }
                        else if (devType == DevTreeNodeType.LocalDevice)
                        {
                            if (((DiscoveredDevice)tag).Ver != paramsSettingsVersion)
                            {
                                throw new Exception(Application.Current.FindResourceSafe<string>("Setting_File_Not_Match"));
                            }
                        }

                    }
                    else
                    {
                        throw new Exception(Application.Current.FindResourceSafe<string>("Setting_File_Not_Match"));
                    }
                    // The whole dictionary, including the "version" entry, is passed on to the
                    // main view model's Import.
                    await ((IExportable)Application.Current.Invoke(() => Application.Current.MainWindow.DataContext)).Import(jobject);
                }, null, null, null, true, true, false, 1000);
            }
        }
        #endregion
    }

    /// <summary>
    /// Backs the firmware dialog: it holds the chosen .bin path and closes the dialog host only
    /// once a path is set.
    /// </summary>
    public class FirmwareUpgradesViewModel : BaseViewModel
    {
        private string selectedFilePath;
        /// <summary>
        /// Each read of the property creates a new command instance.
        /// </summary>
        public ICommand SelectFirmwareCommand => new AnotherCommandImplementation(this.SelectFirmware);

        public ICommand ConfirmCommand => new AnotherCommandImplementation(this.Confirm);

        public string SelectedFilePath
        {
            get => this.selectedFilePath;
            set => SetProperty(ref this.selectedFilePath, value);
        }

        private void SelectFirmware(object obj)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Excel Files (*.bin)|*.bin"
            };
            if (dlg.ShowDialog() == true)
            {
                this.SelectedFilePath = dlg.FileName;
            }
        }

        private void Confirm(object obj)
        {
            // A null or empty path shows a message and leaves the dialog open.
            if (string.IsNullOrEmpty(this.selectedFilePath))
            {
                Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe<string>("FirmwareUpgrades_Select_Not_Selected"));
                return;
            }
            // Closes the enclosing dialog host with true, the value FirmwareUpgrades checks. The
            // command parameter must be an IInputElement inside that host.
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(true, (IInputElement)obj);
        }
    }
}
