/*
 * Drives a WPF panel that turns three remote transmission bridges for the selected device on and
 * off: one virtual network adapter and two virtual serial ports. Each toggle command checks the
 * selection and claims a process-wide switch through GlobalHelper, refusing to start while another
 * bridge's switch is set. It then builds a nested linker (VALinker for the adapter, VPLinker for a
 * port) and starts it off the UI thread. Linkers move bytes between local capture or port events
 * and MQTT topics through a BlockingCollection drained by a background publish task, while a
 * renewal loop keeps the device registration alive. Running linkers and their options are saved in
 * IStateStorageManager, so LoadPanel can restore button states and a later toggle can stop the
 * stored linker.
 */
using MQTTnet;
using MQTTnet.Client;
using Prism.Events;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CyroTo;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Mqtt;
using CyroTo.UI;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.VirtualPcap.Abstractions;
using CyroTo.VirtualPcap.Models.APIResult;
using CyroTo.VirtualPcap.Utils;
using CyroTo.VirtualPort.Abstractions;
using CyroTo.VirtualPort.Confirgration;
using static CyroTo.VirtualPcap.Utils.MqttManagerExtension;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceTransmission
{
    /// <summary>
    /// View model for the transmission panel. All three toggles share one flow: guard flag,
    /// selection checks, progress dialog, Start or Stop helper, then the button style, caption and
    /// state-store update. Any exception from the helpers is turned into a message box.
    /// </summary>
    public class DeviceTransmissionPanelViewModel : BaseViewModel
    {
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// True only while the tab with id 5 is the current one. Device-selection events reload the
        /// panel only while this is true.
        /// </summary>
        private bool selected;
        private readonly IDeviceManager deviceManager;
        private readonly IMqttManager mqttManager;
        private readonly IVirtualTranManager virtualTranManager;
        private readonly ISimpleLogger logger;
        private readonly IUserManager userManager;
        private readonly CyroTo.VirtualPcap.Abstractions.IVirtualPcapManager virtualPcapManager;
        private readonly ConfigHelper configHelper;
        private readonly IStateStorageManager stateStorageManager;
        /// <summary>
        /// Serial number of the device the last toggle or restored state referred to. The Start
        /// helpers read this field rather than the selection, so each toggle sets it before calling
        /// them.
        /// </summary>
        private string currentSn;
        /// <summary>
        /// Makes Loaded subscribe only once. The view's loaded event can fire more than once, and
        /// without this flag each firing would add duplicate event handlers.
        /// </summary>
        private bool first = true;

        public DeviceTransmissionPanelViewModel(IEventAggregator eventAggregator,
                                                IDeviceManager deviceManager,
                                                IMqttManager mqttManager,
                                                CyroTo.VirtualPort.Abstractions.IVirtualTranManager virtualTranManager,
                                                ISimpleLogger logger,
                                                IUserManager userManager,
                                                CyroTo.VirtualPcap.Abstractions.IVirtualPcapManager virtualPcapManager,
                                                ConfigHelper configHelper,
                                                IStateStorageManager stateStorageManager)
        {
            // SettingChanged is subscribed here rather than in Loaded, so captions are refreshed
            // even before the view loads. The handler runs on a background thread, and the
            // aggregator holds a strong reference to it.
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(SettingChanged, ThreadOption.BackgroundThread, true);
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
            this.virtualTranManager = virtualTranManager ?? throw new ArgumentNullException(nameof(virtualTranManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            this.virtualPcapManager = virtualPcapManager ?? throw new ArgumentNullException(nameof(virtualPcapManager));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            this.stateStorageManager = stateStorageManager ?? throw new ArgumentNullException(nameof(stateStorageManager));
            // Preheat is called on both managers at construction, so it has already run by the
            // time any linker uses them.
            this.virtualPcapManager.Preheat();
            this.virtualTranManager.Preheat();
        }

        public ICommand LoadedCommand
        {
            // Each get returns a new command object that wraps the same Loaded method.
            get { return new AnotherCommandImplementation(Loaded); }
        }


        private void Loaded(object obj)
        {
            if (first)
            {
                // Device-selection events are handled on the publisher's thread and filtered to
                // this panel's plugin name. Tab events arrive on a background thread. Both
                // subscriptions keep strong references and are removed in Dispose.
                eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Subscribe(OnSelectedDeviceUI, ThreadOption.PublisherThread, true, e => e.PluginName.Equals("Plcnet210"));
                eventAggregator.GetEvent<SelectedTabChangeEvent>().Subscribe(OnTabSelected, ThreadOption.BackgroundThread, true);
                first = false;

                // If a tab id can be read when the view loads, the same id-5 test used by
                // OnTabSelected decides whether to fill the panel now. Otherwise selected keeps
                // its previous value.
                if (Application.Current.GetCurrentSelectedTabId(out int id))
                {
                    selected = id == 5;
                    if (!selected)
                    {
                        return;
                    }
                    LoadPanel();
                }
            }
        }

        private void SettingChanged(SettingChangedEventArgs e)
        {
            // Only the captions are recomputed here; button styles are left alone. Each caption
            // follows its running flag: a running bridge shows the Btn_Disable text and a stopped
            // one shows Btn_Enable.
            if (isStartedNet)
            {
                EnableNetTransmissionBtnContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
            }
            else
            {
                EnableNetTransmissionBtnContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
            }

            if (isStarted1)
            {
                EnableSerial1TransmissionContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
            }
            else
            {
                EnableSerial1TransmissionContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
            }

            if (isStarted2)
            {
                EnableSerial2TransmissionContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
            }
            else
            {
                EnableSerial2TransmissionContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
            }
        }

        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            // selected is updated before the plugin test. A tab-5 event from another plugin
            // therefore still marks the panel as selected, but does not reload it.
            selected = e.Id == 5;
            if (!selected)
            {
                return;
            }
            if (!e.PluginName.Equals("Plcnet210"))
            {
                return;
            }
            LoadPanel();
        }



        private void OnSelectedDeviceUI(SelectedDeviceChangeEventArgs e)
        {
            // Device changes made while another tab is shown are ignored. LoadPanel runs again
            // when tab 5 is selected.
            if (!selected)
            {
                return;
            }
            LoadPanel();
        }

        private void LoadPanel()
        {
            // Clearing the linker fields means the stop paths take their linker from the state
            // store (via Reset), never from an earlier selection.
            vALinker = null;
            vPLinker1 = null;
            vPLinker2 = null;
            string guid = null;
            string sn = null;
            DevTreeNodeType type = default;
            object path = null;
            bool? canConnect = null;
            // When no device is selected nothing changes, so the panel keeps showing the previous
            // device's states.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out guid, out sn, out type, out path, out canConnect))
            {
                // Each bridge's state is looked up by the selected serial. A running entry gets
                // the accent style and the disable caption; otherwise the button gets the dark
                // style and the enable caption.
                if (stateStorageManager.VNetAdpState.CheckRunning(sn))
                {
                    // For the network bridge, currentSn is taken from the stored parameters rather
                    // than from the selection.
                    stateStorageManager.VNetAdpState.GetParams(out currentSn);
                    IsStartedNet = true;
                    NetTransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton") as Style;
                    EnableNetTransmissionBtnContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
                }
                else
                {
                    IsStartedNet = false;
                    NetTransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
                    EnableNetTransmissionBtnContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
                }

                // When the first port runs for this device, its saved options are copied back into
                // the bound properties, so the panel shows what the port was started with. The two
                // mode flags go through the mutually exclusive setters.
                if (stateStorageManager.VPortState1.CheckRunning(sn))
                {
                    currentSn = sn;
                    IsStarted1 = true;
                    Serial1TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton") as Style;
                    EnableSerial1TransmissionContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
                    stateStorageManager.VPortState1.GetParams(sn, out string selectname, out bool isSyncBaudRate, out bool isModem, out bool isPackageEnable, out string length, out string time);
                    SelectCom1Name = selectname;
                    IsSyncBaudRate1 = isSyncBaudRate;
                    IsModem1 = isModem;
                    IsSerial1PackageEnable = isPackageEnable;
                    Serial1PackageLength = length;
                    Serial1PackageTime = time;
                }
                else
                {
                    IsStarted1 = false;
                    Serial1TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
                    EnableSerial1TransmissionContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
                    // Only the port name and the two mode flags are reset here. Package enable,
                    // length and time keep whatever was last entered.
                    SelectCom1Name = string.Empty;
                    IsSyncBaudRate1 = false;
                    IsModem1 = false;
                }

                // Same restore as for the first port. GetParams is keyed by currentSn, which was
                // just set to sn.
                if (stateStorageManager.VPortState2.CheckRunning(sn))
                {
                    currentSn = sn;
                    IsStarted2 = true;
                    Serial2TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton") as Style;
                    EnableSerial2TransmissionContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
                    stateStorageManager.VPortState2.GetParams(currentSn, out string selectname, out bool isSyncBaudRate, out bool isModem, out bool isPackageEnable, out string length, out string time);
                    SelectCom2Name = selectname;
                    IsSyncBaudRate2 = isSyncBaudRate;
                    IsModem2 = isModem;
                    IsSerial2PackageEnable = isPackageEnable;
                    Serial2PackageLength = length;
                    Serial2PackageTime = time;
                }
                else
                {
                    IsStarted2 = false;
                    Serial2TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
                    EnableSerial2TransmissionContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
                    SelectCom2Name = string.Empty;
                    IsSyncBaudRate2 = false;
                    IsModem2 = false;
                }
            }
        }




        /// <summary>
        /// 0 when idle and 1 while SwitchNetTransmission runs. It is set and cleared with
        /// Interlocked.Exchange so overlapping clicks are rejected.
        /// </summary>
        private int calling_SwitchNetTransmission;
        private bool isStartedNet;
        public bool IsStartedNet
        {
            get { return isStartedNet; }
            set { SetProperty(ref isStartedNet, value); }
        }

        public ICommand SwitchNetTransmissionCommand
        {
            // Unlike the serial toggles, which are async void methods behind
            // AnotherCommandImplementation, this toggle returns a Task that is wrapped in
            // AsyncCommand.
            get { return new AsyncAwaitBestPractices.MVVM.AsyncCommand(SwitchNetTransmission); }
        }

        private bool startNetTransmission;
        /// <summary>
        /// Marked obsolete with the error flag set, so any code that references this property does
        /// not build.
        /// </summary>
        [Obsolete("弃用", true)]
        public bool StartNetTransmission
        {
            get { return startNetTransmission; }
            set { SetProperty(ref startNetTransmission, value); }
        }

        private async Task SwitchNetTransmission()
        {
            // Exchange returns the old value, so a second click while the first is still running
            // sees 1 and returns at once. The outer finally resets the flag on every exit path,
            // including the early returns below.
            if (Interlocked.Exchange(ref calling_SwitchNetTransmission, 1) != 0)
            {
                return;
            }
            try
            {
                string guid = null;
                string sn = null;
                DevTreeNodeType type = default;
                object path = null;
                bool? ccs = null;
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out guid, out sn, out type, out path, out ccs))
                {
                    // Local devices are refused. The online test only blocks starting: when ccs is
                    // false but the bridge is running, it can still be turned off. A null ccs
                    // counts as allowed.
                    if (type == DevTreeNodeType.LocalDevice)
                    {
                        Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Transmission_Panel_Local_Device_Not_Support") as string, "");
                        return;
                    }
                    if (ccs != null && !((bool)ccs) && !isStartedNet)
                    {
                        Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online_Remote") as string, "");
                        return;
                    }
                    // currentSn must be set here because StartNet reads the field, not the local
                    // sn.
                    currentSn = sn;
                }
                else
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Not_Select_Device") as string, "");
                    return;
                }
                // The yes/no prompt appears only when starting and only when VirtualPcapHelper's
                // check returns true. Any answer other than Yes aborts before the progress dialog
                // opens.
                if (!isStartedNet && VirtualPcapHelper.CheckPlcnet500())
                {
                    var result = Application.Current.ShowWindowsYesNo(Application.Current.FindResourceSafe("Msg_500_Checked") as string, "");
                    if (MessageBoxResult.Yes != result)
                    {
                        return;
                    }
                }

                // prog is assigned inside the try, so the finally can close it even if opening the
                // dialog fails; CloseDialog then receives null.
                ProgressDialog prog = null;
                string close_msg = null;
                try
                {
                    prog = Application.Current.ShowProgressDialog();
                    if (isStartedNet)
                    {
                        // Stopping uses the linker object handed back by the state store's Reset,
                        // so the linker closed is the one saved at start and not whatever the
                        // field held.
                        vALinker = (IVALinker)stateStorageManager.VNetAdpState.Reset();
                        // StopNet returns true whenever it returns at all. If it throws instead,
                        // the flags stay in the running state and the error message is shown.
                        if (await StopNet())
                        {
                            IsStartedNet = false;
                            NetTransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
                            EnableNetTransmissionBtnContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
                        }
                    }
                    else
                    {
                        if (await StartNet())
                        {
                            IsStartedNet = true;
                            NetTransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton") as Style;
                            EnableNetTransmissionBtnContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
                            // The linker is saved under currentSn only after a successful start.
                            // That saved entry is what LoadPanel later finds with CheckRunning.
                            stateStorageManager.VNetAdpState.Save(currentSn, vALinker);
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    close_msg = Application.Current.FindResourceSafe("Msg_Timeout") as string;
                }
                catch (Exception ec)
                {
                    close_msg = ec.Message;
                }
                finally
                {
                    // The dialog is closed first, on success and failure alike. Only then is a
                    // captured message shown; an empty or null message shows nothing.
                    Application.Current.CloseDialog(prog);
                    if (!string.IsNullOrEmpty(close_msg))
                    {
                        Application.Current.ShowMainWindowsMessageBox(close_msg, "");
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref calling_SwitchNetTransmission, 0);
            }
        }

        [Obsolete("弃用", true)]
        private bool SwitchNetTransmissionCanExecute(object obj)
        {
            return calling_SwitchNetTransmission == 0;
        }

        private async Task<bool> StartNet()
        {
            try
            {
                string sn = currentSn;
                // Checks run in this order: a set serial switch blocks the adapter, then
                // CheckTransmissionStart(0) is consulted, then SetSwitch claims
                // VPCAP_TRANS_SWITCH. A false result from SetSwitch raises the repeat-adapter
                // message.
                if (GlobalHelper.Default.CheckSwitch("VS1_TRANS_SWITCH", "VS2_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One") as string);
                }

                if (await CheckTransmissionStart(0))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One") as string);
                }
                if (!GlobalHelper.Default.SetSwitch("VPCAP_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Pcap_Transmission") as string);
                }

                // Start runs inside Task.Run so its awaited capture and MQTT set-up stay off the
                // UI thread. The linker's constructor has already started its resume thread.
                vALinker = new VALinker(sn, virtualPcapManager, logger, mqttManager, deviceManager, userManager, configHelper);
                await Task.Run(async () =>
                {
                    await vALinker.Start();
                });
                return true;
            }
            catch (FenrinixOpenMultiTransException)
            {
                throw;
            }
            catch (Exception)
            {
                if (vALinker != null)
                {
                    await vALinker.Close(false, false);
                    vALinker = null;
                }
                GlobalHelper.Default.CloseSwitch("VPCAP_TRANS_SWITCH");
                throw;
            }
        }

        /// <summary>
        /// vALinker is null when the store held nothing. The switch is still released in that case.
        /// </summary>
        private async Task<bool> StopNet()
        {
            try
            {
                if (vALinker != null)
                {
                    await vALinker.Close(false, false);
                }
                return true;
            }
            finally
            {
                // The finally releases the switch even when Close throws, so a failed stop does
                // not leave the adapter switch held.
                GlobalHelper.Default.CloseSwitch("VPCAP_TRANS_SWITCH");
            }
        }


        #region ========================VS COM1========================

        /// <summary>
        /// Initial captions, brush and style come from application resources when the object is
        /// created. The as casts yield null when a resource is not of the expected type.
        /// </summary>
        private string enableNetTransmissionBtnContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
        SolidColorBrush enableNetTransmissionBtnColor = Application.Current.FindResourceSafe("PrimaryHueMidBrush") as SolidColorBrush;
        private Style netTransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
        private ObservableCollection<string> comNames;
        /// <summary>
        /// Linker for the adapter bridge in the current operation. It is set by StartNet or from
        /// the state store's Reset, and cleared in LoadPanel and Dispose.
        /// </summary>
        private IVALinker vALinker;

        public string EnableNetTransmissionBtnContent
        {
            get { return enableNetTransmissionBtnContent; }
            set { SetProperty(ref enableNetTransmissionBtnContent, value); }
        }

        [Obsolete("弃用", true)]
        public SolidColorBrush EnableNetTransmissionBtnColor
        {
            get { return enableNetTransmissionBtnColor; }
            set { SetProperty(ref enableNetTransmissionBtnColor, value); }
        }

        public Style NetTransmissionBtnStyle
        {
            get { return netTransmissionBtnStyle; }
            set { SetProperty(ref netTransmissionBtnStyle, value); }
        }

        public ObservableCollection<string> ComNames1
        {
            get { return comNames; }
            set { SetProperty(ref comNames, value); }
        }

        private bool isStarted1;
        public bool IsStarted1
        {
            get { return isStarted1; }
            set { SetProperty(ref isStarted1, value); }
        }

        public ICommand SwitchSerial1TransmissionCommand
        {
            get => new AnotherCommandImplementation(SwitchSerial1Transmission);
        }
        private int calling_SwitchSerial1Transmission;
        /// <summary>
        /// Runs as async void behind AnotherCommandImplementation. Its inner try turns failures
        /// into a message box, and the outer finally resets the guard flag.
        /// </summary>
        private async void SwitchSerial1Transmission(object sender)
        {
            if (Interlocked.Exchange(ref calling_SwitchSerial1Transmission, 1) != 0)
            {
                return;
            }
            try
            {
                string guid = null;
                string sn = null;
                DevTreeNodeType type = default;
                object path = null;
                bool? ccs = null;
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out guid, out sn, out type, out path, out ccs))
                {
                    if (type == DevTreeNodeType.LocalDevice)
                    {
                        Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Transmission_Panel_Local_Device_Not_Support") as string, "");
                        return;
                    }
                    // As for the adapter, an offline remote device blocks only starting; stopping
                    // is still allowed.
                    if (ccs != null && !((bool)ccs) && !isStarted1)
                    {
                        Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online_Remote") as string, "");
                        return;
                    }
                    currentSn = sn;
                }
                else
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Not_Select_Device") as string, "");
                    return;
                }

                ProgressDialog prog = null;
                string close_msg = null;
                try
                {
                    prog = Application.Current.ShowProgressDialog();
                    if (isStarted1)
                    {
                        // For the ports, Reset takes the device serial, unlike the adapter's
                        // parameterless Reset, so each device's port linker is fetched separately.
                        vPLinker1 = (IVPLinker)stateStorageManager.VPortState1.Reset(currentSn);
                        if (await StopS1())
                        {
                            IsStarted1 = false;
                            Serial1TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
                            EnableSerial1TransmissionContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
                        }
                    }
                    else
                    {
                        if (await StartS1())
                        {
                            IsStarted1 = true;
                            Serial1TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton") as Style;
                            EnableSerial1TransmissionContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
                            // All port options are stored with the linker. LoadPanel can then
                            // restore SelectCom1Name, both mode flags and the package settings
                            // when this device is selected again.
                            stateStorageManager.VPortState1.Save(currentSn, vPLinker1, selectCom1Name, isSyncBaudRate1, isModem1, isSerial1PackageEnable, serial1PackageLength, serial1PackageTime);
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    close_msg = Application.Current.FindResourceSafe("Msg_Timeout") as string;
                }
                catch (Exception ec)
                {
                    close_msg = ec.Message;
                }
                finally
                {
                    Application.Current.CloseDialog(prog);
                    if (!string.IsNullOrEmpty(close_msg))
                    {
                        Application.Current.ShowMainWindowsMessageBox(close_msg, "");
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref calling_SwitchSerial1Transmission, 0);
            }
        }

        [Obsolete("弃用", true)]
        private bool SwitchSerial1TransmissionCanExecute(object obj)
        {
            return calling_SwitchSerial1Transmission == 0;
        }


        /// <summary>
        /// Checks run in this order: a port name must be present, no bridge switch may be set,
        /// CheckTransmissionStart(1) is consulted, VS1_TRANS_SWITCH is claimed, and the ranges are
        /// checked. Because the range checks come after the claim, an exception of a type other
        /// than multi-transmission goes to the catch below, which releases the switch.
        /// </summary>
        private async Task<bool> StartS1()
        {
            try
            {
                if (string.IsNullOrEmpty(selectCom1Name))
                {
                    throw new Exception(Application.Current.FindResourceSafe("Transmission_Panel_ComName_CanNot_Empty") as string);
                }
                string sn = currentSn;
                // Unlike StartNet, this check includes this port's own switch. A second start of
                // the first port is therefore refused here, before SetSwitch is tried.
                if (GlobalHelper.Default.CheckSwitch("VPCAP_TRANS_SWITCH", "VS1_TRANS_SWITCH", "VS2_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One") as string);
                }
                if (await CheckTransmissionStart(1))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One") as string);
                }
                if (!GlobalHelper.Default.SetSwitch("VS1_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Serial_Transmission") as string);
                }
                // Length is checked against 1–2000 and the interval against 5–1000. The range text
                // passed into the localized template matches those bounds. The defaults "2000" and
                // "5" sit at the edges of these ranges, and the int.Parse calls below follow both
                // checks.
                ThrowHelper.CheckInt32(serial1PackageLength, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer") as string, Application.Current.FindResourceSafe("Dict_VSUART1_MTU") as string, "1-2000"), 1, 2000);
                ThrowHelper.CheckInt32(serial1PackageTime, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer") as string, Application.Current.FindResourceSafe("Dict_VSUART1_Interval") as string, "5-1000"), 5, 1000);


                // comName and sn are handed to VPLinker, whose constructor rejects empty values.
                // PackageConfig carries the enable flag and the parsed length and interval.
                vPLinker1 = new VPLinker(selectCom1Name, sn, isSyncBaudRate1, isModem1, virtualTranManager, logger, deviceManager, mqttManager, new PackageConfig(isSerial1PackageEnable, int.Parse(serial1PackageLength), int.Parse(serial1PackageTime)));
                await Task.Run(async () =>
                {
                    await vPLinker1.Start();
                });
                return true;
            }
            catch (FenrinixOpenMultiTransException)
            {
                throw;
            }
            catch (Exception)
            {
                // If a linker object is held it is closed with throwError false, so close errors
                // are only logged before the switch is released and the exception rethrown.
                if (vPLinker1 != null)
                {
                    await vPLinker1.Close(false);
                    vPLinker1 = null;
                }
                GlobalHelper.Default.CloseSwitch("VS1_TRANS_SWITCH");
                throw;
            }

        }

        /// <summary>
        /// Relies on vPLinker1 having just been set from VPortState1.Reset. The switch is released
        /// in the finally whatever Close does.
        /// </summary>
        private async Task<bool> StopS1()
        {
            try
            {
                await vPLinker1.Close(false);
                return true;
            }
            finally
            {
                GlobalHelper.Default.CloseSwitch("VS1_TRANS_SWITCH");
            }
        }

        private bool startSerial1Transmission;
        [Obsolete("弃用", true)]
        public bool StartSerial1Transmission
        {
            get { return startSerial1Transmission; }
            set { SetProperty(ref startSerial1Transmission, value); }
        }

        private IVPLinker vPLinker1;
        private string selectCom1Name;
        public string SelectCom1Name
        {
            get { return selectCom1Name; }
            set { SetProperty(ref selectCom1Name, value); }
        }

        private string enableSerial1TransmissionContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
        public string EnableSerial1TransmissionContent
        {
            get { return enableSerial1TransmissionContent; }
            set { SetProperty(ref enableSerial1TransmissionContent, value); }
        }

        SolidColorBrush enableSerial1TransmissionBtnColor = Application.Current.FindResourceSafe("PrimaryHueMidBrush") as SolidColorBrush;
        [Obsolete("弃用", true)]
        public SolidColorBrush EnableSerial1TransmissionBtnColor
        {
            get { return enableSerial1TransmissionBtnColor; }
            set { SetProperty(ref enableSerial1TransmissionBtnColor, value); }
        }

        private Style serial1TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
        public Style Serial1TransmissionBtnStyle
        {
            get { return serial1TransmissionBtnStyle; }
            set { SetProperty(ref serial1TransmissionBtnStyle, value); }
        }

        /// <summary>
        /// Setting sync baud rate to true first clears the modem option, and IsModem1 does the
        /// reverse, so at most one of the two is true. Example: with IsModem1 true, setting this to
        /// true calls IsModem1 = false, whose setter does nothing more for false, then stores true
        /// here.
        /// </summary>
        private bool isSyncBaudRate1 = false;
        public bool IsSyncBaudRate1
        {
            get { return isSyncBaudRate1; }
            set
            {
                if (value)
                {
                    IsModem1 = false;
                }
                SetProperty(ref isSyncBaudRate1, value);
            }
        }
        private bool isModem1 = false;
        public bool IsModem1
        {
            get { return isModem1; }
            set
            {
                if (value)
                {
                    IsSyncBaudRate1 = false;
                }
                SetProperty(ref isModem1, value);
            }
        }
        private bool isSerial1PackageEnable = false;
        public bool IsSerial1PackageEnable
        {
            get { return isSerial1PackageEnable; }
            set { SetProperty(ref isSerial1PackageEnable, value); }
        }

        /// <summary>
        /// Length and interval are stored as text and parsed only in StartS1, after the range
        /// checks.
        /// </summary>
        private string serial1PackageLength = "2000";
        public string Serial1PackageLength
        {
            get { return serial1PackageLength; }
            set { SetProperty(ref serial1PackageLength, value); }
        }

        private string serial1PackageTime = "5";
        public string Serial1PackageTime
        {
            get { return serial1PackageTime; }
            set { SetProperty(ref serial1PackageTime, value); }
        }


        #endregion

        #region ========================VS COM2========================

        /// <summary>
        /// Second-port counterparts of the first port's caption, brush, style, name list and linker
        /// fields.
        /// </summary>
        private string enableSerial2TransmissionContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
        SolidColorBrush enableSerial2TransmissionBtnColor = Application.Current.FindResourceSafe("PrimaryHueMidBrush") as SolidColorBrush;
        private Style serial2TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
        private ObservableCollection<string> comNames2;
        private IVPLinker vPLinker2;

        public ObservableCollection<string> ComNames2
        {
            get { return comNames2; }
            set { SetProperty(ref comNames2, value); }
        }

        private bool isStarted2;
        public bool IsStarted2
        {
            get { return isStarted2; }
            set { SetProperty(ref isStarted2, value); }
        }

        public ICommand SwitchSerial2TransmissionCommand
        {
            get => new AnotherCommandImplementation(SwitchSerial2Transmission);
        }
        private int calling_SwitchSerial2Transmission;
        /// <summary>
        /// Same flow as the first port's toggle, but with the VS2 switch and VPortState2. StartS2
        /// additionally appends "-2" to the serial.
        /// </summary>
        private async void SwitchSerial2Transmission(object sender)
        {
            if (Interlocked.Exchange(ref calling_SwitchSerial2Transmission, 1) != 0)
            {
                return;
            }
            try
            {
                string guid = null;
                string sn = null;
                DevTreeNodeType type = default;
                object path = null;
                bool? ccs = null;
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out guid, out sn, out type, out path, out ccs))
                {
                    if (type == DevTreeNodeType.LocalDevice)
                    {
                        Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Transmission_Panel_Local_Device_Not_Support") as string, "");
                        return;
                    }
                    if (ccs != null && !((bool)ccs) && !isStarted2)
                    {
                        Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online_Remote") as string, "");
                        return;
                    }
                    currentSn = sn;
                }
                else
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Not_Select_Device") as string, "");
                    return;
                }

                ProgressDialog prog = null;
                string close_msg = null;
                try
                {
                    prog = Application.Current.ShowProgressDialog();
                    if (isStarted2)
                    {
                        vPLinker2 = (IVPLinker)stateStorageManager.VPortState2.Reset(currentSn);
                        if (await StopS2())
                        {
                            IsStarted2 = false;
                            Serial2TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton") as Style;
                            EnableSerial2TransmissionContent = Application.Current.FindResourceSafe("Btn_Enable") as string;
                        }
                    }
                    else
                    {
                        if (await StartS2())
                        {
                            IsStarted2 = true;
                            Serial2TransmissionBtnStyle = Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton") as Style;
                            EnableSerial2TransmissionContent = Application.Current.FindResourceSafe("Btn_Disable") as string;
                            // Saved under currentSn without the "-2" suffix, so LoadPanel's
                            // CheckRunning(sn) on the plain serial finds it.
                            stateStorageManager.VPortState2.Save(currentSn, vPLinker2, selectCom2Name, isSyncBaudRate2, isModem2, isSerial2PackageEnable, serial2PackageLength, serial2PackageTime);
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    close_msg = Application.Current.FindResourceSafe("Msg_Timeout") as string;
                }
                catch (Exception ec)
                {
                    close_msg = ec.Message;
                }
                finally
                {
                    Application.Current.CloseDialog(prog);
                    if (!string.IsNullOrEmpty(close_msg))
                    {
                        Application.Current.ShowMainWindowsMessageBox(close_msg, "");
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref calling_SwitchSerial2Transmission, 0);
            }
        }
        [Obsolete("弃用", true)]
        private bool SwitchSerial2TransmissionCanExecute(object obj)
        {
            return calling_SwitchSerial2Transmission == 0;
        }
        private async Task<bool> StartS2()
        {
            try
            {
                if (string.IsNullOrEmpty(selectCom2Name))
                {
                    throw new Exception(Application.Current.FindResourceSafe("Transmission_Panel_ComName_CanNot_Empty") as string);
                }
                // The second port's linker uses the device serial plus "-2" for its virtual port
                // key, topics and device calls; for example "ABC" becomes "ABC-2". The first port
                // uses the plain serial.
                string sn = currentSn + "-2";
                if (GlobalHelper.Default.CheckSwitch("VPCAP_TRANS_SWITCH", "VS1_TRANS_SWITCH", "VS2_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One") as string);
                }
                if (await CheckTransmissionStart(2))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One") as string);
                }
                if (!GlobalHelper.Default.SetSwitch("VS2_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException(Application.Current.FindResourceSafe("Msg_Open_Repeat_Serial_Transmission") as string);
                }
                // Same bounds as the first port: length 1–2000 and interval 5–1000, both checked
                // before parsing.
                ThrowHelper.CheckInt32(serial2PackageLength, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer") as string, Application.Current.FindResourceSafe("Dict_VSUART2_MTU") as string, "1-2000"), 1, 2000);
                ThrowHelper.CheckInt32(serial2PackageTime, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer") as string, Application.Current.FindResourceSafe("Dict_VSUART2_Interval") as string, "5-1000"), 5, 1000);
                vPLinker2 = new VPLinker(selectCom2Name, sn, isSyncBaudRate2, isModem2, virtualTranManager, logger, deviceManager, mqttManager, new PackageConfig(isSerial2PackageEnable, int.Parse(serial2PackageLength), int.Parse(serial2PackageTime)));
                await Task.Run(async () =>
                {
                    await vPLinker2.Start();
                });
                return true;
            }
            catch (FenrinixOpenMultiTransException)
            {
                throw;
            }
            catch (Exception)
            {
                if (vPLinker2 != null)
                {
                    await vPLinker2.Close(false);
                    vPLinker2 = null;
                }
                GlobalHelper.Default.CloseSwitch("VS2_TRANS_SWITCH");
                throw;
            }
        }

        /// <summary>
        /// As with StopS1, the linker comes from VPortState2.Reset, and VS2_TRANS_SWITCH is
        /// released even if Close throws.
        /// </summary>
        private async Task<bool> StopS2()
        {
            try
            {
                await vPLinker2.Close(false);
                return true;
            }
            finally
            {
                GlobalHelper.Default.CloseSwitch("VS2_TRANS_SWITCH");
            }
        }

        private bool startSerial2Transmission;
        [Obsolete("弃用", true)]
        public bool StartSerial2Transmission
        {
            get { return startSerial2Transmission; }
            set { SetProperty(ref startSerial2Transmission, value); }
        }

        private string selectCom2Name;
        public string SelectCom2Name
        {
            get { return selectCom2Name; }
            set { SetProperty(ref selectCom2Name, value); }
        }

        public string EnableSerial2TransmissionContent
        {
            get { return enableSerial2TransmissionContent; }
            set { SetProperty(ref enableSerial2TransmissionContent, value); }
        }
        [Obsolete("弃用", true)]
        public SolidColorBrush EnableSerial2TransmissionBtnColor
        {
            get { return enableSerial2TransmissionBtnColor; }
            set { SetProperty(ref enableSerial2TransmissionBtnColor, value); }
        }

        public Style Serial2TransmissionBtnStyle
        {
            get { return serial2TransmissionBtnStyle; }
            set { SetProperty(ref serial2TransmissionBtnStyle, value); }
        }
        private bool isSyncBaudRate2 = false;
        public bool IsSyncBaudRate2
        {
            get { return isSyncBaudRate2; }
            set
            {
                if (value)
                {
                    IsModem2 = false;
                }
                SetProperty(ref isSyncBaudRate2, value);
            }
        }
        private bool isModem2 = false;
        public bool IsModem2
        {
            get { return isModem2; }
            set
            {
                if (value)
                {
                    IsSyncBaudRate2 = false;
                }
                SetProperty(ref isModem2, value);
            }
        }
        private bool isSerial2PackageEnable = false;
        public bool IsSerial2PackageEnable
        {
            get { return isSerial2PackageEnable; }
            set { SetProperty(ref isSerial2PackageEnable, value); }
        }

        private string serial2PackageLength = "2000";
        public string Serial2PackageLength
        {
            get { return serial2PackageLength; }
            set { SetProperty(ref serial2PackageLength, value); }
        }

        private string serial2PackageTime = "5";
        public string Serial2PackageTime
        {
            get { return serial2PackageTime; }
            set { SetProperty(ref serial2PackageTime, value); }
        }

        #endregion

        /// <summary>
        /// Removes the two UI subscriptions, starts Close on any linker this instance still holds,
        /// and releases all three switches in the finally. The linker fields are cleared even when
        /// disposing is false.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Unsubscribe(OnSelectedDeviceUI);
                    eventAggregator.GetEvent<SelectedTabChangeEvent>().Unsubscribe(OnTabSelected);
                    try
                    {
                        // The Close tasks are started but not awaited. Their results are not
                        // observed here, and the switches below are released while closing may
                        // still be in progress.
                        vALinker?.Close(false, false);
                        vPLinker1?.Close(false);
                        vPLinker2?.Close(false);
                    }
                    finally
                    {
                        GlobalHelper.Default.CloseSwitch("VPCAP_TRANS_SWITCH");
                        GlobalHelper.Default.CloseSwitch("VS1_TRANS_SWITCH");
                        GlobalHelper.Default.CloseSwitch("VS2_TRANS_SWITCH");
                    }
                }
                vALinker = null;
                vPLinker1 = null;
                vPLinker2 = null;
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Completes synchronously with false for every type (0 adapter, 1 first port, 2 second
        /// port). The checks that call it therefore never raise the only-one error themselves.
        /// </summary>
        private Task<bool> CheckTransmissionStart(int type)
        {
            return Task.FromResult(false);
        }



        /// <summary>
        /// Visual Adapter linker
        /// </summary>
        private class VALinker : IVALinker
        {
            /// <summary>
            /// 重试间隔
            /// </summary>
            private const int RESEND_INTERVAL_MS = 5000;
            /// <summary>
            /// 注册续期周期
            /// </summary>
            protected const int RENEWAL_PERIOD = 600;

            /// <summary>
            /// Log group returned by GetLogGroup. The direct-host warning in Start passes this
            /// constant directly.
            /// </summary>
            private const string LOG_GROUP = "VA_Trans";

            private readonly string sn;
            /// <summary>
            /// Sequence counter, incremented once per publish attempt in PublishTaskMServer. Only
            /// its low two bytes go on the wire.
            /// </summary>
            private int index;
            private readonly CyroTo.VirtualPcap.Abstractions.IVirtualPcapManager virtualPcapManager;
            /// <summary>
            /// Captured frames waiting to be published. The capture callback fills it, one publish
            /// task drains it, and Close completes and disposes it.
            /// </summary>
            private BlockingCollection<byte[]> publishTQueue = new BlockingCollection<byte[]>();
            /// <summary>
            /// Result of the MAC command. Its Ipaddr and Netmask configure capture and resume, and
            /// Ipaddr also filters outgoing frames.
            /// </summary>
            protected MqttA_MacResult mqttA_MacResult;

            private readonly ISimpleLogger logger;
            private readonly IDeviceManager deviceManager;
            protected readonly IMqttManager mqttManager;
            private readonly IUserManager userManager;
            private readonly ConfigHelper configHelper;
            /// <summary>
            /// Capture object looked up from the static map by serial. Handlers are attached to its
            /// device and detached from it; Close sets it to null.
            /// </summary>
            private CyroTo.VirtualPcap.VirtualPcap.VirtualPcapCapture.VirtualPcap virtualPcap;
            private Thread resumeLoop;
            /// <summary>
            /// Set to 1 by the capture-stopped callback and swapped back to 0 by ResumeLoop.
            /// Interlocked keeps the hand-off between the capture thread and the resume thread
            /// atomic.
            /// </summary>
            private int waitingResume;
            private Task renewalTimer;
            /// <summary>
            /// A single token source stops the resume thread, the renewal loop, the publish retries
            /// and the separate-broker client. Close cancels it and then disposes it.
            /// </summary>
            private readonly CancellationTokenSource cts;
            private Task publishTask;
            /// <summary>
            /// True when the address command returned code 0. It decides which client, topics and
            /// publish task are used, and which teardown Close performs.
            /// </summary>
            private bool useMServer;
            /// <summary>
            /// Client for the separate broker. It is created only when useMServer is true, and
            /// stays null on the main-broker path.
            /// </summary>
            private MqttClientWrapper mqttClient;

            /// <summary>
            /// An empty serial is rejected. configHelper is stored without a null check.
            /// </summary>
            internal VALinker(string sn, CyroTo.VirtualPcap.Abstractions.IVirtualPcapManager virtualPcapManager, ISimpleLogger logger, IMqttManager mqttManager, IDeviceManager deviceManager, IUserManager userManager,ConfigHelper configHelper)
            {
                if (string.IsNullOrEmpty(sn))
                {
                    throw new ArgumentException("can not be null", nameof(sn));
                }

                this.sn = sn;
                this.virtualPcapManager = virtualPcapManager ?? throw new ArgumentNullException(nameof(virtualPcapManager));
                this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
                this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
                this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
                this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
                this.configHelper = configHelper;
                cts = new CancellationTokenSource();
                // The resume thread starts in the constructor, before Start, and keeps polling
                // until cts is cancelled.
                resumeLoop = new Thread(ResumeLoop)
                {
                    Name = "Resume pcap loop thread",
                };
                resumeLoop.Start();
            }

            /// <summary>
            /// Ordered set-up: find the broker, send the MAC command, start capture, start the
            /// renewal loop, subscribe for incoming frames, then start publishing. Any failure is
            /// logged and rethrown; the steps already done are left for the caller's Close.
            /// </summary>
            public async Task Start()
            {
                try
                {
                    logger.Verbose($"VA: get the M mqtt's host.", GetLogGroup());
                    (long, MqttA_MaddrResult) mqttParam;
                    // When the direct-host setting is empty, the device is asked for its broker.
                    // Otherwise a code-0 result is built from the setting, so the separate-broker
                    // path is taken without asking the device.
                    if (string.IsNullOrEmpty(CyroTo.Utils.GlobalConstant.ENV_DIRECT_M_MQTT_HOST))
                    {
                        mqttParam = await Publish_MaddrCommand(sn);
                    }
                    else
                    {
                        logger.Warning($"use direct m mqtt host", LOG_GROUP, null);
                        mqttParam = (0, new MqttA_MaddrResult()
                        {
                            Cmd = 80,
                            AppTag = mqttManager.AppTag,
                            Iptype = "mqtt",
                            Mipaddr = CyroTo.Utils.GlobalConstant.ENV_DIRECT_M_MQTT_HOST,
                            Mport = CyroTo.Utils.GlobalConstant.ENV_DIRECT_M_MQTT_PORT
                        });
                    }
                    // Code 0 selects the separate broker, code 1 aborts, and any other code falls
                    // back to the main broker.
                    useMServer = mqttParam.Item1 == 0;
                    if (mqttParam.Item1 == 1)
                    {
                        throw new Exception("Get m server failed!");
                    }
                    logger.Verbose("VA: get the M mqtt's host fin.", GetLogGroup());

                    logger.Verbose($"VA: send mac command.", GetLogGroup());
                    (int, string, string, int) option = default;
                    // The MAC option carries the renewal period 600 plus the broker type, address
                    // and port, e.g. (600, "mqtt", host, port). On the main broker it is (600,
                    // "null", null, 0), taken from the default tuple.
                    if (useMServer)
                    {
                        option = (RENEWAL_PERIOD, mqttParam.Item2.Iptype, mqttParam.Item2.Mipaddr, mqttParam.Item2.Mport);
                    }
                    else
                    {
                        option.Item1 = RENEWAL_PERIOD;
                        option.Item2 = "null";
                    }
                    // A null MAC result counts as failure and stops Start before any capture
                    // begins.
                    mqttA_MacResult = await Publish_MacCommand(sn, option).ConfigureAwait(false);
                    if (mqttA_MacResult == null)
                    {
                        throw new Exception(Application.Current.FindResourceSafe("Transmission_Panel_Mac_Failed") as string);
                    }
                    logger.Verbose($"VA: recv mac command's recv.", GetLogGroup());

                    logger.Verbose($"VA: StartPcapCapture.", GetLogGroup());
                    // Capture is started for the serial with the address and netmask from the MAC
                    // result. The capture object is then taken from the static Virtualpacps map by
                    // serial, so the packet and stop handlers can be attached.
                    if (virtualPcapManager.StartPcapCapture(sn, mqttA_MacResult.Ipaddr, mqttA_MacResult.Netmask))
                    {
                        if (!CyroTo.VirtualPcap.VirtualPcap.VirtualPcapCapture.VirtualPcapCapture.Virtualpacps.TryGetValue(sn, out virtualPcap))
                        {
                            throw new ArgumentException("Can not found vitrul pcap!");
                        }
                        // Both handlers are attached once here. device_OnCaptureStopped detaches
                        // them after an abnormal stop, and ResumeLoop attaches them again.
                        virtualPcap.device.OnPacketArrival += device_OnPacketArrival;
                        virtualPcap.device.OnCaptureStopped += device_OnCaptureStopped;
                    }
                    else
                    {
                        throw new Exception(Application.Current.FindResourceSafe("Transmission_Panel_Create_Net_Failed") as string);
                    }
                    logger.Verbose($"VA: StartPcapCapture fin.", GetLogGroup());

                    logger.Verbose($"VA: start RenewalTimer.", GetLogGroup());
                    // The renewal loop runs as a long-running task and stops when cts is
                    // cancelled.
                    renewalTimer = Task.Factory.StartNew(RenewalTimer, TaskCreationOptions.LongRunning);

                    if (useMServer)
                    {
                        logger.Verbose($"VA: connect to the M mqtt.", GetLogGroup());
                        string topic = MqttUtil.CreateTopic(sn, MqttFunc.MAC, MqttDirection.Up, mqttManager.AppTag);
                        var acc = userManager.CurrentUser.Account;
                        mqttClient = new MqttClientWrapper(GetLogGroup(), new Uri($"{mqttParam.Item2.Iptype}://{mqttParam.Item2.Mipaddr}:{mqttParam.Item2.Mport}"), acc, userManager.CurrentUser.LoggedType == LoggedType.Cert ? "t:" + userManager.CurrentUser.UToken : "p:" + userManager.CurrentUser.Password, "APP:" + mqttManager.AppTag + acc, logger, cts.Token, configHelper,userManager);
                        mqttClient.OnReceived += Mqtt_client_MqttMsgPublishReceived;
                        mqttClient.OnConnected += Mqtt_client_MqttClientConnected;
                        mqttClient.OnDisconnected += Mqtt_client_ConnectionClosed;
                        await mqttClient.Start();
                        // The up-direction MAC topic is subscribed right after Start, and again on
                        // each reconnect in Mqtt_client_MqttClientConnected. If the client is not
                        // available afterwards, Start fails.
                        mqttClient.Client.SubscribeAsync(topic, MqttUtil.DEFAULT_QOS).GetAwaiter().GetResult();
                        if (!mqttClient.IsAvailable)
                        {
                            throw new Exception(Application.Current.FindResourceSafe("Msg_Connect_M_MQTT_FAILED") as string);
                        }
                        logger.Verbose($"VA: connected to the M mqtt.", GetLogGroup());
                    }
                    else
                    {
                        // On the main broker, the connect handler subscribes again after
                        // reconnects. The key serial + "_VALinker" is what Close uses to
                        // unsubscribe.
                        mqttManager.OnConnected += Main_Mqtt_client_MqttClientConnected;
                        await mqttManager.SubscribeTopic($"{sn}_VALinker", sn, MqttFunc.MAC, MqttDirection.Up, mqttManager.AppTag, Mqtt_client_MqttMsgPublishReceived);
                        logger.Verbose($"VA: connected to the main mqtt.", GetLogGroup());
                    }

                    logger.Verbose($"VA: start the PublishTask.", GetLogGroup());
                    // Exactly one publish task drains the queue, chosen by which broker is in use.
                    if (useMServer)
                    {
                        publishTask = Task.Run(PublishTaskMServer);
                    }
                    else
                    {
                        publishTask = Task.Run(PublishTaskMainServer);
                    }
                    logger.Verbose($"VA: open VALinker fin.", GetLogGroup());
                }
                catch (Exception ex)
                {
                    // Failures are logged with the adapter log group and rethrown. StartNet's
                    // catch then closes this linker.
                    logger.Error($"VA: VALinker start failed!", ex, GetLogGroup());
                    throw;
                }
            }


            /// <summary>
            /// Every teardown step runs even if an earlier one fails, and their errors are
            /// collected. fast skips only the close command to the device. Collected errors are
            /// logged as one AggregateException, which is rethrown only when throwError is set and
            /// the close command failed with a message other than "Device Error:already in close
            /// state". The token source and queue are disposed in every case.
            /// </summary>
            public async Task Close(bool fast, bool throwError)
            {
                bool isThrow = false;
                var errors = await Task.Run(async () =>
                {
                    List<Exception> exceptions = new List<Exception>();
                    // Broker teardown mirrors Start: stop the separate client, or on the main
                    // broker unsubscribe by key and detach the reconnect handler.
                    if (useMServer)
                    {
                        try
                        {
                            mqttClient?.Stop();
                        }
                        catch (ObjectDisposedException)
                        {

                        }
                        catch (Exception ex)
                        {
                            exceptions.Add(new Exception("Some error hanpped when close mqtt", ex));
                        }
                    }
                    else
                    {
                        try
                        {
                            deviceManager.UnSubscribeTopic($"{sn}_VALinker", sn, MqttFunc.MAC, MqttDirection.Up);
                            mqttManager.OnConnected -= Main_Mqtt_client_MqttClientConnected;
                        }
                        catch (Exception ex)
                        {
                            exceptions.Add(new Exception("UnSubscribeTopic m failed!", ex));
                        }
                    }

                    try
                    {
                        // Cancelling first makes the publish loops skip any frames still queued.
                        // CompleteAdding then lets GetConsumingEnumerable finish once those frames
                        // have been taken.
                        cts.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("cts Cancel failed!", ex));
                    }

                    try
                    {
                        publishTQueue.CompleteAdding();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("CompleteAdding failed!", ex));
                    }

                    try
                    {
                        // Handlers are detached and the capture reference dropped before
                        // StopPcapCapture is called for this serial.
                        if (virtualPcap != null)
                        {
                            virtualPcap.device.OnPacketArrival -= device_OnPacketArrival;
                            virtualPcap.device.OnCaptureStopped -= device_OnCaptureStopped;
                            virtualPcap = null;
                        }
                        virtualPcapManager.StopPcapCapture(sn);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error hanpped when StopPcapCapture", ex));
                    }

                    // The close command is sent only after local teardown, so it runs even if the
                    // local steps failed.
                    if (!fast)
                    {
                        try
                        {
                            await Publish_MacCloseCommand(sn);
                        }
                        catch (Exception ex)
                        {
                            // An "already in close state" reply is still recorded and logged, but
                            // does not by itself make Close throw.
                            if(!ex.Message.Equals("Device Error:already in close state"))
                            {
                                isThrow = true;
                            }
                            exceptions.Add(new Exception("Some error hanpped when publish a mac close command", ex));
                        }
                    }

                    return exceptions;
                }).ConfigureAwait(false);

                // The throw and catch exist only to log the collected errors as one exception and,
                // when the flags allow, to rethrow it.
                try
                {
                    if (errors.Count > 0)
                    {
                        throw new AggregateException(errors);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error($"VALinker Close failed!", ex, GetLogGroup());
                    if (throwError && isThrow)
                    {
                        throw;
                    }
                }
                finally
                {
                    // Disposal errors are swallowed so they cannot replace the outcome already
                    // logged.
                    try
                    {
                        cts?.Dispose();
                        publishTQueue?.Dispose();
                    }
                    catch { }
                }
            }



            /// <summary>
            /// Starting from the current time, the loop wakes every 3 seconds and sends a renewal
            /// once 300 seconds have passed, asking for a 600-second period. Example: started at
            /// t=0, the first renewal goes out at the first wake with t ≥ 300, about t=300–303. On
            /// success timeTick moves forward; on failure it stays, so the renewal is retried on
            /// every later wake.
            /// </summary>
            private async Task RenewalTimer()
            {
                long timeTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int renewal_period = 300;
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        if ((DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timeTick) >= renewal_period)
                        {
                            if (!Publish_MacRenewalCommand(sn).GetAwaiter().GetResult())
                            {
                                logger.Error($"Net renewal {sn} failed!", new Exception("Renewal failed!"), GetLogGroup());
                            }
                            else
                            {
                                timeTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                logger.Verbose($"Net renewal {sn}", GetLogGroup());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Renewal failed!", ex, GetLogGroup());
                    }

                    // This fixed 3-second delay also bounds how quickly the loop notices
                    // cancellation.
                    await Task.Delay(3000);
                }
            }

            /// <summary>
            /// Frames are parsed with PacketDotNet. An IP frame is forwarded only when its source
            /// equals the address from the MAC result, an ARP frame only when its sender address
            /// does, and any other frame is forwarded unchanged. Parse or queue errors are logged
            /// and the frame is dropped.
            /// </summary>
            private void device_OnPacketArrival(object sender, SharpPcap.PacketCapture e)
            {
                try
                {
                    var p = PacketDotNet.Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data);
                    var ok = true;
                    var ip = p.Extract<PacketDotNet.IPPacket>();
                    if (ip != null)
                    {
                        // The address string is parsed again for every IP or ARP frame.
                        ok = ip.SourceAddress.Equals(System.Net.IPAddress.Parse(mqttA_MacResult.Ipaddr));
                    }
                    var arp = p.Extract<PacketDotNet.ArpPacket>();
                    if (arp != null)
                    {
                        ok = arp.SenderProtocolAddress.Equals(System.Net.IPAddress.Parse(mqttA_MacResult.Ipaddr));
                    }
                    if (ok)
                    {
                        TryAddData(e.GetPacket().Data);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error($"Visual adapter recv failde! {sn}", ex, GetLogGroup());
                }
            }

            /// <summary>
            /// A normal end of capture is ignored. Any other status flags a resume and detaches
            /// both handlers, so they are not attached twice when ResumeLoop adds them again.
            /// </summary>
            private void device_OnCaptureStopped(object sender, SharpPcap.CaptureStoppedEventStatus status)
            {
                if (status != SharpPcap.CaptureStoppedEventStatus.CompletedWithoutError)
                {
                    Interlocked.Exchange(ref waitingResume, 1);
                    virtualPcap.device.OnPacketArrival -= device_OnPacketArrival;
                    virtualPcap.device.OnCaptureStopped -= device_OnCaptureStopped;
                }
            }
            /// <summary>
            /// Polls every 5 seconds. When a resume is flagged, it retries ResumePcapCapture every
            /// 5 seconds until that succeeds or cts is cancelled. It then reattaches the handlers
            /// and sends one renewal, whose failure is only logged.
            /// </summary>
            private void ResumeLoop()
            {
                while (!cts.IsCancellationRequested)
                {
                    // Swapping the flag to 0 before resuming means a stop that happens during the
                    // resume raises a fresh request for the next poll.
                    if (1 == Interlocked.Exchange(ref waitingResume, 0))
                    {
                        while (!cts.IsCancellationRequested)
                        {
                            try
                            {
                                // Resume reuses the address and netmask from the original MAC
                                // result, together with the same virtualPcap object.
                                virtualPcapManager.ResumePcapCapture(sn, mqttA_MacResult.Ipaddr, mqttA_MacResult.Netmask);
                                virtualPcap.device.OnPacketArrival += device_OnPacketArrival;
                                virtualPcap.device.OnCaptureStopped += device_OnCaptureStopped;
                                try
                                {
                                    if (!Publish_MacRenewalCommand(sn).GetAwaiter().GetResult())
                                    {
                                        logger.Error($"ResumeLoop net renewal {sn} failed!", new Exception("Renewal failed!"), GetLogGroup());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error($"ResumeLoop net renewal failed!", ex, GetLogGroup());
                                }
                                break;
                            }
                            catch (Exception ex)
                            {
                                logger.Warning($"VA: ResumeLoop failed!", GetLogGroup(), ex);
                            }
                            Thread.Sleep(RESEND_INTERVAL_MS);
                        }
                    }
                    Thread.Sleep(RESEND_INTERVAL_MS);
                }
            }
            /// <summary>
            /// TryAdd is skipped once Close has completed the queue. An exception from an add that
            /// races with completion reaches the packet handler's catch and is logged.
            /// </summary>
            private void TryAddData(byte[] data)
            {
                if (!publishTQueue.IsAddingCompleted)
                {
                    publishTQueue.TryAdd(data);
                }
            }

            /// <summary>
            /// Publishes each frame to the device's down-direction MAC topic on the main broker,
            /// retrying every 5 seconds. Once cts is cancelled, remaining frames are taken from the
            /// queue without being sent. The retry sleep blocks a pool thread.
            /// </summary>
            private async Task PublishTaskMainServer()
            {
                foreach (var buf in publishTQueue.GetConsumingEnumerable())
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            await deviceManager.Publish(buf, sn, MqttFunc.MAC, MqttDirection.Down);
                            break;
                        }
                        catch (Exception ex)
                        {
                            logger.Error($"VA: main mqtt VALinker mqttClient publish error.", ex, GetLogGroup());
                            Thread.Sleep(RESEND_INTERVAL_MS);
                        }
                    }
                }
            }

            /// <summary>
            /// Main-broker receive path: payloads shorter than 3 bytes are dropped with a warning.
            /// The first 2 bytes are removed before the rest is injected into the capture device;
            /// for example, a 60-byte payload yields a 58-byte frame.
            /// </summary>
            private void Mqtt_client_MqttMsgPublishReceived(byte[] recv)
            {
                try
                {
                    if (recv.Length < 3)
                    {
                        logger.Warning($"VA: main mqtt Mqtt_client_MqttMsgPublishReceived failed!", GetLogGroup());
                        return;
                    }
                    var data = recv.AsSpan().Slice(2).ToArray();
                    virtualPcapManager.SendCaptureData(sn, data, data.Length);
                }
                catch (Exception ex)
                {
                    logger.Error($"VA: main mqtt Mqtt_client_MqttMsgPublishReceived failed!", ex, GetLogGroup());
                }
            }

            /// <summary>
            /// Subscribes again after each main-broker reconnect, using the same key and handler as
            /// Start.
            /// </summary>
            private void Main_Mqtt_client_MqttClientConnected(object sender, EventArgs e)
            {
                logger.Verbose($"Main_Mqtt_client_MqttClientConnected", GetLogGroup());
                mqttManager.SubscribeTopic($"{sn}_VALinker", sn, MqttFunc.MAC, MqttDirection.Up, mqttManager.AppTag, Mqtt_client_MqttMsgPublishReceived);
            }
            /// <summary>
            /// Each frame gets a 2-byte big-endian sequence prefix. The counter is written as 4
            /// big-endian bytes at offset 0, the frame is copied from offset 4, and bytes 2 up to
            /// length+2 are sent. Example: id 258 writes 00 00 01 02, so the payload starts 01 02
            /// followed by the frame. The prefix wraps every 65536 ids, matching the 2 bytes the
            /// receive handlers remove from incoming payloads.
            /// </summary>
            private async Task PublishTaskMServer()
            {
                var topic = MqttUtil.CreateTopic(sn, MqttFunc.MAC, MqttDirection.Down, mqttManager.AppTag);
                foreach (var buf in publishTQueue.GetConsumingEnumerable())
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            var owner = MemoryPool<byte>.Shared.Rent(buf.Length + 4);
                            var id = Interlocked.Increment(ref index);
                            BinaryPrimitives.WriteInt32BigEndian(owner.Memory.Span, id);
                            buf.CopyTo(owner.Memory.Slice(4));
                            // When the client is unavailable, or the publish fails, the frame is
                            // retried after 5 seconds. Memory is rented and a new sequence number
                            // taken on every attempt, so a retried frame carries a new prefix.
                            if (mqttClient.IsAvailable)
                            {
                                try
                                {
                                    await mqttClient.Client.PublishAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(owner.Memory.Slice(2, buf.Length + 2).ToArray()).WithQualityOfServiceLevel(MqttUtil.DEFAULT_QOS).Build(), CancellationToken.None);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("VA: M mqtt VALinker mqttClient publish error.", ex, GetLogGroup());
                                    Thread.Sleep(RESEND_INTERVAL_MS);
                                    continue;
                                }
                            }
                            logger.Warning($"VA: M mqtt VALinker mqttClient not available.", GetLogGroup());
                            Thread.Sleep(RESEND_INTERVAL_MS);
                        }
                        catch (Exception ex)
                        {
                            logger.Warning($"VP: PublishTaskMServer failed.", GetLogGroup(), ex);
                            Thread.Sleep(RESEND_INTERVAL_MS);
                        }
                    }
                }
            }

            /// <summary>
            /// Separate-broker receive path, with the same rule as the main-broker handler: at
            /// least 3 bytes, first 2 removed.
            /// </summary>
            private void Mqtt_client_MqttMsgPublishReceived(object sender, MQTTnet.MqttApplicationMessageReceivedEventArgs e)
            {
                try
                {
                    if (e.ApplicationMessage.Payload.Length < 3)
                    {
                        logger.Warning($"VA: M mqtt Mqtt_client_MqttMsgPublishReceived failed!", GetLogGroup());
                        return;
                    }
                    var data = e.ApplicationMessage.Payload.AsSpan().Slice(2).ToArray();
                    virtualPcapManager.SendCaptureData(sn, data, data.Length);
                }
                catch (Exception ex)
                {
                    logger.Error($"VA: M mqtt Mqtt_client_MqttMsgPublishReceived failed!", ex, GetLogGroup());
                }
            }

            /// <summary>
            /// Runs on every connect of the separate client and subscribes the up-direction MAC
            /// topic again, blocking until the subscribe completes.
            /// </summary>
            private void Mqtt_client_MqttClientConnected(object sender, MQTTnet.Client.Connecting.MqttClientConnectedEventArgs e)
            {
                logger.Information($"Mqtt_client_MqttClientConnected", GetLogGroup());
                string topic = MqttUtil.CreateTopic(sn, MqttFunc.MAC, MqttDirection.Up, mqttManager.AppTag);
                mqttClient.Client.SubscribeAsync(topic, MqttUtil.DEFAULT_QOS).GetAwaiter().GetResult();
            }
            private void Mqtt_client_ConnectionClosed(object sender, MQTTnet.Client.Disconnecting.MqttClientDisconnectedEventArgs e)
            {
                logger.Information($"Mqtt_client_ConnectionClosed", GetLogGroup());
            }

            /// <summary>
            /// GetLogGroup and the Publish_ methods are virtual hooks around the mqttManager
            /// commands. Each command uses a 5-second timeout.
            /// </summary>
            protected virtual string GetLogGroup()
            {
                return LOG_GROUP;
            }
            /// <summary>
            /// Returns the code/result pair that Start interprets: 0 means the separate broker, 1
            /// means failure, and other codes mean the main broker.
            /// </summary>
            protected virtual Task<(long, MqttA_MaddrResult)> Publish_MaddrCommand(string sn)
            {
                return mqttManager.PublishA_MaddrCommand(sn, TimeSpan.FromSeconds(5));
            }
            protected virtual Task<MqttA_MacResult> Publish_MacCommand(string sn, (int, string, string, int) option)
            {
                return mqttManager.PublishA_MacCommand(sn, TimeSpan.FromSeconds(5), option);
            }
            protected virtual Task<bool> Publish_MacRenewalCommand(string sn)
            {
                return mqttManager.PublishA_MacRenewalCommand(sn, TimeSpan.FromSeconds(5), RENEWAL_PERIOD);
            }
            protected virtual Task<object> Publish_MacCloseCommand(string sn)
            {
                return mqttManager.PublishA_MacCloseCommand(sn, TimeSpan.FromSeconds(5));
            }
        }

        #region VPLINKER
        /// <summary>
        /// 虚拟串口连接器
        /// </summary>
        private class VPLinker : IVPLinker
        {
            /// <summary>
            /// Prefix and reply tables for the emulated modem. In modem mode, port input starting
            /// with any of the first four prefixes gets the first reply, and input starting with
            /// the fifth gets the second reply; neither kind is forwarded to the device.
            /// </summary>
            private static readonly byte[] modem1Header1_1 = new byte[] { 0x41, 0x54, 0x0D };
            private static readonly byte[] modem1Header1_2 = new byte[] { 0x41, 0x54, 0x2B };
            private static readonly byte[] modem1Header1_3 = new byte[] { 0x41, 0x54, 0x45, 0x30 };
            private static readonly byte[] modem1Header1_4 = new byte[] { 0x41, 0x54, 0x48, 0x0D };
            private static readonly byte[] modem1Header2_1 = new byte[] { 0x41, 0x54, 0x44, 0x54 };
            private static readonly byte[] modem1Header1_send = new byte[] { 0x0D, 0x0A, 0x4F, 0x4B, 0x0D, 0x0A };
            private static readonly byte[] modem1Header2_send = new byte[] { 0x0D, 0x0A, 0x43, 0x4F, 0x4E, 0x4E, 0x45, 0x43, 0x54, 0x20, 0x33, 0x33, 0x36, 0x30, 0x30, 0x0D, 0x0A };


            /// <summary>
            /// 重试间隔
            /// </summary>
            private const int RESEND_INTERVAL_MS = 5000;

            /// <summary>
            /// Retry delay for the serial-parameter sync, much shorter than the 5-second publish
            /// retry.
            /// </summary>
            private const int RESEND_SYNC_BAUDRATE_INTERVAL_MS = 100;
            /// <summary>
            /// 注册续期周期
            /// </summary>
            private const int RENEWAL_PERIOD = 600;
            private const string LOG_GROUP = "VS_Trans";

            /// <summary>
            /// The port name and serial are required by the constructor and key every virtual-port
            /// call.
            /// </summary>
            private readonly string comName;
            private readonly string sn;
            private readonly bool isSyncBaudRate;
            private readonly bool isModem;
            private readonly IVirtualTranManager virtualTranManager;
            private readonly ISimpleLogger logger;
            private readonly IDeviceManager deviceManager;
            private readonly IMqttManager mqttManager;
            private readonly PackageConfig packageConfig;
            private Task renewalTimer;
            /// <summary>
            /// One token source ends the renewal loop, the package flusher and the publish and sync
            /// retries; Close cancels it.
            /// </summary>
            private readonly CancellationTokenSource cts;
            [Obsolete("弃用", true)]
            private TaskCompletionSource<(int, int, int)> onLineControlTCS;
            [Obsolete("弃用", true)]
            private TaskCompletionSource<int> onBaudRateTCS;
            private BlockingCollection<byte[]> publishTQueue = new BlockingCollection<byte[]>();
            /// <summary>
            /// Complete parameter sets built from the port's baud and line-control events, drained
            /// by SyncBaudRatePublishTask.
            /// </summary>
            private BlockingCollection<(int baudrate, int parity, int wordLength, int stopBits)> syncBaudRateQueue = new BlockingCollection<(int, int, int, int)>();

            private Task publishTask;
            private Task syncBaudRateQueuePublishTask;

            public string ComName => comName;

            public bool IsSyncBaudRate => isSyncBaudRate;

            public bool IsModem => isModem;

            /// <summary>
            /// Partial parameters collected from port events. A null value means that parameter has
            /// not been seen since the last enqueue.
            /// </summary>
            private int? baudRate;
            private int? stopBits;
            private int? parity;
            private int? wordLength;

            /// <summary>
            /// 
            /// </summary>
            /// <param name="comName">串口名字</param>
            /// <param name="sn">序列号</param>
            /// <param name="isSyncBaudRate">是否同步波特率</param>
            /// <param name="virtualTranManager">虚拟串口管理</param>
            /// <param name="logger">日志输出</param>
            internal VPLinker(string comName, string sn, bool isSyncBaudRate, bool isModem, IVirtualTranManager virtualTranManager, ISimpleLogger logger, IDeviceManager deviceManager, IMqttManager mqttManager, PackageConfig packageConfig)
            {
                // Empty port names and serials are rejected, along with null managers, logger or
                // package config.
                if (string.IsNullOrEmpty(comName))
                {
                    throw new ArgumentException("can not be null", nameof(comName));
                }
                if (string.IsNullOrEmpty(sn))
                {
                    throw new ArgumentException("can not be null", nameof(sn));
                }

                this.comName = comName;
                this.sn = sn;
                this.isSyncBaudRate = isSyncBaudRate;
                this.isModem = isModem;
                this.virtualTranManager = virtualTranManager ?? throw new ArgumentNullException(nameof(virtualTranManager));
                this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
                this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
                this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
                this.packageConfig = packageConfig ?? throw new ArgumentNullException(nameof(packageConfig));
                cts = new CancellationTokenSource();
            }

            /// <summary>
            /// Steps run in order: switch the device to cloud mode, start the renewal loop, wait 1
            /// second, create the virtual port and look it up by serial, attach handlers,
            /// optionally create the modem, subscribe to the transmission topic, and start the
            /// publish task. Any failure is logged and rethrown; cleanup is left to the caller's
            /// Close.
            /// </summary>
            public async Task Start()
            {
                try
                {
                    logger.Verbose($"VP: send vs SendCloudChangeMode.", LOG_GROUP);
                    if (!await virtualTranManager.SendCloudChangeMode(sn, TimeSpan.FromSeconds(5)).ConfigureAwait(false))
                    {
                        throw new Exception(Application.Current.FindResourceSafe("Transmission_Panel_Change_Mode_Failed") as string);
                    }
                    logger.Verbose($"VP: send vs SendCloudChangeMode fin.", LOG_GROUP);

                    logger.Verbose($"VP: start RenewalTimer.", LOG_GROUP);
                    // The renewal loop starts before the port exists, so renewals keep running
                    // even if a later step fails, until Close cancels cts.
                    renewalTimer = Task.Factory.StartNew(RenewalTimer, TaskCreationOptions.LongRunning);
                    logger.Verbose($"VP: start RenewalTimer.", LOG_GROUP);

                    // A fixed one-second pause between the mode change and port creation.
                    await Task.Delay(1000);

                    logger.Verbose($"VP: CreateVirtualPort.", LOG_GROUP);
                    if (!virtualTranManager.CreateVirtualPort(comName, sn))
                    {
                        throw new Exception(Application.Current.FindResourceSafe("Transmission_Panel_Create_Failed") as string);
                    }
                    // The created port is fetched from the VitrulPorts map by serial, not by port
                    // name.
                    if (!virtualTranManager.VitrulPorts.TryGetValue(sn, out CyroTo.VirtualPort.Communication.VritualSerialPort port))
                    {
                        throw new ArgumentException("Can not found vitrul port!");
                    }
                    logger.Verbose($"VP: CreateVirtualPort fin.", LOG_GROUP);


                    // The baud and line-control handlers and their queue consumer exist only when
                    // sync is enabled. The receive handler is always attached.
                    if (isSyncBaudRate)
                    {
                        syncBaudRateQueuePublishTask = Task.Run(SyncBaudRatePublishTask);
                        port.AxVSPortAx.OnBaudRate += AxVSPortAx_OnBaudRate;
                        port.AxVSPortAx.OnLineControl += AxVSPortAx_OnLineControl;
                    }
                    port.AxVSPortAx.OnRxChar += AxVSPortAx_OnRxChar1;
                    logger.Information($"Create visual port finished", LOG_GROUP);

                    if (isModem)
                    {
                        logger.Verbose($"VP: CreateModem.", LOG_GROUP);
                        string path = System.AppContext.BaseDirectory;
                        // The modem is created from the application's base directory, and its
                        // result text is only logged.
                        string result = await virtualTranManager.CreateModem(comName, path).ConfigureAwait(false);
                        logger.Verbose($"VP: CreateModem fin. {result}", LOG_GROUP);
                    }

                    logger.Verbose($"VP: SubscribeTopic t.", LOG_GROUP);
                    // The reconnect handler is attached before the first subscribe, so the
                    // transmission topic is subscribed again after main-broker reconnects.
                    mqttManager.OnConnected += Main_Mqtt_client_MqttClientConnected;
                    deviceManager.SubscribeTopic($"{sn}_VPLinker", sn, MqttFunc.Transmission, MqttDirection.Up, OnReceived);
                    logger.Verbose($"VP: SubscribeTopic t fin.", LOG_GROUP);

                    logger.Verbose($"VP: start PublishTask.", LOG_GROUP);
                    publishTask = Task.Run(PublishTask);
                    logger.Verbose($"VP: start PublishTask fin.", LOG_GROUP);
                }
                catch (Exception ex)
                {
                    logger.Error($"VPLinker start failed!", ex, LOG_GROUP);
                    throw;
                }
            }

            /// <summary>
            /// Tears down in a fixed order, collecting each step's error: unsubscribe, cancel,
            /// complete both queues, delete the virtual port, exit exclusive mode on the device,
            /// then unsubscribe the transmission topic. Collected errors are logged as one
            /// AggregateException. The finally disposes the renewal task and both queues.
            /// </summary>
            public async Task Close(bool throwError)
            {
                bool isThrow = false;
                var errors = await Task.Run(async () =>
                {
                    List<Exception> exceptions = new List<Exception>();

                    try
                    {
                        deviceManager.UnSubscribeTopic($"{sn}_VALinker", sn, MqttFunc.MAC, MqttDirection.Up);
                        mqttManager.OnConnected -= Main_Mqtt_client_MqttClientConnected;
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("UnSubscribeTopic t failed!", ex));
                    }

                    try
                    {
                        cts.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("cts Cancel failed!", ex));
                    }
                    try
                    {
                        publishTQueue.CompleteAdding();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("publishTQueue CompleteAdding failed!", ex));
                    }

                    try
                    {
                        syncBaudRateQueue.CompleteAdding();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("syncBaudRateQueue CompleteAdding failed!", ex));
                    }

                    try
                    {
                        // The virtual port is deleted by name and serial before the device leaves
                        // exclusive mode.
                        await virtualTranManager.DeleteVirtualPort(comName, sn, true);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error hanpped when DeleteVirtualPort", ex));
                    }

                    try
                    {
                        // The device call uses a 5-second timeout, and its failure is collected
                        // like the others.
                        await virtualTranManager.ExitExclusiveMode(sn, TimeSpan.FromSeconds(5));
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error hanpped when ExitExclusiveMode", ex));
                    }

                    try
                    {
                        deviceManager.UnSubscribeTopic($"{sn}_VPLinker", sn, MqttFunc.Transmission, MqttDirection.Up);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error hanpped when ExitExclusiveMode", ex));
                    }
                    return exceptions;
                }).ConfigureAwait(false);

                // The throw and catch only log the collected errors as one exception.
                try
                {
                    if (errors.Count > 0)
                    {
                        throw new AggregateException(errors);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error($"VPLinker Close failed!", ex, LOG_GROUP);
                    if (throwError && isThrow)
                    {
                        throw;
                    }

                }
                finally
                {
                    // Disposal runs whether or not teardown reported errors.
                    renewalTimer?.Dispose();
                    publishTQueue?.Dispose();
                    syncBaudRateQueue?.Dispose();
                }

            }

            /// <summary>
            /// Same schedule as the adapter renewal: wake every 3 seconds, renew through
            /// virtualTranManager once 300 seconds have passed with a 600-second period, and retry
            /// on each wake until a renewal succeeds.
            /// </summary>
            private async Task RenewalTimer()
            {
                long timeTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int renewal_period = 300;
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        if ((DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timeTick) >= renewal_period)
                        {
                            if (!virtualTranManager.ToDeviceRenewal(sn, TimeSpan.FromSeconds(5), RENEWAL_PERIOD).GetAwaiter().GetResult())
                            {
                                logger.Error($"Port renewal {sn} failed!", new Exception("Renewal failed!"), LOG_GROUP);
                            }
                            else
                            {
                                timeTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                logger.Verbose($"Port renewal {sn}", LOG_GROUP);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Renewal failed!", ex, LOG_GROUP);
                    }

                    await Task.Delay(3000);
                }
            }
            /// <summary>
            /// 设备同步波特率，使用状态机
            /// </summary>
            [Obsolete("弃用", true)]
            private async void SyncBaudRateLoop()
            {
                while (!cts.IsCancellationRequested)
                {
                    (int stopbits, int parity, int wordLength) syncOnLineControlTask_ret = await onLineControlTCS.Task;
                    var stopBits = syncOnLineControlTask_ret.stopbits;
                    var parity = syncOnLineControlTask_ret.parity;
                    var wordLength = syncOnLineControlTask_ret.wordLength;
                    var baudrate = await onBaudRateTCS.Task;
                    onLineControlTCS = new TaskCompletionSource<(int, int, int)>();
                    onBaudRateTCS = new TaskCompletionSource<int>();
                    try
                    {
                        logger.Verbose($"Sync BaudRate {sn} {baudrate} {Enum.GetName(typeof(Parity), parity).ToUpper()} {wordLength} {stopBits}", LOG_GROUP);
                        await virtualTranManager.SyncSerialParam(sn, TimeSpan.FromSeconds(5), new object[] { baudrate, Enum.GetName(typeof(Parity), parity).ToUpper(), wordLength, stopBits });
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Sync BaudRate failed！{sn}", ex, LOG_GROUP);
                    }
                }
            }

            /// <summary>
            /// Runs on the thread pool until the queue is completed. Without packaging, each chunk
            /// is published as received. With packaging, bytes are gathered in a fixed buffer of
            /// packageConfig.Length bytes and sent when it fills or when packageConfig.Time
            /// milliseconds have passed since the last send.
            /// </summary>
            private void PublishTask()
            {
                if (packageConfig.Enable)
                {
                    object packBufferStreamLocker = new object();
                    // The MemoryStream wraps a fixed array, is not expandable, and is publicly
                    // visible, so GetBuffer returns that array and Capacity stays at
                    // packageConfig.Length.
                    MemoryStream packBufferStream = new MemoryStream(new byte[packageConfig.Length], 0, packageConfig.Length, true, true);
                    var timeOffset = DateTimeOffset.Now;
                    // Flusher: polls about every millisecond. Once the interval has passed, it
                    // sends any bytes written so far, rewinds, and restarts the timer. Example
                    // with Time 5: 300 bytes written with nothing more for 5 ms are sent as one
                    // 300-byte message.
                    Task.Factory.StartNew(state =>
                    {
                        var buf = (MemoryStream)state;
                        var ttlInterval = packageConfig.Time;
                        while (!cts.IsCancellationRequested)
                        {
                            if ((DateTimeOffset.Now - timeOffset).TotalMilliseconds >= ttlInterval)
                            {
                                // The lock is shared with the writer below, and ToPublished runs
                                // inside it. While a publish retries, neither side can touch the
                                // buffer.
                                lock (packBufferStreamLocker)
                                {
                                    if (packBufferStream.Position > 0)
                                    {
                                        var bufs = packBufferStream.GetBuffer();
                                        // Only the filled part is copied out, because past
                                        // Position the rewound array still holds older bytes.
                                        byte[] packet = new byte[packBufferStream.Position];
                                        Array.Copy(bufs, packet, packet.Length);
                                        // Seek only moves Position back to 0; the old bytes are
                                        // overwritten by the next writes.
                                        packBufferStream.Seek(0, SeekOrigin.Begin);
                                        ToPublished(packet);
                                    }
                                    timeOffset = DateTimeOffset.Now;
                                }
                            }
                            else
                            {
                                Thread.Sleep(1);
                            }
                        }
                    }, packBufferStream);

                    // This loop is the only writer to the stream; the flusher task only reads and
                    // rewinds it under the same lock.
                    foreach (var buf in publishTQueue.GetConsumingEnumerable())
                    {
                        var buf2 = buf;
                        // Loops until the whole chunk is buffered, sending full buffers along the
                        // way. Example with Length 2000: with 1500 bytes buffered, an 800-byte
                        // chunk writes 500, sends 2000, rewinds, and writes the remaining 300 on
                        // the next pass.
                        for (; ; )
                        {
                            lock (packBufferStreamLocker)
                            {
                                if (packBufferStream.Position + buf2.Length <= packBufferStream.Capacity)
                                {
                                    packBufferStream.Write(buf2, 0, buf2.Length);
                                    // An exactly full buffer is sent at once instead of waiting
                                    // for the timer. The whole backing array is sent, since
                                    // Position equals its length.
                                    if (packBufferStream.Position == packBufferStream.Capacity)
                                    {
                                        var bufs = packBufferStream.GetBuffer();
                                        ToPublished(bufs);
                                        packBufferStream.Seek(0, SeekOrigin.Begin);
                                        timeOffset = DateTimeOffset.Now;
                                    }
                                    break;
                                }
                                else
                                {
                                    // hanlden is the free space left in the buffer. The chunk's
                                    // tail after it becomes buf2 for the next pass.
                                    var hanlden = packBufferStream.Capacity - (int)packBufferStream.Position;
                                    packBufferStream.Write(buf2, 0, hanlden);
                                    var bufs = packBufferStream.GetBuffer();
                                    ToPublished(bufs);
                                    packBufferStream.Seek(0, SeekOrigin.Begin);
                                    timeOffset = DateTimeOffset.Now;

                                    byte[] frag = new byte[buf2.Length - hanlden];
                                    Array.Copy(buf2, hanlden, frag, 0, frag.Length);
                                    buf2 = frag;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Each chunk is retried every 5 seconds until it is published. After
                    // cancellation, remaining chunks are taken without being sent.
                    foreach (var buf in publishTQueue.GetConsumingEnumerable())
                    {
                        while (!cts.IsCancellationRequested)
                        {
                            try
                            {
                                deviceManager.Publish(buf, sn, MqttFunc.Transmission, MqttDirection.Down).GetAwaiter().GetResult();
                                break;
                            }
                            catch (Exception ex)
                            {
                                logger.Warning($"VP: PublishTask failed.", LOG_GROUP, ex);
                                Thread.Sleep(RESEND_INTERVAL_MS);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Transmission payloads must have at least 3 bytes. The first 2 are removed and the
            /// rest written to the virtual port, e.g. a 10-byte payload writes 8 bytes. The
            /// WriteAsync result is not awaited.
            /// </summary>
            private void OnReceived(byte[] message)
            {
                if (message.Length < 3)
                {
                    logger.Warning($"Mqtt T recv too short {comName} {sn} {message.Length} [{ByteArrayUtil.ToHexString(message)}]", LOG_GROUP);
                }
                else
                {
                    virtualTranManager.WriteAsync(sn, message.AsSpan().Slice(2).ToArray());
                }
            }



            private void AxVSPortAx_OnLineControl(object sender, AxVSPortLib._IVSPortAxEvents_OnLineControlEvent e)
            {
                // A stop-bits value of 0 is stored as 1. Line control enqueues only if a baud rate
                // has already arrived; otherwise the set waits for OnBaudRate.
                var stopbits = e.stopBits;
                if (stopbits == 0)
                {
                    stopbits = 1;
                }
                stopBits = stopbits;
                parity = e.parity;
                wordLength = e.wordLength;
                if (baudRate != null)
                {
                    AddSyncBaudRateQueue();
                }
            }

            private void AxVSPortAx_OnBaudRate(object sender, AxVSPortLib._IVSPortAxEvents_OnBaudRateEvent e)
            {
                // Either event may come first, and whichever completes the set enqueues it.
                // Example: baud 9600, then line control with parity 0, word length 8 and stop bits
                // 0 enqueues (9600, 0, 8, 1).
                baudRate = e.baudrate;
                if (stopBits != null && parity != null && wordLength != null)
                {
                    AddSyncBaudRateQueue();
                }
            }

            private void AddSyncBaudRateQueue()
            {
                // All four values are reset after enqueueing, so the next sync needs both a fresh
                // baud rate and a fresh line control.
                syncBaudRateQueue.TryAdd((baudRate.Value, parity.Value, wordLength.Value, stopBits.Value));
                baudRate = null;
                stopBits = null;
                parity = null;
                wordLength = null;
            }

            /// <summary>
            /// Sends each set to the device as baud rate, upper-cased parity name, word length and
            /// stop bits. For example, parity 0 is Parity.None and goes as "NONE". Failures retry
            /// every 100 ms until the set is sent or cts is cancelled.
            /// </summary>
            private void SyncBaudRatePublishTask()
            {
                foreach (var pair in syncBaudRateQueue.GetConsumingEnumerable())
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            logger.Verbose($"Sync BaudRate {sn} {pair.baudrate} {Enum.GetName(typeof(Parity), pair.parity).ToUpper()} {pair.wordLength} {pair.stopBits}", LOG_GROUP);
                            virtualTranManager.SyncSerialParam(sn, TimeSpan.FromSeconds(5), new object[] { pair.baudrate, Enum.GetName(typeof(Parity), pair.parity).ToUpper(), pair.wordLength, pair.stopBits }).GetAwaiter().GetResult();
                            break;
                        }
                        catch (Exception ex)
                        {
                            logger.Warning($"VP: SyncBaudRatePublishTask failed.", LOG_GROUP, ex);
                            Thread.Sleep(RESEND_SYNC_BAUDRATE_INTERVAL_MS);
                        }
                    }
                }
            }

            /// <summary>
            /// Reads e.count bytes from the port. In modem mode, input matching a configured prefix
            /// is answered locally and not forwarded. Everything else is queued for publishing
            /// unless Close has completed the queue.
            /// </summary>
            private void AxVSPortAx_OnRxChar1(object sender, AxVSPortLib._IVSPortAxEvents_OnRxCharEvent e)
            {
                void AddToPublishTQueue(byte[] buffer)
                {
                    if (!publishTQueue.IsAddingCompleted)
                    {
                        publishTQueue.TryAdd(buffer);
                    }
                }

                var bytes = (((AxVSPortLib.AxVSPortAx)sender).ReadArray(e.count) as byte[]);

                if (isModem)
                {
                    // Only the start of each read chunk is checked, so a prefix split across two
                    // reads is forwarded as data.
                    if (bytes.AsSpan().StartsWith(modem1Header1_1) || bytes.AsSpan().StartsWith(modem1Header1_2) || bytes.AsSpan().StartsWith(modem1Header1_3) || bytes.AsSpan().StartsWith(modem1Header1_4))
                    {
                        virtualTranManager.WriteAsync(sn, modem1Header1_send);
                    }
                    else if (bytes.AsSpan().StartsWith(modem1Header2_1))
                    {
                        virtualTranManager.WriteAsync(sn, modem1Header2_send);
                    }
                    else
                    {
                        AddToPublishTQueue(bytes);
                    }
                }
                else
                {
                    AddToPublishTQueue(bytes);
                }
            }

            /// <summary>
            /// Subscribes the transmission topic again after each main-broker reconnect, with the
            /// key and handler used in Start.
            /// </summary>
            private void Main_Mqtt_client_MqttClientConnected(object sender, EventArgs e)
            {
                logger.Verbose($"Main_Mqtt_client_MqttClientConnected", LOG_GROUP);
                deviceManager.SubscribeTopic($"{sn}_VPLinker", sn, MqttFunc.Transmission, MqttDirection.Up, OnReceived);
            }

            /// <summary>
            /// Blocking publish to the down-direction transmission topic, retried every 5 seconds
            /// until it succeeds or cts is cancelled. In package mode both callers hold the buffer
            /// lock while it runs.
            /// </summary>
            private void ToPublished(byte[] buffer)
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        deviceManager.Publish(buffer, sn, MqttFunc.Transmission, MqttDirection.Down).GetAwaiter().GetResult();
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"VP: PublishTask failed.", LOG_GROUP, ex);
                        Thread.Sleep(RESEND_INTERVAL_MS);
                    }
                }
            }
        }
        #endregion
    }

}
