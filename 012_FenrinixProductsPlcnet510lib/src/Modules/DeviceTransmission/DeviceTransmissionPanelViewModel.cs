/*
 * Backs a WPF panel that turns four tunnels on and off for the device selected in the tree: a
 * packet-captured virtual network adapter, two virtual serial ports, and USB devices attached over
 * usbip, with MQTT carrying the data and the control commands. Each switch command checks the
 * selected device, blocks reentry with an Interlocked flag, shows a progress dialog and calls a
 * Start or Stop helper. Those helpers claim or release a named switch in GlobalHelper so that only
 * one tunnel runs at a time. A started linker is saved in stateStorageManager, and LoadPanel reads
 * that store back to restore button text, style and settings whenever the panel loads, the tab
 * changes or the selection changes. The nested VALinker, VPLinker and VULinker classes own the
 * transport: each runs background renewal and publish loops that share one
 * CancellationTokenSource, which only their Close method cancels.
 */
using AsyncAwaitBestPractices.MVVM;
using Prism.Events;
using CyroTo.Abstractions;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.VirtualPort.Abstractions;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CyroTo;
using CyroTo.UI;
using CyroTo.Events;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.VirtualPcap;
using CyroTo.Configurations;
using CyroTo.VirtualPcap.Abstractions;
using CyroTo.VirtualPcap.Utils;
using System.Buffers.Binary;
using CyroTo.Mqtt;
using CyroTo.Exceptions;
using Newtonsoft.Json;
using SharpPcap;
using MQTTnet;
using MQTTnet.Packets;
using System.Buffers;
using MQTTnet.Client;
using MQTTnet.Client.Connecting;
using MQTTnet.Client.Disconnecting;
using CyroTo.Models.APIResult;
using MQTTnet.Protocol;
using CyroTo.VirtualPcap.Models.APIResult;
using PacketDotNet;
using CyroTo.VirtualPort.Communication;
using CyroTo.VirtualPort.Confirgration;
using CyroTo.Utils;
using AxVSPortLib;
using System.Windows.Controls;
using System.Threading.Tasks;
using System.Diagnostics.Eventing.Reader;
using CyroTo.VirtualPcap.VirtualPcap.VirtualPcapCapture;
using CyroTo.Usbip;
using CyroTo.Usbip.Models.APIResult;
using CyroTo.Usbip.Abstractions;
using Fenrinix.Products.Plcnet510lib.Models;
using System.Composition;
using System.Reflection;
using System.Collections.Generic;
using CyroTo.Usbip.Utils;

namespace Fenrinix.Products.Plcnet510lib.Modules.DeviceTransmission
{
    /// <summary>
    /// View model for the transmission tab. The running state of each tunnel lives in two places:
    /// the IsStarted flag on this object and the linker saved in stateStorageManager. LoadPanel
    /// treats the store as the source of truth and rebuilds the flags from it, so the two must be
    /// updated together. A start saves into the store, and a stop fetches the linker back out of
    /// it.
    /// </summary>
    public class DeviceTransmissionPanelViewModel : BaseViewModel
    {
        private readonly IEventAggregator eventAggregator;
        private readonly IDeviceManager deviceManager;
        private readonly IMqttManager mqttManager;
        private readonly IVirtualTranManager virtualTranManager;
        private readonly ISimpleLogger logger;
        private readonly IUserManager userManager;
        private readonly IVirtualPcapManager virtualPcapManager;
        /// <summary>
        /// Not used directly by this class; it is only handed to VALinker and VULinker, which pass
        /// it on to the M-server MQTT client wrapper.
        /// </summary>
        private readonly ConfigHelper configHelper;
        private readonly IStateStorageManager stateStorageManager;
        private readonly IUsbipManager usbipManager;

        /// <summary>
        /// Lets Loaded run its subscription block only once. The view can raise Loaded again
        /// whenever it is re-attached, and each extra run would otherwise add duplicate Prism
        /// subscriptions.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// True only while the active tab id equals PageId.VIRTUAL_TRANS. OnSelectedDeviceUI reads
        /// it so that a change of device selection reloads the panel only when the panel is
        /// visible. It is set in Loaded and in OnTabSelected.
        /// </summary>
        private bool selected = false;

        /// <summary>
        /// The two subscriptions here use keepSubscriberReferenceAlive = true, so Prism keeps a
        /// strong reference to this instance. Dispose does not unsubscribe these two events, only
        /// the pair added in Loaded. eventAggregator is null-checked before the other dependencies
        /// because these subscriptions need it at once.
        /// </summary>
        public DeviceTransmissionPanelViewModel(
            IEventAggregator eventAggregator,
            IDeviceManager deviceManager,
            IMqttManager mqttManager,
            IVirtualTranManager virtualTranManager,
            ISimpleLogger logger,
            IUserManager userManager,
            IVirtualPcapManager virtualPcapManager,
            ConfigHelper configHelper,
            IStateStorageManager stateStorageManager,
            IUsbipManager usbipManager)
        {
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            // SettingChanged is delivered on a background thread. It only assigns string
            // properties that raise change notifications, so it does not touch UI elements
            // directly.
            this.eventAggregator.GetEvent<SettingChangedEvent>().Subscribe(SettingChanged, ThreadOption.BackgroundThread, true);
            // DeviceStatusChanged is delivered on the UI thread because its handler can lead to
            // ShowProgressDialog and message boxes in SwitchCloseUsbTransmission.
            this.eventAggregator.GetEvent<DeviceStatusChangedEvent>().Subscribe(DeviceStatusChanged, ThreadOption.UIThread, true);

            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
            this.virtualTranManager = virtualTranManager ?? throw new ArgumentNullException(nameof(virtualTranManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            this.virtualPcapManager = virtualPcapManager ?? throw new ArgumentNullException(nameof(virtualPcapManager));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            this.stateStorageManager = stateStorageManager ?? throw new ArgumentNullException(nameof(stateStorageManager));
            this.usbipManager = usbipManager ?? throw new ArgumentNullException(nameof(usbipManager));

            // Both managers are preheated once per view-model instance, after every dependency has
            // been assigned. This happens before any command can run.
            this.virtualPcapManager.Preheat();
            this.virtualTranManager.Preheat();
        }



        #region LoadedCommand
        /// <summary>
        /// Each read of the property builds a new command object. This is harmless because Loaded
        /// protects itself with the first flag.
        /// </summary>
        public ICommand LoadedCommand
        {
            get
            {
                return new AnotherCommandImplementation(Loaded);
            }
        }
        #endregion

        #region 数据通道
        #region IsStarted

        /// <summary>
        /// One serial number shared by all four tunnels. Every switch command overwrites it after
        /// its device checks pass, and LoadPanel overwrites it from the store. The linkers copy it
        /// when they are constructed, so a later change does not retarget a linker that is already
        /// running. DeviceStatusChanged compares against it to decide whether to close USB.
        /// </summary>
        private string currentSn;
        /// <summary>
        /// Holds the running network linker only between a start and the next LoadPanel call,
        /// because LoadPanel sets it to null. The stop path therefore takes it back from
        /// stateStorageManager.VNetAdpState.Reset instead of trusting this field.
        /// </summary>
        private IVALinker vALinker;
        private bool isStartedNet = false;

        public bool IsStartedNet
        {
            get { return isStartedNet; }
            set { SetProperty(ref isStartedNet, value); }
        }
        #endregion

        #region SwitchTransmissionCommand
        public ICommand SwitchNetTransmissionCommand
        {
            get
            {
                // AsyncCommand calls the async method directly, so the Interlocked flag below is
                // the only thing that stops overlapping runs.
                return new AsyncCommand(SwitchNetTransmission);
            }
        }

        /// <summary>
        /// Reentry guard: 0 means idle and 1 means a switch is in progress. It is swapped
        /// atomically on entry and reset in the outermost finally.
        /// </summary>
        private int calling_SwitchNetTransmission = 0;

        /// <summary>
        /// Toggles the network tunnel. The steps are: check the selection, set currentSn, ask for
        /// confirmation when starting, show progress, run StartNet or StopNet, then update
        /// IsStartedNet, the button style and text, and the left-tree event. The UI changes only if
        /// the helper returns true. Exceptions never escape: they are turned into a message box
        /// after the progress dialog closes.
        /// </summary>
        private async Task SwitchNetTransmission()
        {
            // Interlocked.Exchange returns the old value. A result of 1 means another click is
            // still being handled, so this one is dropped rather than queued. For example, a
            // double click runs only one toggle.
            if (Interlocked.Exchange(ref this.calling_SwitchNetTransmission, 1) != 0)
            {
                return;
            }

            try
            {
                // 检查设备是否为Local
                if (CyroTo.UI.Wpf.ApplicationExtensions.GetCurrentSelectedDeviceAndCanConnect(Application.Current, out var _, out var sn, out DevTreeNodeType devTreeNodeType, out object _, out bool? canConnect))
                {
                    // Local devices are refused before currentSn changes, so a running tunnel
                    // keeps the serial number it was started with.
                    if (devTreeNodeType == DevTreeNodeType.LocalDevice)
                    {
                        Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Transmission_Panel_Local_Device_Not_Support"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    else
                    {
                        // The offline check applies only when starting. A null canConnect
                        // (unknown) is let through. A started tunnel can still be stopped after
                        // its device goes offline.
                        if (canConnect.HasValue && (canConnect.Value == false) && !this.isStartedNet)
                        {
                            Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online_Remote"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                    }
                    // currentSn is assigned only after every check has passed. Every early return
                    // above leaves it unchanged.
                    this.currentSn = sn;
                }
                else
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Not_Select_Device"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }


                // The firmware check and its yes/no prompt run only on the start path. Stopping
                // never asks.
                if (!this.isStartedNet)
                {
                    //500检测500固件
                    if (VirtualPcapHelper.CheckPlcnet500())
                    {
                        var result = Application.Current.ShowWindowsYesNo((string)Application.Current.FindResourceSafe("Msg_500_Checked"), "");
                        // Any result other than Yes aborts the start, including closing the
                        // dialog. The outer finally still clears the reentry flag.
                        if (!(MessageBoxResult.Yes == result))
                        {
                            return;
                        }
                    }
                }


                // Both are declared outside the inner try so that the finally block can close the
                // dialog and show the error after either branch runs.
                ProgressDialog pd = default;
                string errorMessage = default;
                try
                {
                    pd = Application.Current.ShowProgressDialog();
                    if (this.isStartedNet)
                    {
                        // Takes back the linker that was stored at start. LoadPanel clears
                        // vALinker on every reload, so without this step StopNet would find null
                        // and skip Close while still releasing the switch.
                        this.vALinker = (IVALinker)stateStorageManager.VNetAdpState.Reset();
                        // StopNet returns true or throws. If it throws, the flags and styles stay
                        // as they were, and the catch blocks below supply the message.
                        if (await StopNet())
                        {
                            this.IsStartedNet = false;
                            // Published after every successful state change so the device tree can
                            // refresh whether it allows switching; the tree's handler is not part
                            // of this class.
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.NetTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                            this.EnableNetTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                        }
                    }
                    else
                    {
                        if (await StartNet())
                        {
                            this.IsStartedNet = true;
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.NetTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                            this.EnableNetTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
                            // Saved only after a successful start, together with the serial
                            // number. LoadPanel's CheckRunning(sn) and the stop path's Reset
                            // depend on this entry.
                            stateStorageManager.VNetAdpState.Save(currentSn, vALinker);
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    errorMessage = (string)Application.Current.FindResourceSafe("Msg_Timeout");
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }
                finally
                {
                    // The dialog is closed before the error box is shown, so the message appears
                    // on its own. pd may still be default here if ShowProgressDialog itself threw.
                    Application.Current.CloseDialog(pd);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Application.Current.ShowMainWindowsMessageBox(errorMessage, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }

            }
            finally
            {
                // Runs on every exit path, including the early returns, so the command cannot stay
                // locked.
                Interlocked.Exchange(ref this.calling_SwitchNetTransmission, 0);
            }
        }

        #endregion

        /// <summary>
        /// Order matters: refuse if any tunnel switch is already set, then claim
        /// VPCAP_TRANS_SWITCH, then build and start the linker. Once the claim is taken, any
        /// failure closes the partly started linker quietly, clears the field and releases the
        /// claim, so the next attempt starts clean.
        /// </summary>
        private async Task<bool> StartNet()
        {
            try
            {
                // The list includes this tunnel's own switch. If serial port 1 is running,
                // VS1_TRANS_SWITCH is set and the network start is refused with the
                // only-one-tunnel message.
                if (GlobalHelper.Default.CheckSwitch("VS1_TRANS_SWITCH", "VS2_TRANS_SWITCH", "VPCAP_TRANS_SWITCH", "VUSB_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One"));
                }

                // CheckTransmissionStart always completes with false, so this branch never throws
                // here.
                if (await CheckTransmissionStart(0))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One"));
                }


                // SetSwitch returning false means the claim could not be taken. It is reported
                // with a separate message from the one used when another tunnel is running.
                if (!GlobalHelper.Default.SetSwitch("VPCAP_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Pcap_Transmission"));
                }

                vALinker = new VALinker(currentSn, virtualPcapManager, logger, mqttManager, deviceManager, userManager, configHelper);
                // VALinker.Start runs on the thread pool so that its blocking calls, such as the
                // synchronous subscribe, do not hold the UI thread while the progress dialog is
                // shown.
                await Task.Run(async () => await this.vALinker.Start());
                return true;
            }
            catch (FenrinixOpenMultiTransException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (this.vALinker != null)
                {
                    // Close(false, false) runs the full close, including the device close command,
                    // but never throws. That keeps the original start exception as the one
                    // reported.
                    await this.vALinker?.Close(false, false);
                }
                this.vALinker = null;
                GlobalHelper.Default.CloseSwitch("VPCAP_TRANS_SWITCH");
                throw;
            }
        }

        /// <summary>
        /// Returns true unless Close throws. VALinker.Close with throwError = false only logs its
        /// errors. The finally block releases the switch even if Close fails.
        /// </summary>
        private async Task<bool> StopNet()
        {
            try
            {
                if (this.vALinker != null)
                {
                    await this.vALinker?.Close(false, false);
                }
                return true;
            }
            finally
            {
                GlobalHelper.Default.CloseSwitch("VPCAP_TRANS_SWITCH");
            }
        }
        #endregion

        #region 串口1
        #region IsStarted
        /// <summary>
        /// Same lifecycle as vALinker. LoadPanel clears it, and the stop path takes it back from
        /// VPortState1.Reset(currentSn).
        /// </summary>
        private IVPLinker vPLinker1;
        private bool isStarted1 = false;
        public bool IsStarted1
        {
            get { return isStarted1; }
            set { SetProperty(ref isStarted1, value); }
        }
        #endregion

        #region SwitchTransmissionCommand
        public ICommand SwitchSerial1TransmissionCommand
        {
            get
            {
                return new AnotherCommandImplementation(SwitchSerial1Transmission);
            }
        }

        private int calling_SwitchSerial1Transmission = 0;
        /// <summary>
        /// async void, because the command type calls a method that takes an object. Every
        /// exception is caught inside, so none reach the caller.
        /// </summary>
        private async void SwitchSerial1Transmission(object sender)
        {
            if (Interlocked.Exchange(ref this.calling_SwitchSerial1Transmission, 1) != 0)
            {
                return;
            }

            try
            {
                // 检查设备是否为Local
                if (CyroTo.UI.Wpf.ApplicationExtensions.GetCurrentSelectedDeviceAndCanConnect(Application.Current, out var _, out var sn, out DevTreeNodeType devTreeNodeType, out object _, out bool? canConnect))
                {
                    if (devTreeNodeType == DevTreeNodeType.LocalDevice)
                    {
                        Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Transmission_Panel_Local_Device_Not_Support"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    else
                    {
                        // Same rule as the network tunnel: an offline device only blocks a start.
                        if (canConnect.HasValue && (canConnect.Value == false) && !this.isStarted1)
                        {
                            Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online_Remote"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                    }
                    this.currentSn = sn;
                }
                else
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Not_Select_Device"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                ProgressDialog pd = default;
                string errorMessage = default;
                try
                {
                    pd = Application.Current.ShowProgressDialog();
                    if (this.isStarted1)
                    {
                        // Serial state is looked up by serial number, unlike the network and USB
                        // stores, whose Reset takes no argument.
                        this.vPLinker1 = (IVPLinker)stateStorageManager.VPortState1.Reset(this.currentSn);
                        if (await StopS1())
                        {
                            this.IsStarted1 = false;
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.Serial1TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                            this.EnableSerial1TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                        }
                    }
                    else
                    {
                        if (await StartS1())
                        {
                            this.IsStarted1 = true;
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.Serial1TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                            this.EnableSerial1TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
                            // Saves the port name and all package settings with the linker, so
                            // that LoadPanel can restore them through GetParams on a later reload.
                            stateStorageManager.VPortState1.Save(this.currentSn, vPLinker1, SelectCom1Name, IsSyncBaudRate1, IsModem1, IsSerial1PackageEnable, Serial1PackageLength, Serial1PackageTime);
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    errorMessage = (string)Application.Current.FindResourceSafe("Msg_Timeout");
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }
                finally
                {
                    Application.Current.CloseDialog(pd);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Application.Current.ShowMainWindowsMessageBox(errorMessage, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }

            }
            finally
            {
                Interlocked.Exchange(ref this.calling_SwitchSerial1Transmission, 0);
            }
        }
        #endregion

        /// <summary>
        /// Validates the port name, refuses if any tunnel switch is set, claims VS1_TRANS_SWITCH,
        /// range-checks the package settings, then builds and starts the VPLinker. The range checks
        /// run after the claim, so an out-of-range value lands in the general catch, which releases
        /// the switch again.
        /// </summary>
        private async Task<bool> StartS1()
        {
            try
            {
                // Checked before anything is claimed, so an empty selection fails without touching
                // any switch.
                if (string.IsNullOrEmpty(this.selectCom1Name))
                {
                    throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_ComName_CanNot_Empty"));
                }

                // Port 1 uses the device serial number unchanged. Port 2 adds a suffix (see
                // StartS2).
                string sn = this.currentSn;

                if (GlobalHelper.Default.CheckSwitch("VPCAP_TRANS_SWITCH", "VS1_TRANS_SWITCH", "VS2_TRANS_SWITCH", "VUSB_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One"));
                }

                if (await CheckTransmissionStart(1))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One"));
                }

                if (!GlobalHelper.Default.SetSwitch("VS1_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Serial_Transmission"));
                }

                // Accepts the text of an integer in the closed range 1 to 2000. For example, "0"
                // or "2001" throws with the localized "out of range" template filled with the
                // field name and "1-2000".
                ThrowHelper.CheckInt32(this.serial1PackageLength, string.Format((string)Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer"), (string)Application.Current.FindResourceSafe("Dict_VSUART1_MTU"), "1-2000"), 1, 2000, ThrowHelper.Intervals.Closed, ThrowHelper.Intervals.Closed);
                // Accepts 5 to 1000 inclusive. This value becomes the package flush interval in
                // milliseconds used by VPLinker.PublishTask.
                ThrowHelper.CheckInt32(this.serial1PackageTime, string.Format((string)Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer"), (string)Application.Current.FindResourceSafe("Dict_VSUART1_Interval"), "5-1000"), 5, 1000, ThrowHelper.Intervals.Closed, ThrowHelper.Intervals.Closed);

                // int.Parse is only reached after both strings have passed the range checks above.
                // The sn local is passed, so the linker keeps this serial number even if currentSn
                // changes later.
                this.vPLinker1 = new VPLinker(this.selectCom1Name, sn, this.isSyncBaudRate1, this.isModem1, virtualTranManager, logger, deviceManager, mqttManager, new PackageConfig(this.isSerial1PackageEnable, int.Parse(this.serial1PackageLength), int.Parse(this.serial1PackageTime)));
                await Task.Run(async () => await this.vPLinker1.Start());
                return true;
            }
            catch (FenrinixOpenMultiTransException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Only closes a linker that was actually built. Close(false) logs errors and does
                // not rethrow them, so the start exception is the one that propagates.
                if (this.vPLinker1 != null)
                {
                    await this.vPLinker1.Close(false);
                    this.vPLinker1 = null;
                }
                GlobalHelper.Default.CloseSwitch("VS1_TRANS_SWITCH");
                throw;
            }
        }

        /// <summary>
        /// Relies on vPLinker1 having been taken back from the store by the caller just before this
        /// call. The switch is released in finally, even if Close throws.
        /// </summary>
        private async Task<bool> StopS1()
        {
            try
            {
                await this.vPLinker1.Close(false);
                return true;
            }
            finally
            {
                GlobalHelper.Default.CloseSwitch("VS1_TRANS_SWITCH");
            }
        }

        #region ComName1
        private ObservableCollection<string> comNames;
        public ObservableCollection<string> ComNames1
        {
            get
            {
                return comNames;
            }

            set { SetProperty(ref comNames, value); }
        }
        #endregion

        private bool startNetTransmission = false;
        /// <summary>
        /// Obsolete with error set to true makes any use in compiled code an error. Only binding or
        /// reflection can still reach this property.
        /// </summary>
        [Obsolete("弃用", true)]
        public bool StartNetTransmission
        {
            get
            {
                return startNetTransmission;
            }

            set { SetProperty(ref startNetTransmission, value); }
        }


        #region EnableNetTransmissionContent
        /// <summary>
        /// Field initializers like this one read resources through Application.Current, so the view
        /// model can only be constructed while a WPF Application exists.
        /// </summary>
        private string enableNetTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
        public string EnableNetTransmissionBtnContent
        {
            get
            {
                return enableNetTransmissionBtnContent;
            }

            set { SetProperty(ref enableNetTransmissionBtnContent, value); }
        }
        #endregion


        #region EnableNetTransmissionBtnColor
        private SolidColorBrush enableNetTransmissionBtnColor = (SolidColorBrush)Application.Current.FindResourceSafe("PrimaryHueMidBrush");
        [Obsolete("弃用", true)]
        public SolidColorBrush EnableNetTransmissionBtnColor
        {
            get
            {
                return enableNetTransmissionBtnColor;
            }

            set { SetProperty(ref enableNetTransmissionBtnColor, value); }
        }
        #endregion

        #region NetTransmissionBtnStyle
        private Style netTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
        public Style NetTransmissionBtnStyle
        {
            get
            {
                return netTransmissionBtnStyle;
            }

            set { SetProperty(ref netTransmissionBtnStyle, value); }
        }
        #endregion

        private string selectCom1Name;
        public string SelectCom1Name
        {
            get { return selectCom1Name; }
            set { SetProperty(ref selectCom1Name, value); }
        }

        private bool startSerial1Transmission = false;

        [Obsolete("弃用", true)]
        public bool StartSerial1Transmission
        {
            get
            {
                return startSerial1Transmission;
            }

            set { SetProperty(ref startSerial1Transmission, value); }
        }


        #region EnableSerial1TransmissionContent
        private string enableSerial1TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
        public string EnableSerial1TransmissionContent
        {
            get
            {
                return enableSerial1TransmissionContent;
            }

            set { SetProperty(ref enableSerial1TransmissionContent, value); }
        }
        #endregion


        #region EnableSerial1TransmissionBtnColor

        private SolidColorBrush enableSerial1TransmissionBtnColor = (SolidColorBrush)Application.Current.FindResourceSafe("PrimaryHueMidBrush");
        [Obsolete("弃用", true)]
        public SolidColorBrush EnableSerial1TransmissionBtnColor
        {
            get
            {
                return enableSerial1TransmissionBtnColor;
            }

            set { SetProperty(ref enableSerial1TransmissionBtnColor, value); }
        }
        #endregion

        #region Serial1TransmissionBtnStyle
        private Style serial1TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
        public Style Serial1TransmissionBtnStyle
        {
            get
            {
                return serial1TransmissionBtnStyle;
            }

            set { SetProperty(ref serial1TransmissionBtnStyle, value); }
        }
        #endregion

        private bool isSyncBaudRate1;

        /// <summary>
        /// The two flags are kept mutually exclusive. Setting one to true first sets the other to
        /// false. Because false never triggers the reverse write, there is no recursion: IsModem1 =
        /// true and then IsSyncBaudRate1 = true leaves only the sync flag set.
        /// </summary>
        public bool IsSyncBaudRate1
        {
            get { return isSyncBaudRate1; }
            set
            {
                if (value == true)
                {
                    IsModem1 = false;
                }
                SetProperty(ref isSyncBaudRate1, value);
            }
        }


        private bool isModem1;

        /// <summary>
        /// Counterpart of IsSyncBaudRate1: enabling modem emulation turns off baud-rate
        /// synchronisation.
        /// </summary>
        public bool IsModem1
        {
            get { return isModem1; }
            set
            {
                if (value == true)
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
        /// Held as text because it is bound to an input box. The default of "2000" sits on the
        /// upper edge of the 1-2000 range accepted by StartS1.
        /// </summary>
        private string serial1PackageLength = "2000";

        public string Serial1PackageLength
        {
            get { return serial1PackageLength; }
            set { SetProperty(ref serial1PackageLength, value); }
        }



        /// <summary>
        /// The default of "5" is the lowest value that StartS1 accepts for the flush interval.
        /// </summary>
        private string serial1PackageTime = "5";

        public string Serial1PackageTime
        {
            get { return serial1PackageTime; }
            set { SetProperty(ref serial1PackageTime, value); }
        }


        #endregion


        #region 串口2
        #region ComName2
        /// <summary>
        /// Port list for the second serial port, separate from ComNames1.
        /// </summary>
        private ObservableCollection<string> comNames2;
        public ObservableCollection<string> ComNames2
        {
            get
            {
                return comNames2;
            }

            set { SetProperty(ref comNames2, value); }
        }
        #endregion

        #region IsStarted
        private IVPLinker vPLinker2;
        private bool isStarted2 = false;
        public bool IsStarted2
        {
            get { return isStarted2; }
            set { SetProperty(ref isStarted2, value); }
        }
        #endregion

        #region SwitchTransmissionCommand
        public ICommand SwitchSerial2TransmissionCommand
        {
            get
            {
                return new AnotherCommandImplementation(SwitchSerial2Transmission);
            }
        }

        private int calling_SwitchSerial2Transmission = 0;
        /// <summary>
        /// Mirrors SwitchSerial1Transmission but uses port 2's flag, store, linker and settings. It
        /// has no firmware prompt, as with port 1.
        /// </summary>
        private async void SwitchSerial2Transmission(object sender)
        {
            if (Interlocked.Exchange(ref this.calling_SwitchSerial2Transmission, 1) != 0)
            {
                return;
            }

            try
            {
                // 检查设备是否为Local
                if (CyroTo.UI.Wpf.ApplicationExtensions.GetCurrentSelectedDeviceAndCanConnect(Application.Current, out var _, out var sn, out DevTreeNodeType devTreeNodeType, out object _, out bool? canConnect))
                {
                    if (devTreeNodeType == DevTreeNodeType.LocalDevice)
                    {
                        Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Transmission_Panel_Local_Device_Not_Support"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    else
                    {
                        if (canConnect.HasValue && (canConnect.Value == false) && !this.isStarted2)
                        {
                            Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online_Remote"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                    }
                    this.currentSn = sn;
                }
                else
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Not_Select_Device"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                ProgressDialog pd = default;
                string errorMessage = default;
                try
                {
                    pd = Application.Current.ShowProgressDialog();
                    if (this.isStarted2)
                    {
                        // Port 2's store is keyed by the plain currentSn, even though the linker
                        // itself uses the "-2" suffixed serial number.
                        this.vPLinker2 = (IVPLinker)stateStorageManager.VPortState2.Reset(this.currentSn);
                        if (await StopS2())
                        {
                            this.IsStarted2 = false;
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.Serial2TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                            this.EnableSerial2TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                        }
                    }
                    else
                    {
                        if (await StartS2())
                        {
                            this.IsStarted2 = true;
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.Serial2TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                            this.EnableSerial2TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
                            stateStorageManager.VPortState2.Save(this.currentSn, vPLinker2, SelectCom2Name, IsSyncBaudRate2, IsModem2, IsSerial2PackageEnable, Serial2PackageLength, Serial2PackageTime);
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    errorMessage = (string)Application.Current.FindResourceSafe("Msg_Timeout");
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }
                finally
                {
                    Application.Current.CloseDialog(pd);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Application.Current.ShowMainWindowsMessageBox(errorMessage, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }

            }
            finally
            {
                Interlocked.Exchange(ref this.calling_SwitchSerial2Transmission, 0);
            }
        }
        #endregion

        /// <summary>
        /// Same steps as StartS1, but claims VS2_TRANS_SWITCH and passes 2 to
        /// CheckTransmissionStart.
        /// </summary>
        private async Task<bool> StartS2()
        {
            try
            {
                if (string.IsNullOrEmpty(this.selectCom2Name))
                {
                    throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_ComName_CanNot_Empty"));
                }

                // The second port is told apart by a suffix. For serial number "ABC", the linker
                // uses "ABC-2" for its MQTT topics, virtual-port lookup, renewal and mode
                // commands.
                string sn = this.currentSn + "-2";

                if (GlobalHelper.Default.CheckSwitch("VPCAP_TRANS_SWITCH", "VS1_TRANS_SWITCH", "VS2_TRANS_SWITCH", "VUSB_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One"));
                }

                if (await CheckTransmissionStart(2))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One"));
                }

                if (!GlobalHelper.Default.SetSwitch("VS2_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Serial_Transmission"));
                }

                // Same closed ranges as port 1 (1-2000 and 5-1000), reported with the resource
                // names for port 2.
                ThrowHelper.CheckInt32(this.serial2PackageLength, string.Format((string)Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer"), (string)Application.Current.FindResourceSafe("Dict_VSUART2_MTU"), "1-2000"), 1, 2000, ThrowHelper.Intervals.Closed, ThrowHelper.Intervals.Closed);
                ThrowHelper.CheckInt32(this.serial2PackageTime, string.Format((string)Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer"), (string)Application.Current.FindResourceSafe("Dict_VSUART2_Interval"), "5-1000"), 5, 1000, ThrowHelper.Intervals.Closed, ThrowHelper.Intervals.Closed);

                this.vPLinker2 = new VPLinker(this.selectCom2Name, sn, this.isSyncBaudRate2, this.isModem2, virtualTranManager, logger, deviceManager, mqttManager, new PackageConfig(this.isSerial2PackageEnable, int.Parse(this.serial2PackageLength), int.Parse(this.serial2PackageTime)));
                await Task.Run(async () => await this.vPLinker2.Start());
                return true;
            }
            catch (FenrinixOpenMultiTransException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (this.vPLinker2 != null)
                {
                    await this.vPLinker2.Close(false);
                    this.vPLinker2 = null;
                }
                GlobalHelper.Default.CloseSwitch("VS2_TRANS_SWITCH");
                throw;
            }
        }

        /// <summary>
        /// Same as StopS1, for the second port and VS2_TRANS_SWITCH.
        /// </summary>
        private async Task<bool> StopS2()
        {
            try
            {
                await this.vPLinker2.Close(false);
                return true;
            }
            finally
            {
                GlobalHelper.Default.CloseSwitch("VS2_TRANS_SWITCH");
            }
        }

        private bool startSerial2Transmission = false;

        [Obsolete("弃用", true)]
        public bool StartSerial2Transmission
        {
            get
            {
                return startSerial2Transmission;
            }

            set { SetProperty(ref startSerial2Transmission, value); }
        }

        private string selectCom2Name;
        public string SelectCom2Name
        {
            get { return selectCom2Name; }
            set { SetProperty(ref selectCom2Name, value); }
        }

        #region EnableSerial2TransmissionContent
        private string enableSerial2TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
        public string EnableSerial2TransmissionContent
        {
            get
            {
                return enableSerial2TransmissionContent;
            }

            set { SetProperty(ref enableSerial2TransmissionContent, value); }
        }
        #endregion


        #region EnableSerial2TransmissionBtnColor

        private SolidColorBrush enableSerial2TransmissionBtnColor = (SolidColorBrush)Application.Current.FindResourceSafe("PrimaryHueMidBrush");
        [Obsolete("弃用", true)]
        public SolidColorBrush EnableSerial2TransmissionBtnColor
        {
            get
            {
                return enableSerial2TransmissionBtnColor;
            }

            set { SetProperty(ref enableSerial2TransmissionBtnColor, value); }
        }
        #endregion

        #region Serial2TransmissionBtnStyle
        private Style serial2TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
        public Style Serial2TransmissionBtnStyle
        {
            get
            {
                return serial2TransmissionBtnStyle;
            }

            set { SetProperty(ref serial2TransmissionBtnStyle, value); }
        }
        #endregion

        private bool isSyncBaudRate2;

        public bool IsSyncBaudRate2
        {
            get { return isSyncBaudRate2; }
            set
            {
                if (value == true)
                {
                    IsModem2 = false;
                }
                SetProperty(ref isSyncBaudRate2, value);
            }
        }


        private bool isModem2;

        public bool IsModem2
        {
            get { return isModem2; }
            set
            {
                if (value == true)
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



        #region USB
        #region IsStarted
        /// <summary>
        /// Unlike the other linker fields, LoadPanel puts this one back from VUsbState.Linker when
        /// USB is running, because SwitchUsbDevice and ListUsbDevice need it between toggles.
        /// </summary>
        private IVULinker vULinker;
        private bool isStartedUsb;
        public bool IsStartedUsb
        {
            get { return isStartedUsb; }
            set { SetProperty(ref isStartedUsb, value); }
        }
        #endregion

        #region UsbTransmissionBtnStyle
        private Style usbTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
        public Style UsbTransmissionBtnStyle
        {
            get
            {
                return usbTransmissionBtnStyle;
            }

            set { SetProperty(ref usbTransmissionBtnStyle, value); }
        }
        #endregion

        #region EnableUsbTransmissionBtnContent
        private string enableUsbTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
        public string EnableUsbTransmissionBtnContent
        {
            get
            {
                return enableUsbTransmissionBtnContent;
            }

            set { SetProperty(ref enableUsbTransmissionBtnContent, value); }
        }
        #endregion

        #region UsbDevice
        /// <summary>
        /// Replaced wholesale after a start, a list command or a reload, and cleared on stop. Each
        /// item's IsAttached mirrors AttachedBusIds at the moment the list was built.
        /// </summary>
        private ObservableCollection<UsbDeviceViewModel> usbDevices;

        public ObservableCollection<UsbDeviceViewModel> UsbDevices
        {
            get { return usbDevices; }
            set { SetProperty(ref usbDevices, value); }
        }
        #endregion

        #region SwitchTransmissionCommand
        public ICommand SwitchUsbTransmissionCommand
        {
            get
            {
                return new AsyncCommand(SwitchUsbTransmission);
            }
        }

        private int calling_SwitchUsbTransmission = 0;

        /// <summary>
        /// Toggles the USB tunnel with the same structure as the network toggle, including the
        /// firmware prompt on start. On stop it also empties UsbDevices. It shares
        /// calling_SwitchUsbTransmission with SwitchCloseUsbTransmission, so a user toggle and an
        /// offline-triggered close cannot overlap.
        /// </summary>
        private async Task SwitchUsbTransmission()
        {
            if (Interlocked.Exchange(ref this.calling_SwitchUsbTransmission, 1) != 0)
            {
                return;
            }

            try
            {
                // 检查设备是否为Local
                if (CyroTo.UI.Wpf.ApplicationExtensions.GetCurrentSelectedDeviceAndCanConnect(Application.Current, out var _, out var sn, out DevTreeNodeType devTreeNodeType, out object _, out bool? canConnect))
                {
                    if (devTreeNodeType == DevTreeNodeType.LocalDevice)
                    {
                        Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Transmission_Panel_Local_Device_Not_Support"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }
                    else
                    {
                        if (canConnect.HasValue && (canConnect.Value == false) && !this.isStartedUsb)
                        {
                            Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Device_Must_Online_Remote"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            return;
                        }
                    }
                    this.currentSn = sn;
                }
                else
                {
                    Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Not_Select_Device"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                if (!this.IsStartedUsb)
                {
                    //500检测500固件
                    if (VirtualPcapHelper.CheckPlcnet500())
                    {
                        var result = Application.Current.ShowWindowsYesNo((string)Application.Current.FindResourceSafe("Msg_500_Checked"), "");
                        if (!(MessageBoxResult.Yes == result))
                        {
                            return;
                        }
                    }
                }

                ProgressDialog pd = default;
                string errorMessage = default;
                try
                {
                    pd = Application.Current.ShowProgressDialog();
                    if (this.IsStartedUsb)
                    {
                        this.vULinker = (IVULinker)stateStorageManager.VUsbState.Reset();
                        // fast = false means every attached device is unbound on the device, and
                        // the inner network linker sends its close command.
                        if (await StopUsb(false))
                        {
                            this.IsStartedUsb = false;
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.UsbTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                            this.EnableUsbTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                            this.UsbDevices.Clear();
                        }
                    }
                    else
                    {
                        if (await StartUsb())
                        {
                            this.IsStartedUsb = true;
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.UsbTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                            this.EnableUsbTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
                            stateStorageManager.VUsbState.Save(this.currentSn, this.vULinker);
                        }
                    }
                }
                catch (TaskCanceledException ex)
                {
                    errorMessage = (string)Application.Current.FindResourceSafe("Msg_Timeout");
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }
                finally
                {
                    Application.Current.CloseDialog(pd);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Application.Current.ShowMainWindowsMessageBox(errorMessage, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }

            }
            finally
            {
                Interlocked.Exchange(ref this.calling_SwitchUsbTransmission, 0);
            }
        }

        /// <summary>
        /// Same switch discipline as StartNet, using VUSB_TRANS_SWITCH. After the linker starts, it
        /// asks the device for its USB buses and fills UsbDevices, so a start that succeeds but
        /// fails to list is still treated as a failure and rolled back.
        /// </summary>
        private async Task<bool> StartUsb()
        {
            try
            {
                if (GlobalHelper.Default.CheckSwitch("VS1_TRANS_SWITCH", "VS2_TRANS_SWITCH", "VPCAP_TRANS_SWITCH", "VUSB_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One"));
                }

                // CheckTransmissionStart completes with false for every type, so this check never
                // refuses.
                if (await CheckTransmissionStart(0))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Transmission_Only_One"));
                }

                // A failed claim reuses the same message key as the network tunnel's claim
                // failure.
                if (!GlobalHelper.Default.SetSwitch("VUSB_TRANS_SWITCH"))
                {
                    throw new FenrinixOpenMultiTransException((string)Application.Current.FindResourceSafe("Msg_Open_Repeat_Visual_Pcap_Transmission"));
                }

                vULinker = new VULinker(currentSn, usbipManager, virtualPcapManager, logger, mqttManager, deviceManager, userManager, configHelper);
                // Awaited directly, not through Task.Run as the network and serial starts are.
                await vULinker.Start();

                // The list command has a 40-second timeout, and its result is cached in the
                // linker's LocalList for LoadPanel.
                var usbDevs = await vULinker.List();

                // Straight after a start, AttachedBusIds is empty, so every listed device appears
                // with IsAttached false.
                this.UsbDevices = new ObservableCollection<UsbDeviceViewModel>(usbDevs.Select(i => new UsbDeviceViewModel(new UsbDevice { BusId = i.BusId, Product = i.Product, Manufacturer = i.Manufacturer, IsAttached = vULinker.AttachedBusIds.Contains(i.BusId) })));


                return true;
            }
            catch (FenrinixOpenMultiTransException)
            {
                throw;
            }
            catch (Exception ex)
            {
                if (this.vULinker != null)
                {
                    await this.vULinker?.Close(false, false);
                }
                this.vULinker = null;
                GlobalHelper.Default.CloseSwitch("VUSB_TRANS_SWITCH");
                throw;
            }
        }


        /// <summary>
        /// fast = true skips the MQTT unbind and close commands and only tears down the local side,
        /// which is the path used when the device goes offline.
        /// </summary>
        private async Task<bool> StopUsb(bool fast)
        {
            try
            {
                if (this.vULinker != null)
                {
                    await this.vULinker?.Close(fast, false);
                }
                return true;
            }
            finally
            {
                GlobalHelper.Default.CloseSwitch("VUSB_TRANS_SWITCH");
            }
        }

        /// <summary>
        /// Automatic USB shutdown used by DeviceStatusChanged. It skips the device-selection checks
        /// and the prompt, acts only if USB is running, and stops with fast = true. It takes the
        /// same reentry flag as the user toggle, so it returns at once if a toggle is in progress.
        /// </summary>
        private async Task SwitchCloseUsbTransmission()
        {
            if (Interlocked.Exchange(ref this.calling_SwitchUsbTransmission, 1) != 0)
            {
                return;
            }

            try
            {
                ProgressDialog pd = default;
                string errorMessage = default;
                try
                {
                    pd = Application.Current.ShowProgressDialog();
                    if (this.isStartedUsb)
                    {
                        // As in the user toggle, the linker is taken back from the store before
                        // stopping, because LoadPanel may have replaced the field.
                        this.vULinker = (IVULinker)stateStorageManager.VUsbState.Reset();
                        if (await StopUsb(true))
                        {
                            this.IsStartedUsb = false;
                            this.eventAggregator.GetEvent<LeftTreeEnableSwitchEvent>().Publish(EventArgs.Empty);
                            this.UsbTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                            this.EnableUsbTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                            this.UsbDevices.Clear();
                        }
                    }

                }
                catch (TaskCanceledException ex)
                {
                    errorMessage = (string)Application.Current.FindResourceSafe("Msg_Timeout");
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }
                finally
                {
                    Application.Current.CloseDialog(pd);
                    if (!string.IsNullOrEmpty(errorMessage))
                    {
                        Application.Current.ShowMainWindowsMessageBox(errorMessage, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                }

            }
            finally
            {
                Interlocked.Exchange(ref this.calling_SwitchUsbTransmission, 0);
            }
        }

        #endregion

        #region SwitchUsbDeviceCommand
        public ICommand SwitchUsbDeviceCommand
        {
            get
            {
                return new AsyncCommand<UsbDeviceViewModel>(SwitchUsbDevice);
            }
        }

        private int calling_SwitchUsbDevice = 0;
        /// <summary>
        /// Toggles one USB device between attached and detached. IsAttached on the row changes only
        /// after the linker call returns without throwing. Errors are shown in a message box and
        /// then rethrown to the command, and the reentry flag is always cleared.
        /// </summary>
        private async Task SwitchUsbDevice(UsbDeviceViewModel usbDevice)
        {
            if (Interlocked.Exchange(ref this.calling_SwitchUsbDevice, 1) != 0)
            {
                return;
            }
            try
            {
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    if (usbDevice.IsAttached)
                    {
                        // throwError = true makes a failed detach throw, so DetachUI is skipped.
                        // DetachCore still removes the bus id from the linker's attached list in
                        // its finally block.
                        await this.vULinker.Detach(usbDevice.Device.BusId, true);
                        DetachUI(usbDevice);
                    }
                    else
                    {
                        // Attach throws on any failed step, so AttachUI only runs once the device
                        // is attached locally and recorded in AttachedBusIds.
                        await this.vULinker.Attach(usbDevice.Device.BusId);
                        AttachUI(usbDevice);
                    }
                });
            }
            catch (Exception ex)
            {
                Application.Current.ShowMainWindowsMessageBox(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                throw;
            }
            finally
            {
                Interlocked.Exchange(ref this.calling_SwitchUsbDevice, 0);
            }
        }

        private void DetachUI(UsbDeviceViewModel usbDevice)
        {
            usbDevice.IsAttached = false;
        }

        private void AttachUI(UsbDeviceViewModel usbDevice)
        {
            usbDevice.IsAttached = true;
        }

        #endregion

        #region ListUsbDeviceCommand
        private int calling_ListUsbDevice = 0;
        public ICommand ListUsbDeviceCommand
        {
            get
            {
                return new AsyncCommand(ListUsbDevice);
            }
        }

        /// <summary>
        /// Refreshes UsbDevices from the device through a new list command. It needs a started
        /// vULinker, because it calls List and AttachedBusIds on it.
        /// </summary>
        private async Task ListUsbDevice()
        {
            if (Interlocked.Exchange(ref this.calling_ListUsbDevice, 1) != 0)
            {
                return;
            }
            try
            {
                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    MqttU_UsbResult.UsbBus[] usbDevs = await this.vULinker.List();
                    // Attached state is taken from the linker's local list of bus ids rather than
                    // from the device's answer, so rows stay in step with what this client
                    // attached.
                    this.UsbDevices = new ObservableCollection<UsbDeviceViewModel>(usbDevs.Select(i => new UsbDeviceViewModel(new UsbDevice { BusId = i.BusId, Product = i.Product, Manufacturer = i.Manufacturer, IsAttached = this.vULinker.AttachedBusIds.Contains(i.BusId) })));
                });
            }

            finally
            {
                Interlocked.Exchange(ref this.calling_ListUsbDevice, 0);
            }
        }

        #endregion
        #endregion





        #region eventHandler
        /// <summary>
        /// Runs its body once. It subscribes to device-selection changes on the publisher's thread,
        /// filtered to events whose plugin name matches this panel's, and to tab changes on a
        /// background thread. It then loads the panel only if the current tab is the
        /// virtual-transmission page.
        /// </summary>
        private void Loaded(object obj)
        {
            if (this.first)
            {
                this.eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Subscribe(OnSelectedDeviceUI, ThreadOption.PublisherThread, true, e => e.PluginName.Equals("Plcnet510"));

                this.eventAggregator.GetEvent<SelectedTabChangeEvent>().Subscribe(OnTabSelected, ThreadOption.BackgroundThread, true);

                this.first = false;

                if (Application.Current.GetCurrentSelectedTabId(out int id))
                {
                    // Initializes selected from the tab that is current at load time. If
                    // GetCurrentSelectedTabId fails, selected keeps its false default and nothing
                    // is loaded.
                    this.selected = id == (int)PageId.VIRTUAL_TRANS;
                    if (!this.selected)
                    {
                        return;
                    }
                    LoadPanel();
                }
            }
        }

        /// <summary>
        /// Re-reads only the enable/disable button texts from resources for each tunnel's current
        /// state. Button styles and settings are left as they are.
        /// </summary>
        private void SettingChanged(SettingChangedEventArgs e)
        {
            if (this.isStartedNet)
            {
                this.EnableNetTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
            }
            else
            {
                this.EnableNetTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
            }

            if (isStarted1)
            {
                this.EnableSerial1TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
            }
            else
            {
                this.EnableSerial1TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
            }
            if (isStarted2)
            {
                this.EnableSerial2TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
            }
            else
            {
                this.EnableSerial2TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
            }
            if (isStartedUsb)
            {
                this.EnableUsbTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
            }
            else
            {
                this.EnableUsbTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
            }

        }

        /// <summary>
        /// Only an Offline status for the serial number in currentSn triggers anything, and only
        /// the USB tunnel is closed. The returned task is not awaited, so this handler returns at
        /// once while the close continues.
        /// </summary>
        private void DeviceStatusChanged(DeviceStatusChangedEventArgs e)
        {
            if (e.Status == DeviceMqttMessageStatus.Offline)
            {
                if (e.Sn.Equals(currentSn))
                {
                    SwitchCloseUsbTransmission();
                }
            }
        }

        /// <summary>
        /// Recomputes selected for every tab change, but reloads only when the tab is this page and
        /// the event's plugin name matches. A tab change from another plugin clears selected
        /// without reloading.
        /// </summary>
        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            this.selected = e.Id == (int)PageId.VIRTUAL_TRANS;
            if (!this.selected)
            {
                return;
            }

            if (e.PluginName.Equals("Plcnet510"))
            {
                LoadPanel();
            }
        }

        /// <summary>
        /// Selection changes while the tab is hidden are ignored. The next OnTabSelected reloads
        /// the panel.
        /// </summary>
        private void OnSelectedDeviceUI(SelectedDeviceChangeEventArgs e)
        {
            if (!this.selected)
            {
                return;
            }

            LoadPanel();
        }

        /// <summary>
        /// Clears all four linker fields, then asks each store whether a tunnel is running for the
        /// selected serial number. Each tunnel's button and flags are set from the answer. Only the
        /// serial and USB branches also restore their details. If no device is selected, only the
        /// clearing happens.
        /// </summary>
        private void LoadPanel()
        {
            vALinker = null;
            vPLinker1 = null;
            vPLinker2 = null;
            vULinker = null;
            if (CyroTo.UI.Wpf.ApplicationExtensions.GetCurrentSelectedDeviceAndCanConnect(Application.Current, out var _, out var sn, out DevTreeNodeType devTreeNodeType, out object _, out bool? canConnect))
            {
                if (stateStorageManager.VNetAdpState.CheckRunning(sn))
                {
                    // The network store returns the serial number it was saved with, and that
                    // value replaces currentSn.
                    stateStorageManager.VNetAdpState.GetParams(out this.currentSn);
                    this.IsStartedNet = true;
                    this.NetTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                    this.EnableNetTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
                }
                else
                {
                    this.IsStartedNet = false;
                    this.NetTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                    this.EnableNetTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                }

                if (stateStorageManager.VPortState1.CheckRunning(sn))
                {
                    this.currentSn = sn;
                    this.IsStarted1 = true;
                    this.Serial1TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                    this.EnableSerial1TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
                    // Restores the settings saved at start. Setting IsSyncBaudRate1 and then
                    // IsModem1 goes through the exclusive setters, so stored values that are both
                    // true end with only IsModem1 true.
                    stateStorageManager.VPortState1.GetParams(sn, out var _selectCom1Name, out var _isSyncBaudRate1, out var _isModem1, out var _isSerial1PackageEnable, out var _serial1PackageLength, out var _serial1PackageTime);
                    this.SelectCom1Name = _selectCom1Name;
                    this.IsSyncBaudRate1 = _isSyncBaudRate1;
                    this.IsModem1 = _isModem1;
                    this.IsSerial1PackageEnable = _isSerial1PackageEnable;
                    this.Serial1PackageLength = _serial1PackageLength;
                    this.Serial1PackageTime = _serial1PackageTime;
                }
                else
                {
                    this.IsStarted1 = false;
                    this.Serial1TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                    this.EnableSerial1TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                    // The not-running branch clears the port name and both mode flags, but leaves
                    // the package length, time and enable flag as they were.
                    this.SelectCom1Name = string.Empty;
                    this.IsSyncBaudRate1 = false;
                    this.IsModem1 = false;
                }

                if (stateStorageManager.VPortState2.CheckRunning(sn))
                {
                    this.currentSn = sn;
                    this.IsStarted2 = true;
                    this.Serial2TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                    this.EnableSerial2TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
                    stateStorageManager.VPortState2.GetParams(currentSn, out var _selectCom2Name, out var _isSyncBaudRate2, out var _isModem2, out var _isSerial2PackageEnable, out var _serial2PackageLength, out var _serial2PackageTime);
                    this.SelectCom2Name = _selectCom2Name;
                    this.IsSyncBaudRate2 = _isSyncBaudRate2;
                    this.IsModem2 = _isModem2;
                    this.IsSerial2PackageEnable = _isSerial2PackageEnable;
                    this.Serial2PackageLength = _serial2PackageLength;
                    this.Serial2PackageTime = _serial2PackageTime;
                }
                else
                {
                    this.IsStarted2 = false;
                    this.Serial2TransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                    this.EnableSerial2TransmissionContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                    this.SelectCom2Name = string.Empty;
                    this.IsSyncBaudRate2 = false;
                    this.IsModem2 = false;
                }

                if (stateStorageManager.VUsbState.CheckRunning(sn))
                {
                    // The stored USB linker is reattached so that device toggles and listing work
                    // after a reload.
                    vULinker = (IVULinker)stateStorageManager.VUsbState.Linker;
                    this.currentSn = sn;
                    this.IsStartedUsb = true;
                    this.UsbTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                    this.EnableUsbTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
                    // Built from the cached LocalList without a new MQTT call. LocalList returns
                    // an empty array if List was never called, which gives an empty collection.
                    this.UsbDevices = new ObservableCollection<UsbDeviceViewModel>(vULinker.LocalList.Select(i => new UsbDeviceViewModel(new UsbDevice { BusId = i.BusId, Product = i.Product, Manufacturer = i.Manufacturer, IsAttached = vULinker.AttachedBusIds.Contains(i.BusId) })));
                }
                else
                {
                    this.IsStartedUsb = false;
                    this.UsbTransmissionBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                    this.EnableUsbTransmissionBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
                    this.UsbDevices = new ObservableCollection<UsbDeviceViewModel>();
                }
            }
        }



        #endregion

        #region 方法
        /// <summary>
        /// Completes synchronously with false for every type value, so all three Start helpers pass
        /// this check.
        /// </summary>
        private Task<bool> CheckTransmissionStart(int type)
        {
            return Task.FromResult(false);
        }
        #endregion

        #region 内部类
        /// <summary>
        /// Network tunnel. Start asks the device for an address and MAC session, opens a local
        /// packet capture for the assigned address, and connects either to a separate M MQTT server
        /// or to the main client. Captured frames go through publishTQueue to a publish task, and
        /// frames that arrive go into the capture device. A renewal loop and a resume thread keep
        /// the session alive until Close.
        /// </summary>
        private class VALinker : IVALinker
        {

            /// <summary>
            /// Wait, in milliseconds, between retries in the publish loops and between polls of the
            /// resume thread.
            /// </summary>
            private const int RESEND_INTERVAL_MS = 5000;
            /// <summary>
            /// Lease length sent to the device with the MAC and renewal commands. RenewalTimer
            /// renews after 300 seconds, half this value.
            /// </summary>
            protected const int RENEWAL_PERIOD = 600;
            private const string LOG_GROUP = "VA_Trans";
            private readonly string sn;
            private readonly IVirtualPcapManager virtualPcapManager;
            /// <summary>
            /// Message counter for M-server payloads, advanced with Interlocked.Increment on every
            /// publish attempt, including retries.
            /// </summary>
            private int index = 0;
            /// <summary>
            /// The device's MAC-command answer. Its Ipaddr and Netmask configure the capture and
            /// filter captured packets. It is protected so that InternalVALinker can read the USB
            /// variant.
            /// </summary>
            protected MqttA_MacResult mqttA_MacResult;
            private readonly ISimpleLogger logger;
            private readonly IDeviceManager deviceManager;
            protected readonly IMqttManager mqttManager;
            private readonly IUserManager userManager;
            private readonly ConfigHelper configHelper;
            private VirtualPcap virtualPcap;
            /// <summary>
            /// Started in the constructor, before Start, so it runs as soon as a linker exists.
            /// Only cancelling cts in Close ends it.
            /// </summary>
            private Thread resumeLoop;
            /// <summary>
            /// Set to 1 by device_OnCaptureStopped and swapped back to 0 by ResumeLoop. It carries
            /// the request to restart capture between the two threads.
            /// </summary>
            private int waitingResume = 0;
            private Task renewalTimer;
            /// <summary>
            /// Shared by the resume thread, the renewal loop, both publish loops and the M-server
            /// client. Close cancels it and then disposes it.
            /// </summary>
            private readonly CancellationTokenSource cts;



            /// <summary>
            /// Unbounded queue from the capture callback (the producer) to the publish task (the
            /// consumer). CompleteAdding in Close ends the consumer's foreach once the queue is
            /// drained.
            /// </summary>
            private readonly BlockingCollection<byte[]> publishTQueue = new BlockingCollection<byte[]>();
            private Task publishTask;
            /// <summary>
            /// Chosen in Start: true when the address command reports the M server. It decides
            /// which client, subscription and publish task are used, and which branch Close tears
            /// down.
            /// </summary>
            private bool useMServer;
            private MqttClientWrapper mqttClient;

            /// <summary>
            /// Rejects an empty serial number. configHelper is the only dependency not
            /// null-checked. The constructor also starts the resume thread, so a VALinker that is
            /// built must later be closed to stop that thread.
            /// </summary>
            internal VALinker(string sn,
                IVirtualPcapManager virtualPcapManager,
                ISimpleLogger logger,
                IMqttManager mqttManager,
                IDeviceManager deviceManager,
                IUserManager userManager, 
                ConfigHelper configHelper)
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
                resumeLoop = new Thread(ResumeLoop) { Name = "Resume pcap loop thread" };
                resumeLoop.Start();
            }

            /// <summary>
            /// Order matters: address lookup, MAC session, capture start and handler hook-up,
            /// renewal loop, MQTT connection and subscription, then the publish task. Every
            /// exception is logged and rethrown. The owner then calls Close(false, false) to undo
            /// what was done.
            /// </summary>
            public async Task Start()
            {
                try
                {
                    this.logger.Verbose($"VA: get the M mqtt's host.", GetLogGroup());

                    (long, MqttA_MaddrResult) mqttParam;
                    // With no direct-host setting, the device is asked for the M server address
                    // (5-second timeout). Otherwise a result is built locally from the configured
                    // host and port, with status 0 meaning the M server is used.
                    if (string.IsNullOrEmpty(CyroTo.Utils.GlobalConstant.ENV_DIRECT_M_MQTT_HOST))
                    {
                        mqttParam = await Publish_MaddrCommand(sn);
                    }
                    else
                    {
                        this.logger.Warning("use direct m mqtt host", LOG_GROUP);
                        mqttParam = (0, new MqttA_MaddrResult { Cmd = 80, AppTag = this.mqttManager.AppTag, Iptype = "mqtt", Mipaddr = CyroTo.Utils.GlobalConstant.ENV_DIRECT_M_MQTT_HOST, Mport = CyroTo.Utils.GlobalConstant.ENV_DIRECT_M_MQTT_PORT });
                    }
                    // Status 0 selects the M server and 1 aborts. Any other value falls back to
                    // the main client. For example, status 2 gives useMServer = false and no
                    // exception.
                    this.useMServer = mqttParam.Item1 == 0;
                    if(mqttParam.Item1 == 1)
                    {
                        throw new Exception("Get m server failed!");
                    }

                    this.logger.Verbose($"VA: get the M mqtt's host fin.", GetLogGroup());

                    this.logger.Verbose($"VA: send mac command.", GetLogGroup());

                    ValueTuple<int, string, string, int> option = default;
                    if (this.useMServer)
                    {
                        // With the M server, the option carries the lease plus the server's type,
                        // address and port. Without it, only the lease is set, with the literal
                        // "null" as the type and the default address and port.
                        option = (RENEWAL_PERIOD, mqttParam.Item2.Iptype, mqttParam.Item2.Mipaddr, mqttParam.Item2.Mport);
                    }
                    else
                    {
                        option.Item1 = RENEWAL_PERIOD;
                        option.Item2 = "null";
                    }
                    // A null answer aborts the start. ConfigureAwait(false) lets the rest of Start
                    // continue off the captured context.
                    mqttA_MacResult = await Publish_MacCommand(sn, option).ConfigureAwait(false);
                    if (mqttA_MacResult == null)
                    {
                        throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_Mac_Failed"));
                    }

                    this.logger.Verbose($"VA: recv mac command's recv.", GetLogGroup());

                    this.logger.Verbose($"VA: StartPcapCapture.", GetLogGroup());
                    // The capture is opened for the device's assigned address and netmask, then
                    // found by serial number in VirtualPcapCapture.Virtualpacps to hook the packet
                    // and stop events. A missing entry aborts the start.
                    if (virtualPcapManager.StartPcapCapture(sn, mqttA_MacResult.Ipaddr, mqttA_MacResult.Netmask))
                    {
                        if (!VirtualPcapCapture.Virtualpacps.TryGetValue(sn, out virtualPcap))
                        {
                            throw new ArgumentException("Can not found vitrul pcap!");
                        }
                        virtualPcap.device.OnPacketArrival += device_OnPacketArrival;
                        virtualPcap.device.OnCaptureStopped += device_OnCaptureStopped;
                    }
                    else
                    {
                        throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_Create_Net_Failed"));
                    }
                    this.logger.Verbose($"VA: StartPcapCapture fin.", GetLogGroup());

                    this.logger.Verbose($"VA: start RenewalTimer.", GetLogGroup());
                    // Started with LongRunning, and runs until cts is cancelled.
                    renewalTimer = Task.Factory.StartNew(RenewalTimer, TaskCreationOptions.LongRunning);

                    if(this.useMServer)
                    {
                        this.logger.Verbose($"VA: connect to the M mqtt.", GetLogGroup());
                        // Password field: "t:" plus the token for certificate logins, otherwise
                        // "p:" plus the password. Client id: "APP:" followed by the app tag and
                        // the account name.
                        string username = this.userManager.CurrentUser.Account;
                        this.mqttClient = new MqttClientWrapper(
                            GetLogGroup(),
                            new Uri($"{mqttParam.Item2.Iptype}://{mqttParam.Item2.Mipaddr}:{mqttParam.Item2.Mport}"),
                            username,
                            this.userManager.CurrentUser.LoggedType == LoggedType.Cert ? $"t:{ this.userManager.CurrentUser.UToken}" : $"p:{ this.userManager.CurrentUser.Password}",
                            "APP:" + this.mqttManager.AppTag + username,
                            this.logger,
                            this.cts.Token,
                            this.configHelper,
                            this.userManager);

                        this.mqttClient.OnReceived += Mqtt_client_MqttMsgPublishReceived;
                        this.mqttClient.OnConnected += Mqtt_client_MqttClientConnected;
                        this.mqttClient.OnDisconnected += Mqtt_client_ConnectionClosed;

                        await this.mqttClient.Start();

                        // The Up-direction MAC topic is subscribed by blocking on the task.
                        // IsAvailable is checked afterwards, so a client that did not connect
                        // fails the start with the localized message.
                        this.mqttClient.Client.SubscribeAsync(MqttUtil.CreateTopic(sn, MqttFunc.MAC, MqttDirection.Up, mqttManager.AppTag), MqttUtil.DEFAULT_QOS).GetAwaiter().GetResult();
                        if (!this.mqttClient.IsAvailable)
                        {
                            throw new Exception((string)Application.Current.FindResourceSafe("Msg_Connect_M_MQTT_FAILED"));
                        }
                        this.logger.Verbose($"VA: connected to the M mqtt.", GetLogGroup());
                    }
                    else
                    {
                        // On the main client, the OnConnected handler resubscribes after
                        // reconnects. The subscription key serial number plus "_VALinker" is the
                        // one Close unsubscribes.
                        this.mqttManager.OnConnected += Main_Mqtt_client_MqttClientConnected;
                        await this.mqttManager.SubscribeTopic(sn + "_VALinker", sn, MqttFunc.MAC, MqttDirection.Up, this.mqttManager.AppTag, Mqtt_client_MqttMsgPublishReceived);
                        this.logger.Verbose($"VA: connected to the main mqtt.", GetLogGroup());
                    }

                    this.logger.Verbose($"VA: start the PublishTask.", GetLogGroup());
                    // The publish task matches the transport chosen above. Both consume the same
                    // queue.
                    if (this.useMServer)
                    {
                        this.publishTask = Task.Run(PublishTaskMServer);
                    }
                    else
                    {
                        this.publishTask = Task.Run(PublishTaskMainServer);
                    }
                    this.logger.Verbose($"VA: open VALinker fin.", GetLogGroup());
                }
                catch (Exception ex)
                {
                    logger.Error("VA: VALinker start failed!", ex, this.GetLogGroup());
                    throw;
                }
            }

            /// <summary>
            /// Tears down in a fixed order on the thread pool: MQTT, cancel, complete the queue,
            /// unhook and stop the capture, and, unless fast, send the close command to the device.
            /// Errors are collected rather than stopping the sequence. The aggregate is always
            /// logged, but rethrown only when throwError is true and the close command failed for a
            /// reason other than the "already in close state" text.
            /// </summary>
            public async Task Close(bool fast = false, bool throwError = true)
            {
                bool isThrow = false;
                List<Exception> exs = new List<Exception>();
                exs = await Task.Run(async () =>
                {
                    List<Exception> exceptions = new List<Exception>();

                    // M 服务器
                    if (this.useMServer) { 
                        try
                        {
                            this.mqttClient?.Stop();
                        }
                        catch (ObjectDisposedException) { }
                        catch (Exception ex)
                        {
                            exceptions.Add(new Exception("Some error hanpped when close mqtt", ex));
                        }
                    }
                    else
                    {
                        try
                        {
                            this.deviceManager.UnSubscribeTopic(sn + "_VALinker", sn, MqttFunc.MAC, MqttDirection.Up);

                            this.mqttManager.OnConnected -= Main_Mqtt_client_MqttClientConnected;
                        }
                        catch (Exception ex)
                        {
                            exceptions.Add(new Exception($"UnSubscribeTopic m failed!", ex));
                        }
                    }


                    try
                    {
                        // Cancelling first stops the retry loops in the publish tasks, the renewal
                        // loop and the resume thread. The next step then lets the consumer's
                        // foreach finish.
                        cts.Cancel();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("cts Cancel failed!", ex));
                    }

                    try
                    {
                        // After this, TryAddData stops queueing, because it checks
                        // IsAddingCompleted.
                        publishTQueue.CompleteAdding();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("CompleteAdding failed!", ex));
                    }

                    try
                    {
                        if (this.virtualPcap != null)
                        {
                            virtualPcap.device.OnPacketArrival -= device_OnPacketArrival;
                            virtualPcap.device.OnCaptureStopped -= device_OnCaptureStopped;
                            this.virtualPcap = null;
                        }
                        // Called even when no capture was found, so a capture that was opened
                        // before the lookup failed is still stopped.
                        virtualPcapManager.StopPcapCapture(sn);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error hanpped when StopPcapCapture", ex));
                    }

                    if (!fast)
                    {
                        try
                        {
                            await Publish_MacCloseCommand(sn);
                        }
                        catch (Exception ex)
                        {
                            // A device answer saying the session is already closed is still
                            // logged, but does not make Close rethrow.
                            if(!ex.Message.Equals("Device Error:already in close state"))
                            {
                                isThrow = true;
                            }
                            exceptions.Add(new Exception("Some error hanpped when publish a mac close command", ex));
                        }
                    }


                    return exceptions;
                }).ConfigureAwait(false);

                try
                {
                    if (exs.Count > 0)
                    {
                        throw new AggregateException(exs);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("VALinker Close failed!", ex, this.GetLogGroup());
                    if (throwError && isThrow)
                    {
                        throw;
                    }
                }
                finally
                {
                    // cts and the queue are disposed last. The ObjectDisposedException catches
                    // above let a second Close run without adding errors.
                    try
                    {
                        this.cts?.Dispose();
                        this.publishTQueue?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Polls every 3 seconds and renews once 300 seconds have passed since the last
            /// successful renewal. A failed renewal leaves timeTick unchanged, so it is retried
            /// about 3 seconds later. For example, a success at 300 s moves the next renewal to
            /// about 600 s, while a failure at 300 s retries at about 303 s.
            /// </summary>
            private async Task RenewalTimer()
            {
                var linker = this;
                var timeTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int renewal_period = 300;
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        var timeSpan = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timeTick;
                        //如果差值小于需要续期的时间，那不续期
                        if (timeSpan >= renewal_period)
                        {
                            if (!await Publish_MacRenewalCommand(linker.sn))
                            {
                                this.logger.Error($"Net renewal {linker.sn} failed!", new Exception("Renewal failed!"), GetLogGroup());
                            }
                            else
                            {
                                timeTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                this.logger.Verbose($"Net renewal {linker.sn}", GetLogGroup());
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        this.logger.Error("Renewal failed!", ex, GetLogGroup());
                    }
                    await Task.Delay(3000);
                }
            }

            /// <summary>
            /// Parses each captured frame with PacketDotNet. IP frames are forwarded only if their
            /// source is the device's assigned address. ARP frames are forwarded only if their
            /// sender protocol address is that address. Any other frame passes. The raw captured
            /// bytes, not the parsed packet, are queued.
            /// </summary>
            private void device_OnPacketArrival(object sender, PacketCapture e)
            {
                try
                {
                    var packet = PacketDotNet.Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data);
                    bool result = true;
                    var ipPacket = packet.Extract<PacketDotNet.IPPacket>();
                    if (ipPacket != null)
                    {
                        result = ipPacket.SourceAddress.Equals(IPAddress.Parse(mqttA_MacResult.Ipaddr));
                    }

                    var arpPacket = packet.Extract<PacketDotNet.ArpPacket>();
                    if (arpPacket != null)
                    {
                        // ARP is tested after IP, so a packet that yields both would be decided by
                        // the ARP test.
                        result = arpPacket.SenderProtocolAddress.Equals(IPAddress.Parse(mqttA_MacResult.Ipaddr));
                    }

                    if (result)
                    {
                        TryAddData(e.GetPacket().Data);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("Visual adapter recv failde! " + sn, ex, GetLogGroup());
                }
            }

            /// <summary>
            /// A stop that completes without error is ignored. Any other stop unhooks both
            /// handlers, so the dead device raises no more callbacks, and flags ResumeLoop to
            /// reopen the capture.
            /// </summary>
            private void device_OnCaptureStopped(object sender, CaptureStoppedEventStatus status)
            {
                if (status != CaptureStoppedEventStatus.CompletedWithoutError)
                {
                    Interlocked.Exchange(ref this.waitingResume, 1);
                    this.virtualPcap.device.OnPacketArrival -= device_OnPacketArrival;
                    this.virtualPcap.device.OnCaptureStopped -= device_OnCaptureStopped;
                }
            }

            /// <summary>
            /// Wakes every 5 seconds. When a resume is flagged, it retries ResumePcapCapture every
            /// 5 seconds until it succeeds or cts is cancelled, rehooks the handlers, and sends one
            /// renewal. A failed renewal here is only logged and does not cause another resume. The
            /// seconds variable holds the 0/1 flag, not a duration.
            /// </summary>
            private void ResumeLoop()
            {
                while (!cts.IsCancellationRequested)
                {
                    int seconds = Interlocked.Exchange(ref this.waitingResume, 0);
                    if (seconds == 1)
                    {
                        // 重试
                        while (!cts.IsCancellationRequested)
                        {
                            try
                            {
                                this.virtualPcapManager.ResumePcapCapture(sn, mqttA_MacResult.Ipaddr, mqttA_MacResult.Netmask);
                                // This relies on virtualPcap still pointing at the entry found in
                                // Start. Close sets it to null, but cancellation stops this loop
                                // before any further attempt.
                                this.virtualPcap.device.OnPacketArrival += device_OnPacketArrival;
                                this.virtualPcap.device.OnCaptureStopped += device_OnCaptureStopped;


                                try
                                {
                                    if (!Publish_MacRenewalCommand(sn).GetAwaiter().GetResult())
                                    {
                                        this.logger.Error($"ResumeLoop net renewal {sn} failed!", new Exception("Renewal failed!"), GetLogGroup());
                                    }
                                }
                                catch (Exception ex)
                                {
                                    this.logger.Error("ResumeLoop net renewal failed!", ex, GetLogGroup());
                                }
                            }
                            catch (Exception ex)
                            {
                                this.logger.Warning("VA: ResumeLoop failed!", GetLogGroup(), ex);
                                Thread.Sleep(RESEND_INTERVAL_MS);
                                continue;
                            }
                            break;
                        }
                    }
                    //稍作延迟方便退出
                    Thread.Sleep(RESEND_INTERVAL_MS);
                }

            }

            /// <summary>
            /// Frames captured after Close has completed the queue are dropped instead of queued.
            /// </summary>
            private void TryAddData(byte[] data)
            {
                if (!publishTQueue.IsAddingCompleted)
                {
                    publishTQueue.TryAdd(data);
                }
            }


            /// <summary>
            /// Publishes each queued frame through the device manager, retrying every 5 seconds
            /// until it succeeds or cts is cancelled. After cancellation, the foreach keeps
            /// draining the remaining frames without sending them, until CompleteAdding ends it.
            /// </summary>
            private async Task PublishTaskMainServer()
            {
                foreach (var buf in publishTQueue.GetConsumingEnumerable())
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            await this.deviceManager.Publish(buf, sn, MqttFunc.MAC, MqttDirection.Down);
                            break;
                        }
                        catch (Exception ex)
                        {
                            logger.Error("VA: main mqtt VALinker mqttClient publish error.", ex, GetLogGroup());
                            Thread.Sleep(RESEND_INTERVAL_MS);
                        }
                    }
                }
            }

            /// <summary>
            /// Payloads shorter than 3 bytes are dropped. Otherwise the first 2 bytes are stripped
            /// and the rest is injected into the capture device. For example, a 10-byte message
            /// injects 8 bytes.
            /// </summary>
            private void Mqtt_client_MqttMsgPublishReceived(byte[] recv)
            {
                try
                {
                    if (recv.Length < 3)
                    {
                        logger.Warning("VA: main mqtt Mqtt_client_MqttMsgPublishReceived failed!", GetLogGroup());
                        return;
                    }
                    var buf = recv.AsSpan().Slice(2).ToArray();
                    this.virtualPcapManager.SendCaptureData(sn, buf, buf.Length);
                }
                catch (Exception ex)
                {
                    logger.Error("VA: main mqtt Mqtt_client_MqttMsgPublishReceived failed!", ex, GetLogGroup());
                }
            }


            /// <summary>
            /// Resubscribes after the main client reconnects. The returned task is discarded, so a
            /// failed subscribe goes unnoticed here.
            /// </summary>
            private void Main_Mqtt_client_MqttClientConnected(object sender, EventArgs e)
            {
                logger.Verbose($"Main_Mqtt_client_MqttClientConnected", GetLogGroup());
                var task = mqttManager.SubscribeTopic(sn + "_VALinker", sn, MqttFunc.MAC, MqttDirection.Up, this.mqttManager.AppTag, Mqtt_client_MqttMsgPublishReceived);
            }

            #region M mqtt
            /// <summary>
            /// Frames each payload with a 2-byte counter. The counter is written big-endian into a
            /// 4-byte slot, and the slice from offset 2 keeps its low 2 bytes in front of the data.
            /// For example, counter 258 (0x00000102) with a 5-byte frame gives the 7-byte payload
            /// 01 02 followed by the frame. Unavailable client or publish failures wait 5 seconds,
            /// then retry with a new counter.
            /// </summary>
            private async Task PublishTaskMServer()
            {
                string topic = MqttUtil.CreateTopic(sn, MqttFunc.MAC, MqttDirection.Down, this.mqttManager.AppTag);
                foreach (var buf in publishTQueue.GetConsumingEnumerable())
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            var pool = MemoryPool<byte>.Shared;
                            // Rents at least buf.Length + 4 bytes, so the 4-byte counter and the
                            // frame both fit; only the first buf.Length + 4 bytes are used.
                            var buffer = pool.Rent(buf.Length + 4);
                            int messageId_int = Interlocked.Increment(ref index);
                            BinaryPrimitives.WriteInt32BigEndian(buffer.Memory.Span, messageId_int);
                            buf.CopyTo(buffer.Memory.Slice(4));

                            if (this.mqttClient.IsAvailable)
                            {
                                try
                                {
                                    await this.mqttClient.Client.PublishAsync(new MqttApplicationMessageBuilder()
                                          .WithTopic(topic)
                                          .WithPayload(buffer.Memory.Slice(2, buf.Length + 2).ToArray())
                                          .WithQualityOfServiceLevel(MqttUtil.DEFAULT_QOS)
                                          .Build());
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("VA: M mqtt VALinker mqttClient publish error.", ex, GetLogGroup());
                                    Thread.Sleep(RESEND_INTERVAL_MS);
                                }
                            }
                            else
                            {
                                logger.Warning("VA: M mqtt VALinker mqttClient not available.", GetLogGroup());
                                Thread.Sleep(RESEND_INTERVAL_MS);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warning("VA: PublishTaskMServer failed.", GetLogGroup(), ex);
                            Thread.Sleep(RESEND_INTERVAL_MS);
                        }

                    }

                }
            }

            /// <summary>
            /// Same 3-byte minimum and 2-byte strip as the main-client handler, applied to
            /// MQTTnet's message payload.
            /// </summary>
            private void Mqtt_client_MqttMsgPublishReceived(object sender, MqttApplicationMessageReceivedEventArgs e)
            {
                try
                {
                    var message = e.ApplicationMessage;
                    if (message.Payload.Length < 3)
                    {
                        logger.Warning("VA: M mqtt Mqtt_client_MqttMsgPublishReceived failed!", GetLogGroup());
                        return;
                    }
                    var buf = message.Payload.AsSpan().Slice(2).ToArray();
                    this.virtualPcapManager.SendCaptureData(sn, buf, buf.Length);
                }
                catch (Exception ex)
                {
                    logger.Error("VA: M mqtt Mqtt_client_MqttMsgPublishReceived failed!", ex, GetLogGroup());

                }
            }

            /// <summary>
            /// Resubscribes to the Up-direction MAC topic after every M-server connect, blocking
            /// the callback until the subscribe completes.
            /// </summary>
            private void Mqtt_client_MqttClientConnected(object sender, MqttClientConnectedEventArgs e)
            {
                logger.Information($"Mqtt_client_MqttClientConnected", GetLogGroup());
                this.mqttClient.Client.SubscribeAsync(MqttUtil.CreateTopic(sn, MqttFunc.MAC, MqttDirection.Up, mqttManager.AppTag), MqttUtil.DEFAULT_QOS).GetAwaiter().GetResult();
            }

            private void Mqtt_client_ConnectionClosed(object sender, MqttClientDisconnectedEventArgs e)
            {
                logger.Information($"Mqtt_client_ConnectionClosed", GetLogGroup());
            }



            #endregion

            /// <summary>
            /// Virtual so that InternalVALinker logs under the USB group. Most log calls in this
            /// class go through it; a few use LOG_GROUP directly.
            /// </summary>
            protected virtual string GetLogGroup()
            {
                return LOG_GROUP;
            }

            /// <summary>
            /// Address lookup with a 5-second timeout. The tuple's first item is the status read by
            /// Start.
            /// </summary>
            protected virtual Task<(long, MqttA_MaddrResult)> Publish_MaddrCommand(string sn)
            {
                return this.mqttManager.PublishA_MaddrCommand(sn, TimeSpan.FromSeconds(5));
            }

            /// <summary>
            /// Virtual so that the USB variant can send its own MAC command. The option tuple is
            /// built in Start.
            /// </summary>
            protected virtual Task<MqttA_MacResult> 
                Publish_MacCommand(string sn, ValueTuple<int, string, string, int> option)
            {
                return this.mqttManager.PublishA_MacCommand(sn, TimeSpan.FromSeconds(5), option);
            }

            /// <summary>
            /// Asks the device to extend the session by RENEWAL_PERIOD, with a 5-second timeout. It
            /// is used by RenewalTimer and ResumeLoop.
            /// </summary>
            protected virtual Task<bool> Publish_MacRenewalCommand(string sn)
            {
                return this.mqttManager.PublishA_MacRenewalCommand(sn, TimeSpan.FromSeconds(5), RENEWAL_PERIOD);
            }

            protected virtual Task<object> Publish_MacCloseCommand(string sn)
            {
                return this.mqttManager.PublishA_MacCloseCommand(sn, TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Serial tunnel. Start switches the device into cloud mode, starts renewal, creates a
        /// local virtual COM port and hooks its events. Bytes read from the port are queued and
        /// published on the Transmission topic, and bytes from the device are written back into the
        /// port. Optional parts are baud-rate synchronisation, modem emulation and packaging of
        /// small reads into larger frames.
        /// </summary>
        private class VPLinker : IVPLinker
        {
            private const int RESEND_INTERVAL_MS = 5000;
            /// <summary>
            /// Short retry delay for pushing serial parameters, so that a new baud rate reaches the
            /// device quickly.
            /// </summary>
            private const int RESEND_SYNC_BAUDRATE_INTERVAL_MS = 100;
            private const int RENEWAL_PERIOD = 600;
            private const string LOG_GROUP = "VS_Trans";


            private readonly string comName;
            private readonly string sn;
            private readonly bool isSyncBaudRate;
            private readonly bool isModem;
            private readonly IVirtualTranManager virtualTranManager;
            private readonly ISimpleLogger logger;
            private readonly IDeviceManager deviceManager;
            private readonly IMqttManager mqttManager;
            private readonly PackageConfig packageConfig;
            private readonly BlockingCollection<byte[]> publishTQueue = new BlockingCollection<byte[]>();
            /// <summary>
            /// Items are ordered as (baudRate, parity, wordLength, stopBits), matching the
            /// deconstruction in SyncBaudRatePublishTask.
            /// </summary>
            private readonly BlockingCollection<ValueTuple<int, int, int, int>> syncBaudRateQueue = new BlockingCollection<ValueTuple<int, int, int, int>>();
            private Task renewalTimer;
            private readonly CancellationTokenSource cts;
            private Task publishTask;
            private Task syncBaudRateQueuePublishTask;
            /// <summary>
            /// The four pending values collect the baud-rate and line-control events. A queue entry
            /// is made only when all four are set, after which all four are cleared.
            /// </summary>
            private int? baudRate;
            private int? stopBits;
            private int? parity;
            private int? wordLength;
            public string ComName
            {
                get
                {
                    return comName;
                }
            }

            public bool IsSyncBaudRate
            {
                get
                {
                    return isSyncBaudRate;
                }
            }

            public bool IsModem
            {
                get
                {
                    return isModem;
                }
            }

            internal VPLinker(string comName,
                              string sn,
                              bool isSyncBaudRate,
                              bool isModem,
                              IVirtualTranManager virtualTranManager,
                              ISimpleLogger logger,
                              IDeviceManager deviceManager,
                              IMqttManager mqttManager,
                              PackageConfig packageConfig)
            {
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
                this.isModem = isModem;
                this.isSyncBaudRate = isSyncBaudRate;

                this.virtualTranManager = virtualTranManager ?? throw new ArgumentNullException(nameof(virtualTranManager));
                this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
                this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
                this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
                this.packageConfig = packageConfig ?? throw new ArgumentNullException(nameof(packageConfig));

                cts = new CancellationTokenSource();
            }

            /// <summary>
            /// Order: cloud mode change (5-second timeout), renewal loop, a 1-second pause, virtual
            /// port creation and lookup by serial number, event hooks, the optional modem, the
            /// subscription, then the publish task. Any failure is logged and rethrown, and the
            /// owner calls Close(false).
            /// </summary>
            public async Task Start()
            {
                try
                {


                    this.logger.Verbose($"VP: send vs SendCloudChangeMode.", LOG_GROUP);
                    if (!await virtualTranManager.SendCloudChangeMode(sn, TimeSpan.FromSeconds(5)).ConfigureAwait(false))
                    {
                        throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_Change_Mode_Failed"));
                    }
                    this.logger.Verbose($"VP: send vs SendCloudChangeMode fin.", LOG_GROUP);

                    this.logger.Verbose($"VP: start RenewalTimer.", LOG_GROUP);
                    this.renewalTimer = Task.Factory.StartNew(RenewalTimer, TaskCreationOptions.LongRunning);
                    this.logger.Verbose($"VP: start RenewalTimer.", LOG_GROUP);

                    await Task.Delay(1000);

                    this.logger.Verbose($"VP: CreateVirtualPort.", LOG_GROUP);
                    if (!virtualTranManager.CreateVirtualPort(comName, sn))
                    {
                        throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_Create_Failed"));
                    }
                    // Ports are keyed by the serial number, so port 2 is found under its "-2"
                    // suffixed id.
                    if (!virtualTranManager.VitrulPorts.TryGetValue(sn, out var vritualSerialPort))
                    {
                        throw new ArgumentException("Can not found vitrul port!");
                    }
                    this.logger.Verbose($"VP: CreateVirtualPort fin.", LOG_GROUP);

                    // The baud sync consumer starts before the two handlers are hooked, so the
                    // first queued setting has a reader.
                    if (isSyncBaudRate)
                    {
                        syncBaudRateQueuePublishTask = Task.Run(SyncBaudRatePublishTask);
                        vritualSerialPort.AxVSPortAx.OnBaudRate += AxVSPortAx_OnBaudRate;
                        vritualSerialPort.AxVSPortAx.OnLineControl += AxVSPortAx_OnLineControl;
                    }
                    vritualSerialPort.AxVSPortAx.OnRxChar += AxVSPortAx_OnRxChar1;
                    logger.Information("Create visual port finished", LOG_GROUP);

                    if (isModem)
                    {
                        this.logger.Verbose($"VP: CreateModem.", LOG_GROUP);
                        var path = AppContext.BaseDirectory;
                        // The modem is created for the same port name, using the application
                        // directory as the path. The returned output is only logged.
                        var output = await this.virtualTranManager.CreateModem(comName, path).ConfigureAwait(false);
                        this.logger.Verbose($"VP: CreateModem fin. {output}", LOG_GROUP);
                    }

                    this.logger.Verbose($"VP: SubscribeTopic t.", LOG_GROUP);
                    mqttManager.OnConnected += Main_Mqtt_client_MqttClientConnected;
                    // Frames from the device arrive at OnReceived. The key serial number plus
                    // "_VPLinker" is also used by the reconnect handler and by Close.
                    deviceManager.SubscribeTopic(sn + "_VPLinker", sn, MqttFunc.Transmission, MqttDirection.Up, this.OnReceived);
                    this.logger.Verbose($"VP: SubscribeTopic t fin.", LOG_GROUP);

                    this.logger.Verbose($"VP: start PublishTask.", LOG_GROUP);
                    this.publishTask = Task.Run(PublishTask);
                    this.logger.Verbose($"VP: start PublishTask fin.", LOG_GROUP);
                }
                catch (Exception ex)
                {
                    logger.Error($"VPLinker start failed!", ex, LOG_GROUP);
                    throw;
                }
            }

            /// <summary>
            /// Runs the teardown on the thread pool and collects errors. isThrow stays false in
            /// this method, so the aggregate is only logged and throwError has no effect. The
            /// finally block disposes the renewal task and both queues.
            /// </summary>
            public async Task Close(bool throwError = true)
            {
                bool isThrow = false;
                List<Exception> exs = new List<Exception>();
                exs = await Task.Run(async () =>
                {
                    List<Exception> exceptions = new List<Exception>();

                    try
                    {
                        deviceManager.UnSubscribeTopic(sn + "_VALinker", sn, MqttFunc.MAC, MqttDirection.Up);

                        mqttManager.OnConnected -= Main_Mqtt_client_MqttClientConnected;
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception($"UnSubscribeTopic t failed!", ex));
                    }

                    try
                    {
                        // Cancellation ends the renewal loop and the publish retry loops. The
                        // queue completions below end their foreach loops.
                        cts.Cancel();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("cts Cancel failed!", ex));
                    }

                    try
                    {
                        publishTQueue.CompleteAdding();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("publishTQueue CompleteAdding failed!", ex));
                    }

                    try
                    {
                        syncBaudRateQueue.CompleteAdding();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("syncBaudRateQueue CompleteAdding failed!", ex));
                    }


                    try
                    {
                        // The port is removed before leaving exclusive mode on the device, with a
                        // 5-second timeout for the mode command.
                        await this.virtualTranManager.DeleteVirtualPort(comName, sn, true);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error hanpped when DeleteVirtualPort", ex));
                    }

                    try
                    {
                        await this.virtualTranManager.ExitExclusiveMode(sn, TimeSpan.FromSeconds(5));
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error hanpped when ExitExclusiveMode", ex));
                    }

                    try
                    {
                        deviceManager.UnSubscribeTopic(sn + "_VPLinker", sn, MqttFunc.Transmission, MqttDirection.Up);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error hanpped when ExitExclusiveMode", ex));
                    }

                    return exceptions;
                }).ConfigureAwait(false);

                try
                {
                    if (exs.Count > 0)
                    {
                        throw new AggregateException(exs);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("VPLinker Close failed!", ex, LOG_GROUP);
                    if (throwError && isThrow)
                    {
                        throw;
                    }
                }
                finally
                {
                    this.renewalTimer?.Dispose();
                    this.publishTQueue?.Dispose();
                    this.syncBaudRateQueue?.Dispose();
                }
            }


            /// <summary>
            /// Same schedule as the network renewal: polls every 3 seconds, renews after 300
            /// seconds for a 600-second lease, and a failure is retried on the next poll.
            /// </summary>
            private async Task RenewalTimer()
            {
                var linker = this;
                var timeTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                int renewal_period = 300;
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        var timeSpan = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timeTick;
                        if(timeSpan >= renewal_period)
                        {
                            if (!(await linker.virtualTranManager.ToDeviceRenewal(linker.sn, TimeSpan.FromSeconds(5), RENEWAL_PERIOD)))
                            {
                                this.logger.Error($"Port renewal {linker.sn} failed!", new Exception("Renewal failed!"), LOG_GROUP);
                            }
                            else
                            {
                                timeTick = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                                this.logger.Verbose($"Port renewal {linker.sn}", LOG_GROUP);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.Error("Renewal failed!", ex, LOG_GROUP);
                    }

                    await Task.Delay(3000);
                }
            }

            /// <summary>
            /// Without packaging, each read chunk is published as is. With packaging, chunks are
            /// copied into a fixed buffer of packageConfig.Length bytes. The buffer is sent when
            /// full, or by a timer task once packageConfig.Time ms have passed since the last send.
            /// For example, with Length 2000 and 1500 bytes buffered, an 800-byte chunk writes 500,
            /// sends 2000, then goes round again with the remaining 300.
            /// </summary>
            private void PublishTask()
            {
                if (packageConfig.Enable)
                {
                    object packBufferStreamLocker = new object();
                    // Built over a fixed array with publiclyVisible true, so GetBuffer works but
                    // the stream cannot grow. Writing past Capacity would throw, which is why
                    // chunks that overflow are split below.
                    MemoryStream packBufferStream = new MemoryStream(new byte[packageConfig.Length], 0, packageConfig.Length, true, true);

                    var timeOffset = DateTimeOffset.Now;
                    // The timer task polls about every millisecond and, once the interval has
                    // passed, sends whatever is buffered. It shares packBufferStreamLocker with
                    // the writer loop, so a send and a write never overlap.
                    Task.Factory.StartNew(delegate (object state)
                    {
                        var stream = (MemoryStream)state;
                        int time = this.packageConfig.Time;
                        while (!this.cts.IsCancellationRequested)
                        {
                            var timeOffset_2 = DateTimeOffset.Now;
                            if ((timeOffset_2 - timeOffset).TotalMilliseconds >= time)
                            {
                                lock (packBufferStreamLocker)
                                {
                                    if (packBufferStream.Position > 0)
                                    {
                                        // Only the first Position bytes are copied, because the
                                        // array beyond them still holds bytes from earlier frames.
                                        var buffer = packBufferStream.GetBuffer();
                                        var p_buffer = new byte[packBufferStream.Position];
                                        Array.Copy(buffer, p_buffer, p_buffer.Length);
                                        packBufferStream.Seek(0, SeekOrigin.Begin);
                                        WriteBuffer(p_buffer);
                                    }
                                    // The timer is reset even when nothing was buffered, so the
                                    // interval counts from the last check or send.
                                    timeOffset = DateTimeOffset.Now;
                                }
                            }
                            else
                            {
                                Thread.Sleep(1);
                            }
                        }
                    }, packBufferStream);

                    foreach (var buf in publishTQueue.GetConsumingEnumerable())
                    {
                        var p_buf = buf;
                        while (true)
                        {
                            lock (packBufferStreamLocker)
                            {
                                // If the chunk fits, it is appended. Reaching exactly Capacity
                                // sends the whole backing array at once and resets the timer.
                                if (packBufferStream.Position + p_buf.Length <= packBufferStream.Capacity)
                                {
                                    packBufferStream.Write(p_buf, 0, p_buf.Length);
                                    if (packBufferStream.Position == packBufferStream.Capacity)
                                    {
                                        var buffer = packBufferStream.GetBuffer();
                                        // WriteBuffer blocks until the publish succeeds or cts is
                                        // cancelled, and the lock is held meanwhile. The backing
                                        // array is therefore not reused by Seek until the publish
                                        // call has returned.
                                        WriteBuffer(buffer);
                                        packBufferStream.Seek(0, SeekOrigin.Begin);
                                        timeOffset = DateTimeOffset.Now;
                                    }

                                }
                                else
                                {
                                    // Overflow case: fills the rest of the buffer, sends it, then
                                    // continues the loop with the unsent tail of the chunk.
                                    int length = packBufferStream.Capacity - (int)packBufferStream.Position;
                                    packBufferStream.Write(p_buf, 0, length);
                                    var buffer = packBufferStream.GetBuffer();
                                    WriteBuffer(buffer);
                                    packBufferStream.Seek(0, SeekOrigin.Begin);
                                    timeOffset = DateTimeOffset.Now;
                                    var p_buffer = new byte[p_buf.Length - length];
                                    Array.Copy(p_buf, length, p_buffer, 0, p_buffer.Length);
                                    p_buf = p_buffer;
                                    continue;
                                }
                                break;
                            }
                        }

                    }
                }
                else
                {
                    // Each chunk is published with a blocking call and retried every 5 seconds
                    // until it succeeds or cts is cancelled.
                    foreach (var buf in publishTQueue.GetConsumingEnumerable())
                    {
                        while (!cts.IsCancellationRequested)
                        {
                            try
                            {
                                this.deviceManager.Publish(buf, sn, MqttFunc.Transmission, MqttDirection.Down).GetAwaiter().GetResult();
                                break;
                            }
                            catch (Exception ex)
                            {
                                logger.Warning("VP: PublishTask failed.", LOG_GROUP, ex);
                                Thread.Sleep(RESEND_INTERVAL_MS);
                            }

                        }


                    }
                }
            }

            /// <summary>
            /// Drops messages shorter than 3 bytes, logging them in hex. Otherwise the first 2
            /// bytes are stripped and the rest goes to the virtual port. WriteAsync is not awaited.
            /// </summary>
            private void OnReceived(byte[] message)
            {
                if (message.Length < 3)
                {
                    this.logger.Warning($"Mqtt T recv too short {comName} {sn} {message.Length} [{ByteArrayUtil.ToHexString(message)}]", LOG_GROUP);
                    return;
                }
                virtualTranManager.WriteAsync(sn, message.AsSpan().Slice(2).ToArray());
            }

            /// <summary>
            /// Stores stop bits, parity and word length. A queue entry is made only if a baud rate
            /// is already pending. Otherwise these values wait for the next baud-rate event.
            /// </summary>
            private void AxVSPortAx_OnLineControl(object sender, _IVSPortAxEvents_OnLineControlEvent e)
            {
                this.stopBits = e.stopBits;
                if (this.stopBits == 0)
                {
                    this.stopBits = 1; // Windows 虚拟串口驱动 0 相当于 1 
                }

                this.parity = e.parity;
                this.wordLength = e.wordLength;
                if (this.baudRate != null)
                {
                    AddSyncBaudRateQueue();
                }
            }
            /// <summary>
            /// For example, a baud-rate event for 9600 with no line settings pending is only
            /// stored. The next line-control event completes the set, queues it, and clears all
            /// four values.
            /// </summary>
            private void AxVSPortAx_OnBaudRate(object sender, _IVSPortAxEvents_OnBaudRateEvent e)
            {
                this.baudRate = e.baudrate;
                if (stopBits!=null && parity!= null && wordLength != null)
                {
                    AddSyncBaudRateQueue();
                }
            }

            private void AddSyncBaudRateQueue()
            {
                // .Value is valid for all four fields, because both callers check the other three
                // before calling.
                syncBaudRateQueue.TryAdd((baudRate.Value, parity.Value, wordLength.Value, stopBits.Value));
                this.baudRate = null;
                this.stopBits = null;
                this.parity = null;
                this.wordLength = null;
            }

            /// <summary>
            /// Converts the parity number with System.IO.Ports.Parity. For example, 2 gives "Even",
            /// sent as "EVEN", while an undefined number gives null. Each item is retried every 100
            /// ms until it is sent or cts is cancelled.
            /// </summary>
            private void SyncBaudRatePublishTask()
            {
                foreach (var (baudRate, parity, wordLength, stopBits) in syncBaudRateQueue.GetConsumingEnumerable())
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            logger.Verbose($"Sync BaudRate {sn} {baudRate} {Enum.GetName(typeof(Parity), parity)?.ToUpper()} {wordLength} {stopBits}", LOG_GROUP);
                            this.virtualTranManager.SyncSerialParam(sn, TimeSpan.FromSeconds(5), baudRate, Enum.GetName(typeof(Parity), parity)?.ToUpper(), wordLength, stopBits).GetAwaiter().GetResult();
                            break;
                        }
                        catch (Exception ex)
                        {
                            this.logger.Warning("VP: SyncBaudRatePublishTask failed.", LOG_GROUP, ex);
                            Thread.Sleep(RESEND_SYNC_BAUDRATE_INTERVAL_MS);
                        }
                    }
                }
            }



            /// <summary>
            /// Prefix tables used only in modem mode. A chunk starting with any of the first four
            /// is answered with modem1Header1_send. A chunk starting with modem1Header2_1 is
            /// answered with modem1Header2_send.
            /// </summary>
            static readonly byte[] modem1Header1_1 = { 0x41, 0x54, 0x0D };
            static readonly byte[] modem1Header1_2 = { 0x41, 0x54, 0x2B };
            static readonly byte[] modem1Header1_3 = { 0x41, 0x54, 0x45, 0x30 };
            static readonly byte[] modem1Header1_4 = { 0x41, 0x54, 0x48, 0x0D };

            static readonly byte[] modem1Header2_1 = { 0x41, 0x54, 0x44, 0x54 };

            static readonly byte[] modem1Header1_send = { 0x0D, 0x0A, 0x4F, 0x4B, 0x0D, 0x0A };
            static readonly byte[] modem1Header2_send = { 0x0D, 0x0A, 0x43, 0x4F, 0x4E, 0x4E, 0x45, 0x43, 0x54, 0x20, 0x33, 0x33, 0x36, 0x30, 0x30, 0x0D, 0x0A };
            /// <summary>
            /// Reads e.count bytes from the port. In modem mode, a chunk whose start matches one of
            /// the tables is answered locally and not forwarded. Only the start of each read chunk
            /// is compared, so a matching sequence that begins mid-chunk is forwarded as data.
            /// </summary>
            private void AxVSPortAx_OnRxChar1(object sender, _IVSPortAxEvents_OnRxCharEvent e)
            {
                byte[] buffer2 = ((AxVSPortLib.AxVSPortAx)sender).ReadArray(e.count) as byte[];
                if (isModem)
                {
                    ReadOnlySpan<byte> span1 = buffer2.AsSpan();
                    if (span1.StartsWith(modem1Header1_1) || span1.StartsWith(modem1Header1_2) || span1.StartsWith(modem1Header1_3) || span1.StartsWith(modem1Header1_4))
                    {
                        // 发送 OK 数据
                        virtualTranManager.WriteAsync(sn, modem1Header1_send);
                    }
                    else if (span1.StartsWith(modem1Header2_1))
                    {
                        // 发送 CONNECT 3360 数据
                        virtualTranManager.WriteAsync(sn, modem1Header2_send);
                    }
                    else
                    {
                        AddData(buffer2);
                    }
                }
                else
                {
                    AddData(buffer2);
                }
            }

            /// <summary>
            /// Chunks read after Close has completed the queue are dropped.
            /// </summary>
            private void AddData(byte[] data)
            {
                if (!publishTQueue.IsAddingCompleted)
                {
                    publishTQueue.TryAdd(data);
                }
            }

            /// <summary>
            /// Resubscribes the Transmission topic after the main client reconnects, using the same
            /// key as Start.
            /// </summary>
            private void Main_Mqtt_client_MqttClientConnected(object sender, EventArgs e)
            {
                logger.Verbose($"Main_Mqtt_client_MqttClientConnected", LOG_GROUP);
                deviceManager.SubscribeTopic(sn + "_VPLinker", sn, MqttFunc.Transmission, MqttDirection.Up, this.OnReceived);
            }

            /// <summary>
            /// Blocks the caller until the publish succeeds, retrying every 5 seconds. If cts is
            /// cancelled, it returns without sending.
            /// </summary>
            private void WriteBuffer(byte[] buffer)
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        this.deviceManager.Publish(buffer, sn, MqttFunc.Transmission, MqttDirection.Down).GetAwaiter().GetResult();
                        break;
                    }
                    catch (Exception ex)
                    {
                        logger.Warning("VP: PublishTask failed.", LOG_GROUP, ex);
                        Thread.Sleep(RESEND_INTERVAL_MS);
                    }

                }
            }
        }

        /// <summary>
        /// USB tunnel. An InternalVALinker opens the network session, and its MAC answer supplies
        /// the device's inner address used as the usbip remote. Attach binds a bus id on the device
        /// over MQTT, confirms the id shows in the remote's usbip list, and then attaches locally.
        /// attachedBusid records what this client attached, so that Close and the UI can undo it.
        /// </summary>
        private class VULinker : IVULinker
        {

            private const string LOG_GROUP = "VU_Trans";
            private readonly string sn;
            private readonly IUsbipManager usbipManager;
            private readonly InternalVALinker vALinker;
            private readonly IVirtualPcapManager virtualPcapManager;
            private readonly ISimpleLogger logger;
            private readonly IMqttManager mqttManager;
            private readonly IDeviceManager deviceManager;
            private string remote;
            private readonly IUserManager userManager;
            private readonly ConfigHelper configHelper;

            public VULinker(string sn, IUsbipManager usbipManager, IVirtualPcapManager virtualPcapManager, ISimpleLogger logger, IMqttManager mqttManager, IDeviceManager deviceManager, IUserManager userManager, ConfigHelper configHelper)
            {
                this.sn = sn;
                this.usbipManager = usbipManager ?? throw new ArgumentNullException(nameof(usbipManager));

                this.virtualPcapManager = virtualPcapManager ?? throw new ArgumentNullException(nameof(virtualPcapManager));
                this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
                this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
                this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
                this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
                this.configHelper = configHelper;
                // Built in the constructor, so the inner linker's resume thread runs from the
                // moment a VULinker exists until Close closes it.
                this.vALinker = new InternalVALinker(sn, virtualPcapManager, logger, mqttManager, deviceManager, this.userManager, configHelper);
            }

            private MqttU_UsbResult.UsbBus[] localList;
            /// <summary>
            /// Bus ids attached by this client, added only after a local attach succeeds and
            /// removed by DetachCore.
            /// </summary>
            private List<string> attachedBusid = new List<string>();

            /// <summary>
            /// Never null: returns an empty array until List has run once.
            /// </summary>
            public MqttU_UsbResult.UsbBus[] LocalList { get => this.localList ?? Array.Empty<MqttU_UsbResult.UsbBus>(); }
            public string Remote { get => this.remote; }

            /// <summary>
            /// Starts the inner network session, then reads InnerIpAddr from the USB-variant MAC
            /// answer. An empty address aborts the start, because Attach needs it as the usbip
            /// remote.
            /// </summary>
            public async Task Start()
            {
                try
                {
                    await this.vALinker.Start();
                    this.remote = this.vALinker.GetU_MacResult().InnerIpAddr;
                    if (string.IsNullOrEmpty(this.remote))
                    {
                        throw new ArgumentException("Cannot be null or empty", "InnerIpAddr");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("VULinker start failed!", ex, LOG_GROUP);
                    throw;
                }
            }

            /// <summary>
            /// Detaches every distinct attached id (fast skips the unbind commands), then closes
            /// the inner linker. Errors are collected and logged. isThrow is never set in this
            /// method, so nothing is rethrown. The attached list is cleared in finally.
            /// </summary>
            public async Task Close(bool fast = false, bool throwError = true)
            {
                bool isThrow = false;
                List<Exception> exs = new List<Exception>();
                exs = await Task.Run(async () =>
                {
                    List<Exception> exceptions = new List<Exception>();


                    // ToLookup builds a separate, de-duplicated set of keys first. DetachCore
                    // removes ids from attachedBusid in its finally block, and removing from a
                    // List while enumerating it directly would throw.
                    foreach (var item in this.attachedBusid.ToLookup(i => i))
                    {
                        try
                        {
                            // throwError = true here lets each failure reach the catch below, so
                            // it ends up in the aggregate.
                            await DetachCore(item.Key, fast, true);
                        }
                        catch (Exception ex)
                        {
                            exceptions.Add(new Exception($"Some error happend when detach device <{item}>.", ex));
                        }
                    }

                    try
                    {
                        // With throwError true, the inner close rethrows only when its device
                        // close command failed with something other than the "already closed"
                        // reply.
                        await this.vALinker.Close(fast, true);
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception($"Some error happend when close transmission.", ex));
                    }

                    return exceptions;
                }).ConfigureAwait(false);

                try
                {
                    if (exs.Count > 0)
                    {
                        throw new AggregateException(exs);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("VULinker Close failed!", ex, LOG_GROUP);
                    if (throwError && isThrow)
                    {
                        throw;
                    }
                }
                finally
                {
                    this.attachedBusid.Clear();
                }
            }

            /// <summary>
            /// Lists the device's USB buses with a 40-second timeout and caches the answer for
            /// LocalList, which LoadPanel uses to rebuild the list without a new call.
            /// </summary>
            public async Task<MqttU_UsbResult.UsbBus[]> List()
            {
                var usbDevs = (await this.mqttManager.PublishU_ListCommand(this.sn, TimeSpan.FromSeconds(40))).Buses;
                this.localList = usbDevs;
                return usbDevs;
            }

            /// <summary>
            /// A copy, so callers cannot change the internal list.
            /// </summary>
            public string[] AttachedBusIds => this.attachedBusid.ToArray();

            /// <summary>
            /// Sends the bind command with a 30-second timeout, where any non-zero result fails. It
            /// then waits 3 seconds and queries the remote's usbip list three times. Each empty
            /// result is logged, and only an empty third result throws: empty, found, found gives
            /// one warning and goes on. The bus id is recorded only after the local attach
            /// succeeds.
            /// </summary>
            public async Task Attach(string busId)
            {
                var r = await this.mqttManager.PublishU_BindCommand(this.sn, busId, TimeSpan.FromSeconds(30));
                if (r != 0)
                {
                    throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_Mqtt_Attach_Usb_Failed"));
                }
                //等待退出usbip
                await Task.Delay(3000).ConfigureAwait(false);

                int list_times = 0;
                while (list_times < 3)
                {
                    // Remote comes from Start, so Attach requires a started linker.
                    if (!this.usbipManager.List(Remote, busId).Any())
                    {
                        logger.Warning($"{(string)Application.Current.FindResourceSafe("Transmission_Panel_List_Usb_Failed")} {list_times + 1}/3", LOG_GROUP);
                        if (list_times + 1 == 3)
                        {
                            throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_List_Usb_Failed"));
                        }
                    }
                    list_times++;
                }

                if (!this.usbipManager.AttachDevice(Remote, busId))
                {
                    throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_Attach_Usb_Failed"));
                }

                attachedBusid.Add(busId);
            }

            /// <summary>
            /// Full detach, including the unbind command on the device. throwError decides whether
            /// failures reach the caller.
            /// </summary>
            public async Task Detach(string busId, bool throwError = true)
            {
                await DetachCore(busId, false, throwError).ConfigureAwait(false);
            }

            /// <summary>
            /// Detaches locally, then unbinds on the gateway unless fast is set. A failed step is
            /// logged, and rethrown when throwError is set. The bus id is removed from the list in
            /// finally, even if a step failed.
            /// </summary>
            private async Task DetachCore(string busId, bool fast = false, bool throwError = true)
            {
                List<Exception> exs = new List<Exception>();
                exs = await Task.Run(async () =>
                {
                    List<Exception> exceptions = new List<Exception>();

                    // The local detach and the device unbind are tried independently. For example,
                    // a local detach that returns false is recorded, and the unbind command is
                    // still sent.
                    try
                    {
                        if (!this.usbipManager.DetachDevice(busId))
                        {
                            throw new Exception((string)Application.Current.FindResourceSafe("Transmission_Panel_Detach_Usb_Failed"));
                        }
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(new Exception("Some error happend when DetachDevice " + busId, ex));
                    }

                    if (!fast)
                    {
                        try
                        {
                            // Unbind on the device with a 5-second timeout, skipped in fast mode.
                            await this.mqttManager.PublishU_UnbindCommand(this.sn, busId, TimeSpan.FromSeconds(5));
                        }
                        catch (Exception ex)
                        {
                            exceptions.Add(new Exception("Some error happend when publish detach command <" + busId + ">", ex));
                        }
                    }
                    return exceptions;
                }).ConfigureAwait(false);

                try
                {
                    if (exs.Count > 0)
                    {
                        throw new AggregateException(exs);
                    }
                }
                catch (Exception ex)
                {
                    this.logger.Error("VULinker detach failed!", ex, LOG_GROUP);
                    if (throwError)
                    {
                        throw;
                    }
                }
                finally
                {
                    // List.Remove deletes only the first matching entry. A duplicated id needs one
                    // DetachCore call per copy, or the Clear in Close.
                    attachedBusid.Remove(busId);
                }
            }

            /// <summary>
            /// Reuses the whole network-session logic of VALinker, changing only the log group and
            /// the MAC command, so that the device answers with the USB-variant result.
            /// </summary>
            private class InternalVALinker : VALinker
            {
                internal InternalVALinker(string sn, IVirtualPcapManager virtualPcapManager, ISimpleLogger logger, IMqttManager mqttManager, IDeviceManager deviceManager, IUserManager userManager, ConfigHelper configHelper) : base(sn, virtualPcapManager, logger, mqttManager, deviceManager, userManager, configHelper)
                {
                }

                protected override string GetLogGroup()
                {
                    return VULinker.LOG_GROUP;
                }

                protected override Task<MqttA_MacResult> 
                    Publish_MacCommand(string sn, ValueTuple<int, string, string, int> option)
                {
                    // ContinueWith with t.Result re-types the USB result as the base type. If the
                    // command fails, reading Result throws an AggregateException that wraps the
                    // original error, and Start then sees that.
                    return this.mqttManager.PublishU_MacCommand(sn, TimeSpan.FromSeconds(5), option).ContinueWith<MqttA_MacResult>(t => t.Result);
                }

                internal MqttU_MacResult GetU_MacResult()
                {
                    // The as cast gives null if the stored answer is not the USB variant, which
                    // makes VULinker.Start fail when it reads InnerIpAddr.
                    return this.mqttA_MacResult as MqttU_MacResult;
                }
            }
        }
        #endregion

        #region dispose
        /// <summary>
        /// Unsubscribes the two events added in Loaded and calls Close on the network and serial
        /// linkers still in the fields, without awaiting. Dispose therefore returns before those
        /// closes finish. The network and both serial switches are released in finally even if a
        /// Close call throws synchronously.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    this.eventAggregator.GetEvent<SelectedDeviceChangeEvent>().Unsubscribe(OnSelectedDeviceUI);
                    this.eventAggregator.GetEvent<SelectedTabChangeEvent>().Unsubscribe(OnTabSelected);

                    try
                    {
                        if (this.vALinker != null)
                        {
                            this.vALinker?.Close(false, false);
                        }

                        if (this.vPLinker1 != null)
                        {
                            this.vPLinker1?.Close(false);
                        }

                        if (this.vPLinker2 != null)
                        {
                            this.vPLinker2?.Close(false);
                        }

                    }
                    finally
                    {
                        GlobalHelper.Default.CloseSwitch("VPCAP_TRANS_SWITCH");
                        GlobalHelper.Default.CloseSwitch("VS1_TRANS_SWITCH");
                        GlobalHelper.Default.CloseSwitch("VS2_TRANS_SWITCH");
                    }
                }
                // The fields are cleared whether or not disposing is true, so later code on this
                // instance sees no linker.
                this.vALinker = null;
                this.vPLinker1 = null;
                this.vPLinker2 = null;
            }
            base.Dispose(disposing);
        }
        #endregion

    }
}
