/*
 * Reads and writes a device's two serial ports and its LAN, WAN and DNS settings by sending AT
 * commands, either through the cloud or over a local socket depending on the selected device type.
 * Loaded subscribes once to the device and tab selection events and takes the current selection;
 * the selection's serial number and type then route every Read, Write and Send. Read and Write run
 * a fixed sequence of named commands inside a log dialog, each awaited before the next. Read
 * copies the query replies into bound properties, and Write sends those values back and ends with
 * a reboot. Send passes free text typed by the user as a single command and reports both sides to
 * the panel's log event.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Prism.Events;
using CyroTo.Abstractions;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using Fenrinix.Products.Plcnet510lib.Modules.DeviceSetting.Events;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using CyroTo.UI.Events.Logs;

namespace Fenrinix.Products.Plcnet510lib.Modules.DeviceSetting {
    /// <summary>
    /// Holds one device selection (devSn, devType, devid) and one set of serial and network values.
    /// Read fills the values from the device, and Write sends the same fields back. A Write with no
    /// prior Read sends the field defaults, such as 9600 baud and a parity of '\0', unless the
    /// bound controls have set them.
    /// </summary>
    [Obsolete("弃用")]
    public class DeviceSettingPanelViewModel : BaseViewModel {
        /// <summary>
        /// Guards the subscriptions in Loaded, so repeated Loaded calls subscribe each handler only
        /// once.
        /// </summary>
        private bool first = true;
        private readonly SelectedDeviceChangeEvent selectedDeviceChangeEvent;
        private readonly SelectedTabChangeEvent selectedTabChangeEvent;
        /// <summary>
        /// The panel-wide log channel, used by Send and by the instance log helpers. Read and Write
        /// publish to the dialog's own log event instead.
        /// </summary>
        private readonly InternalReadWriteLogEvent logEvent;
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;
        /// <summary>
        /// Set true by Loaded. After that it follows tab selection and is true only while the tab
        /// with Id 2 is selected.
        /// </summary>
        private bool actived = false;
        /// <summary>
        /// Serial number of the selected device. Every AT command is addressed by it, and Send
        /// refuses to run while it is null or empty.
        /// </summary>
        private string devSn;
        private string devid;
        /// <summary>
        /// Chooses the transport: Device goes through the cloud send and LocalDevice through the
        /// socket send. For any other value, Read and Write do nothing.
        /// </summary>
        private DevTreeNodeType devType;

        /// <summary>
        /// Each dependency is checked for null before use. The three Prism events are looked up
        /// once here and kept, so all later subscribes and publishes use the same event instances.
        /// </summary>
        public DeviceSettingPanelViewModel(IEventAggregator eventAggregator, IDeviceManager deviceManager,
            ISimpleLogger logger) {

            if (eventAggregator == null) {
                throw new ArgumentNullException(nameof(eventAggregator));
            }

            selectedDeviceChangeEvent = eventAggregator.GetEvent<SelectedDeviceChangeEvent>();
            selectedTabChangeEvent = eventAggregator.GetEvent<SelectedTabChangeEvent>();
            logEvent = eventAggregator.GetEvent<InternalReadWriteLogEvent>();
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// A new command object is built on every get, wrapping the Loaded handler; the other
        /// command properties work the same way.
        /// </summary>
        public ICommand LoadedCommand => new AnotherCommandImplementation(Loaded);

        public ICommand ReadCommand => new AnotherCommandImplementation(Read);

        public ICommand WriteCommand => new AnotherCommandImplementation(Write);

        /// <summary>
        /// Baud rate choices shared by both serial ports. Read stores whatever integer the device
        /// reports, even one that is not in this list.
        /// </summary>
        public int[] BaudRates => new int[] {
            2400, 4800, 9600, 19200, 38400, 57600, 115200
        };

        /// <summary>
        /// Data bit choices. DataBits1 and DataBits2 hold the plain integer and pass it to
        /// set_uart1 and set_uart2.
        /// </summary>
        public int[] DataBits => new int[] {
            8, 7
        };

        /// <summary>
        /// System.IO.Ports.StopBits has None = 0, One = 1, Two = 2 and OnePointFive = 3, so the
        /// 1..2 range keeps One and Two. Each item's Value is the enum number (1 or 2), the same
        /// number StopBits1 and StopBits2 hold and send.
        /// </summary>
        public ComboxItem<int>[] StopBits => Enum.GetValues(typeof(System.IO.Ports.StopBits)).Cast<System.IO.Ports.StopBits>()
                .Where(i => i >= System.IO.Ports.StopBits.One && i <= System.IO.Ports.StopBits.Two)
                .Select(i => new ComboxItem<int>() {
                    Value = (int)i,
                    Name = i.ToString()
                })
                .ToArray();

        /// <summary>
        /// The Parity range None..Even keeps None (0), Odd (1) and Even (2) and drops Mark and
        /// Space. Each Value is the first letter of the enum name, so the items carry 'N', 'O' and
        /// 'E', which is what Paritiy1 and Paritiy2 hold and send.
        /// </summary>
        public ComboxItem<char>[] Parities => Enum.GetValues(typeof(Parity)).Cast<Parity>()
                .Where(i => i >= Parity.None && i <= Parity.Even)
                .Select(i => {
                    var item = new ComboxItem<char>();
                    item.Value = Enum.GetName(typeof(Parity), i).First();
                    item.Name = Enum.GetName(typeof(Parity), i);
                    return item;
                })
                .ToArray();

        /// <summary>
        /// Interface type choices. The values 0, 1 and 2 are what SerialTypes1 and SerialTypes2
        /// hold.
        /// </summary>
        public ComboxItem<int>[] SerialTypes => new[] {
            new ComboxItem<int>() {
                Value = 0,
                Name = "RS232"
            },
            new ComboxItem<int>() {
                Value = 1,
                Name = "RS485"
            },
            new ComboxItem<int>() {
                Value = 2,
                Name = "RS422"
            }
        };

        /// <summary>
        /// Properties ending in 1 belong to the first serial port (get_uart1/set_uart1), and those
        /// ending in 2 belong to the second. Each setter goes through SetProperty, so values
        /// written by Read reach the bound controls.
        /// </summary>
        public int BaudRate1 {
            get => baudRate1;
            set => SetProperty(ref baudRate1, value);
        }

        public int BaudRate2 {
            get => baudRate2;
            set => SetProperty(ref baudRate2, value);
        }

        /// <summary>
        /// Parity is held as one character, such as 'N'. During Read, char.Parse throws
        /// FormatException unless the reply field is exactly one character long.
        /// </summary>
        public char Paritiy1 {
            get => paritiy1;
            set => SetProperty(ref paritiy1, value);
        }

        public char Paritiy2 {
            get => paritiy2;
            set => SetProperty(ref paritiy2, value);
        }

        public int DataBits1 {
            get => dataBits1;
            set => SetProperty(ref dataBits1, value);
        }

        public int DataBits2 {
            get => dataBits2;
            set => SetProperty(ref dataBits2, value);
        }

        /// <summary>
        /// Stop bits are held as the StopBits enum number, 1 or 2, matching the StopBits combo
        /// list.
        /// </summary>
        public int StopBits1 {
            get => stopBits1;
            set => SetProperty(ref stopBits1, value);
        }

        public int StopBits2 {
            get => stopBits2;
            set => SetProperty(ref stopBits2, value);
        }

        public int SerialTypes1 {
            get => serialTypes1;
            set => SetProperty(ref serialTypes1, value);
        }

        public int SerialTypes2 {
            get => serialTypes2;
            set => SetProperty(ref serialTypes2, value);
        }

        /// <summary>
        /// 0 means DHCP and 1 means static. Read stores 0 only when the first get_wann field is
        /// exactly "DHCP" and 1 for anything else. Write sends "DHCP" for 0 and "STATIC" for any
        /// other value.
        /// </summary>
        public int WanMode {
            get => wanMode;
            set => SetProperty(ref wanMode, value);
        }

        /// <summary>
        /// The device's dhcpen flag as read: 0 is static and 1 is DHCP. Write sends it unchanged to
        /// set_dhcpen and sends the static LAN address only when it is 0.
        /// </summary>
        public int LanMode {
            get => lanMode;
            set => SetProperty(ref lanMode, value);
        }

        /// <summary>
        /// The WAN address, mask and gateway come from get_wann fields 1 to 3. A field that does
        /// not parse leaves the earlier value in place, and Write sends all three with set_wann
        /// whatever WanMode is.
        /// </summary>
        public IPAddress WanIP {
            get => wanIP;
            set => SetProperty(ref wanIP, value);
        }

        public IPAddress WanMask {
            get => wanMask;
            set => SetProperty(ref wanMask, value);
        }

        public IPAddress WanGW {
            get => wanGW;
            set => SetProperty(ref wanGW, value);
        }

        /// <summary>
        /// Both DNS servers come from get_dns fields 0 and 1. Each keeps its earlier value when its
        /// field does not parse.
        /// </summary>
        public IPAddress WanDNS1 {
            get => wanDNS1;
            set => SetProperty(ref wanDNS1, value);
        }

        public IPAddress WanDNS2 {
            get => wanDNS2;
            set => SetProperty(ref wanDNS2, value);
        }

        /// <summary>
        /// Unlike the WAN fields, a LAN address or mask that does not parse stops Read with a
        /// FormatException. Write sends both only when LanMode is 0.
        /// </summary>
        public IPAddress LanIP {
            get => lanIP;
            set => SetProperty(ref lanIP, value);
        }

        public IPAddress LanMask {
            get => lanMask;
            set => SetProperty(ref lanMask, value);
        }

        public bool SerialCrossing {
            get => serialCrossing;
            set => SetProperty(ref serialCrossing, value);
        }

        /// <summary>
        /// Raw command text typed by the user. Send appends "\r\n" before sending and logs the text
        /// without it as the message.
        /// </summary>
        public string AtCommandInput {
            get => atCommandInput;
            set => SetProperty(ref atCommandInput, value);
        }

        /// <summary>
        /// Both this command and EnterSendCommand run Send. EnterSendCommand expects KeyEventArgs
        /// and reacts only to the Return key.
        /// </summary>
        public ICommand SendCommand => new AnotherCommandImplementation(Send);

        public ICommand EnterSendCommand => new AnotherCommandImplementation(EnterSend);

        /// <summary>
        /// Marks the panel active, subscribes once, then reads the application's current selection
        /// into devSn and devType.
        /// </summary>
        private void Loaded(object sender) {
            actived = true;

            if (first) {
                // With BackgroundThread, Prism calls the handlers off the UI thread. As a result,
                // devSn, devid, devType and actived can change between the awaits of a running
                // Read, Write or Send.
                selectedDeviceChangeEvent.Subscribe(OnSelectedDevice, ThreadOption.BackgroundThread);
                selectedTabChangeEvent.Subscribe(OnTabSelected, ThreadOption.BackgroundThread);
                first = false;
            }

            string text;

            // The out parameters overwrite devSn and devType directly; devid is set only by
            // selection events.
            Application.Current.GetCurrentSelectedDevice(out text, out devSn, out devType, out object _);

            if (!string.IsNullOrEmpty(devSn)) {
                Application.Current.GetCurrentSelectedDevice(out text, out string _sn,
                    out DevTreeNodeType _devType, out object _device);
            }
        }

        private void OnSelectedDevice(SelectedDeviceChangeEventArgs e) {
            // A repeat of the current selection (same serial number and same type) is ignored,
            // which also leaves devid unchanged. e.Sn must not be null, because Equals is called
            // on it.
            if (e.Sn.Equals(devSn) && devType == e.DeviceType) {
                return;
            }

            devid = e.DevId;
            devSn = e.Sn;
            devType = e.DeviceType;
        }

        private void OnTabSelected(SelectedTabChangeEventArgs e) {
            // Any tab other than Id 2 clears actived; for example, Id 0 gives false.
            actived = e.Id == 2;
        }
        /// <summary>
        /// Read and Write take devType at click time and pass it to the core methods as the
        /// parameter.
        /// </summary>
        private void Read(object e) => ReadCore(devType);
        private void Write(object sender) => WriteCore(devType);
        /// <summary>
        /// async void, so it can serve as a command handler. Every failure is caught below and
        /// turned into a log entry, because an exception escaping an async void method would not
        /// reach the caller.
        /// </summary>
        private async void Send(object e) {
            if (string.IsNullOrEmpty(devSn)) {
                // With no selected device, the user gets the localized Msg_Not_Select_Device
                // notice and nothing is sent.
                Application.Current.ShowMainWindowsMessageBox((string)Application.Current
                    .FindResourceSafe("Msg_Not_Select_Device"), "",
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);

                return;
            }
            // Empty input is ignored silently, with no log entry.
            if (string.IsNullOrEmpty(atCommandInput)) return;

            // The command is terminated with CR LF. For example, typed "AT" is sent as "AT\r\n",
            // while the log message keeps "AT".
            string cmd = atCommandInput + "\r\n";
            string title;

            // The title labels the log entries: Cloud, Local, or the enum member name for any
            // other type.
            switch (devType) {
                case DevTreeNodeType.Device:
                    title = "Cloud";
                    break;
                case DevTreeNodeType.LocalDevice:
                    title = "Local";
                    break;
                default:
                    title = Enum.GetName(typeof(DevTreeNodeType), devType);
                    break;
            }

            try {
                // The send entry is published before the transport switch, so it appears even for
                // a type that then returns without sending.
                PublishSendLog(title, atCommandInput, cmd);
                ATCommandResult atResult;

                switch (devType) {
                    case DevTreeNodeType.Device:
                        // Five seconds per command. OK accepts any successful set reply
                        // for a free-form command.
                        atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd,
                            TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                        break;
                    case DevTreeNodeType.LocalDevice:
                        atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd,
                            TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK);
                        break;
                    default:
                        return;
                }

                // Reached only when a reply came back. PublishRecvLog picks a normal or an error
                // entry from the result type.
                PublishRecvLog(title, atCommandInput, atResult);
            }
            catch (System.Threading.Tasks.TaskCanceledException ex) {
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send,
                    "error", "timeout", "", encoding, CyroTo.Events.TraceType.Error, false));

                logger.Error("Send AT command timeout! " + TextUtil.ReplaceToEscapes(cmd), ex,
                    nameof(DeviceSettingPanelViewModel));
            }
            catch (AtResultNotMatchedException ex) {
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                    "error", "matcherror", ex.RawResult, encoding, CyroTo.Events.TraceType.Error, true));

                logger.Error("Send AT command timeout! " + TextUtil.ReplaceToEscapes(cmd), ex,
                    nameof(DeviceSettingPanelViewModel));
            }
            catch (Exception ex) {
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send,
                    "error", ex.Message, "", encoding, CyroTo.Events.TraceType.Error, false));

                logger.Error("Send AT command failed! " + TextUtil.ReplaceToEscapes(cmd), ex,
                    nameof(DeviceSettingPanelViewModel));
            }

        }

        /// <summary>
        /// The parameter must be KeyEventArgs or the cast throws InvalidCastException. Send is
        /// started without being awaited, and it handles its own errors.
        /// </summary>
        private void EnterSend(object e) {
            if (((KeyEventArgs)e).Key == Key.Return) {
                Send(null);
            }
        }

        /// <summary>
        /// Only Device and LocalDevice open the dialog; for any other type the method returns
        /// before showing anything. The dialog runs the read sequence with its own log event, and
        /// the two callbacks turn exceptions into a message and a logger entry.
        /// </summary>
        private async void ReadCore(DevTreeNodeType deviceType) {
            string title = null;
            switch (deviceType) {
                case DevTreeNodeType.Device:
                    title = "Cloud";
                    break;
                case DevTreeNodeType.LocalDevice:
                    title = "Local";
                    break;
                default:
                    return;
            }

            // The lambda receives the dialog's log event, so every entry written during the
            // sequence goes to the dialog rather than to logEvent.
            await Application.Current.ShowEventBasedLogDialogTask("Read", async dialogLogEvent => {
                switch (devType) {
                    case DevTreeNodeType.Device:
                        await ReadCloudDevInfo(dialogLogEvent, title);
                        break;
                    case DevTreeNodeType.LocalDevice:
                        await ReadLocalDevInfo(dialogLogEvent, title);
                        break;
                    default:
                        throw new NotSupportedException($"No device type with the value of {devType}!");
                }

            }, otherException: (dialogLogEvent, ex) => {
                string message;
                switch(ex) {
                    case AtResultNotMatchedException invalidEx:
                        dialogLogEvent.Publish(new RecvSendedLogEventArgs(
                            DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                            "error", "not match", invalidEx.RawResult, encoding,
                            CyroTo.Events.TraceType.Error, true));
                        message = (string)Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error");
                        break;
                    case AtResultTypeMatchException invalidEx:
                        dialogLogEvent.Publish(new RecvSendedLogEventArgs(
                            DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                            "error", "invalid", invalidEx.RawResult, encoding,
                            CyroTo.Events.TraceType.Error, true));
                        // The resource is a format string: the command name fills {0} and the
                        // result type fills {1}.
                        message = string.Format((string)Application.Current
                            .FindResourceSafe("Msg_AT_Command_Result_Type_Invalid"),
                            invalidEx.ATCommandResult.CmdName, invalidEx.ATCommandResult.Type);
                        break;
                    default:
                        dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId,
                            MessageDirection.Send, title, ex.Message, "", encoding, CyroTo.Events.TraceType.Error,
                            false));
                        message = ex.Message;
                        break;

                }

                return message;

            }, exception: (dialogLogEvent, ex, errorMessage) => {
                logger.Error("Send AT command failed!" + errorMessage, ex,
                nameof(DeviceSettingPanelViewModel));
            });
        }

        /// <summary>
        /// Uses the same dialog and error mapping as ReadCore but runs the write sequence. Inside
        /// the dialog, an unknown type does nothing instead of throwing.
        /// </summary>
        private async void WriteCore(DevTreeNodeType deviceType) {
            string title = null;
            switch (deviceType) {
                case DevTreeNodeType.Device:
                    title = "Cloud";
                    break;
                case DevTreeNodeType.LocalDevice:
                    title = "Local";
                    break;
                default:
                    return;
            }

            await Application.Current.ShowEventBasedLogDialogTask("Write", async dialogLogEvent => {
                switch (devType) {
                    case DevTreeNodeType.Device:
                        await WriteCloudDevInfo(dialogLogEvent, title);
                        break;
                    case DevTreeNodeType.LocalDevice:
                        await WriteLocalDevInfo(dialogLogEvent, title);
                        break;
                }

            }, otherException: (dialogLogEvent, ex) => {
                string message;
                switch (ex) {
                    case AtResultNotMatchedException invalidEx:
                        dialogLogEvent.Publish(new RecvSendedLogEventArgs(
                            DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                            "error", "not match", invalidEx.RawResult, encoding,
                            CyroTo.Events.TraceType.Error, true));
                        message = (string)Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error");
                        break;
                    case AtResultTypeMatchException invalidEx:
                        dialogLogEvent.Publish(new RecvSendedLogEventArgs(
                            DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                            "error", "invalid", invalidEx.RawResult, encoding,
                            CyroTo.Events.TraceType.Error, true));
                        message = string.Format((string)Application.Current
                            .FindResourceSafe("Msg_AT_Command_Result_Type_Invalid"),
                            invalidEx.ATCommandResult.CmdName, invalidEx.ATCommandResult.Type);
                        break;
                    default:
                        dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId,
                            MessageDirection.Send, title, ex.Message, "", encoding, CyroTo.Events.TraceType.Error,
                            false));
                        message = ex.Message;
                        break;
                }

                return message;

            }, exception: (otherException, ex, errorMessage) => {
                logger.Error("Send AT command failed!" + errorMessage, ex,
                    nameof(DeviceSettingPanelViewModel));
            });
        }

        /// <summary>
        /// Publishes a Debug-level send entry to the panel's logEvent; Send uses it.
        /// </summary>
        private void PublishSendLog(string title, string message, string cmd) {
            logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send,
                title, message, cmd, encoding, CyroTo.Events.TraceType.Debug, true));
        }

        /// <summary>
        /// Static variant that publishes the same Debug entry to a dialog's log event. It uses only
        /// its arguments and the static encoding.
        /// </summary>
        private static void PublishSendLog(string title, string message, string cmd,
            IEventBasedLogEvent dialogLogEvent) {

            dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send,
                title, message, cmd, encoding, CyroTo.Events.TraceType.Debug, true));
        }
        /// <summary>
        /// Logs a reply as normal only when its type consists of the OK and Query flags
        /// alone; every other type is logged as an error that carries the device's error message.
        /// </summary>
        private void PublishRecvLog(string title, string cmdName, ATCommandResult atResult) {
            if ((ATCommandResultType.OK | ATCommandResultType.Query).HasFlag(atResult.Type)) {
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                    title, cmdName, atResult.Raw, encoding, CyroTo.Events.TraceType.Debug, true));
            }
            else {
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                    title, cmdName + " error [" + atResult.ErrorMessage + "]", atResult.Raw, encoding,
                    CyroTo.Events.TraceType.Error, true));
            }
        }

        /// <summary>
        /// Same classification as the instance overload, but published to the dialog's log event.
        /// HasFlag is true when every bit of atResult.Type lies within OK | Query, so OK, Query or
        /// both pass. A type with any other bit takes the error branch, and a type whose numeric
        /// value is zero would also pass.
        /// </summary>
        private static void PublishRecvLog(string title, string cmdName, ATCommandResult atResult,
            IEventBasedLogEvent dialogLogEvent) {

            if ((ATCommandResultType.OK | ATCommandResultType.Query).HasFlag(atResult.Type)) {
                dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                    title, cmdName, atResult.Raw, encoding, CyroTo.Events.TraceType.Debug, true));
            }
            else {
                dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv,
                    title, cmdName + " error [" + atResult.ErrorMessage + "]", atResult.Raw, encoding,
                    CyroTo.Events.TraceType.Error, true));
            }
        }

        /// <exception cref="AtResultNotMatchedException"></exception>
        /// <exception cref="FormatException"></exception>
        private async Task ReadCloudDevInfo(IEventBasedLogEvent dialogLogEvent, string title) {
            {
                // ATCmdIndex looks up the command text by name for the "plcnet510" model. The same
                // name is used as the log message.
                var cmd = ATCmdIndex.Get("get_uart1", "plcnet510").ToCmd();
                PublishSendLog(title, "get_uart1", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                // get_uart1 fields come in this order: baud rate, data bits, parity character,
                // stop bits. For example, ["115200","8","N","1"] gives 115200, 8, 'N' and 1. A
                // missing or bad field throws before the receive entry is logged.
                BaudRate1 = int.Parse(atResult.QueryResults[0]);
                DataBits1 = int.Parse(atResult.QueryResults[1]);
                Paritiy1 = char.Parse(atResult.QueryResults[2]);
                StopBits1 = int.Parse(atResult.QueryResults[3]);
                PublishRecvLog(title, "get_uart1", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_uart2", "plcnet510").ToCmd();
                PublishSendLog(title, "get_uart2", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                BaudRate2 = int.Parse(atResult.QueryResults[0]);
                DataBits2 = int.Parse(atResult.QueryResults[1]);
                Paritiy2 = char.Parse(atResult.QueryResults[2]);
                StopBits2 = int.Parse(atResult.QueryResults[3]);
                PublishRecvLog(title, "get_uart2", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_dhcpen", "plcnet510").ToCmd();
                PublishSendLog(title, "get_dhcpen", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                // Any integer parses and is stored; only 0 makes Write send the static LAN
                // address.
                LanMode = int.Parse(atResult.QueryResults[0]);
                PublishRecvLog(title, "get_dhcpen", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_lanip", "plcnet510").ToCmd();
                PublishSendLog(title, "get_lanip", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                // The LAN address must parse, or the whole read stops with FormatException and
                // get_lanip's receive entry is never logged.
                if (IPAddress.TryParse(atResult.QueryResults[0], out IPAddress lanIP)) {
                    LanIP = lanIP;
                }
                else {
                    throw new FormatException("LAN IP address format is not valid!");
                }

                PublishRecvLog(title, "get_lanip", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_lanmask", "plcnet510").ToCmd();
                PublishSendLog(title, "get_lanmask", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                if (IPAddress.TryParse(atResult.QueryResults[0], out IPAddress lanMask)) {
                    LanMask = lanMask;
                }
                else {
                    throw new FormatException("LAN mask address format is not valid!");
                }

                PublishRecvLog(title, "get_lanmask", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_wann", "plcnet510").ToCmd();
                PublishSendLog(title, "get_wann", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                // The compare is exact and case-sensitive: "DHCP" gives 0, and anything else, for
                // example "STATIC", gives 1.
                WanMode = atResult.QueryResults[0].Equals("DHCP") ? 0 : 1;

                // The WAN fields are optional: a field that does not parse, for example an empty
                // one, leaves the previous value.
                if (IPAddress.TryParse(atResult.QueryResults[1], out IPAddress wanIp)) {
                    WanIP = wanIp;
                }
                if (IPAddress.TryParse(atResult.QueryResults[2], out IPAddress wanMask)) {
                    WanMask = wanMask;
                }
                if (IPAddress.TryParse(atResult.QueryResults[3], out IPAddress wanGW)) {
                    WanGW = wanGW;
                }
                PublishRecvLog(title, "get_wann", atResult, dialogLogEvent);
            }
            {
                // get_dns is the last query; its two fields go to the DNS properties.
                var cmd = ATCmdIndex.Get("get_dns", "plcnet510").ToCmd();
                PublishSendLog(title, "get_dns", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                if (IPAddress.TryParse(atResult.QueryResults[0], out IPAddress dns1)) {
                    WanDNS1 = dns1;
                }
                if (IPAddress.TryParse(atResult.QueryResults[1], out IPAddress dns2)) {
                    WanDNS2 = dns2;
                }
            }
        }

        /// <summary>
        /// Sends the settings in a fixed order through the cloud, each awaited with a five-second
        /// limit, and ends with reboot. If any step throws, the later steps, reboot included, are
        /// not sent.
        /// </summary>
        private async Task WriteCloudDevInfo(IEventBasedLogEvent dialogLogEvent, string title) {
            {
                // Reads the backing fields, which hold the same values as the bound properties.
                // The fifth argument is always the literal "NONE".
                var cmd = ATCmdIndex.Get("set_uart1", "plcnet510")
                    .ToCmd(baudRate1, dataBits1, paritiy1, stopBits1, "NONE");
                PublishSendLog(title, "set_uart1", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.OK);
                PublishRecvLog(title, "set_uart1", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("set_uart2", "plcnet510")
                    .ToCmd(baudRate2, dataBits2, paritiy2, stopBits2, "NONE");
                PublishSendLog(title, "set_uart2", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.OK);
                PublishRecvLog(title, "set_uart2", atResult, dialogLogEvent);
            }
            {
                // lanMode is sent as is, so the 0 or 1 from Read goes back unchanged.
                var cmd = ATCmdIndex.Get("set_dhcpen", "plcnet510").ToCmd(lanMode);
                PublishSendLog(title, "set_dhcpen", cmd, dialogLogEvent);
                // The set commands after the serial ports expect Query, whereas set_uart
                // and reboot accept OK.
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_dhcpen", atResult, dialogLogEvent);
            }
            // Static LAN addressing only. With lanMode 1, set_lanip and set_lanmask are skipped
            // and LanIP/LanMask are not sent.
            if (lanMode == 0) {
                var cmd = ATCmdIndex.Get("set_lanip", "plcnet510").ToCmd(lanIP);
                PublishSendLog(title, "set_lanip", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_lanip", atResult, dialogLogEvent);

                cmd = ATCmdIndex.Get("set_lanmask", "plcnet510").ToCmd(lanMask);
                PublishSendLog(title, "set_lanmask", cmd, dialogLogEvent);
                atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_lanmask", atResult, dialogLogEvent);
            }
            {
                // WanMode 0 maps to "DHCP" and anything else to "STATIC". The address, mask and
                // gateway are passed in both cases and are still null if nothing ever set them.
                var cmd = ATCmdIndex.Get("set_wann", "plcnet510").ToCmd(wanMode == 0 ? "DHCP" : "STATIC",
                    wanIP, wanMask, wanGW);
                PublishSendLog(title, "set_wann", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_wann", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("set_dns", "plcnet510").ToCmd(wanDNS1, wanDNS2);
                PublishSendLog(title, "set_dns", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_dns", atResult, dialogLogEvent);
            }
            {
                // reboot comes last, after every setting step, and expects an OK result.
                var cmd = ATCmdIndex.Get("reboot", "plcnet510").ToCmd();
                PublishSendLog(title, "reboot", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.OK);
                PublishRecvLog(title, "reboot", atResult, dialogLogEvent);
            }
        }

        /// <exception cref="AtResultNotMatchedException"></exception>
        /// <exception cref="FormatException"></exception>
        private async Task ReadLocalDevInfo(IEventBasedLogEvent dialogLogEvent, string title) {
            {
                var cmd = ATCmdIndex.Get("get_uart1", "plcnet510").ToCmd();
                PublishSendLog(title, "get_uart1", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                BaudRate1 = int.Parse(atResult.QueryResults[0]);
                DataBits1 = int.Parse(atResult.QueryResults[1]);
                Paritiy1 = char.Parse(atResult.QueryResults[2]);
                StopBits1 = int.Parse(atResult.QueryResults[3]);
                PublishRecvLog(title, "get_uart1", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_uart2", "plcnet510").ToCmd();
                PublishSendLog(title, "get_uart2", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                BaudRate2 = int.Parse(atResult.QueryResults[0]);
                DataBits2 = int.Parse(atResult.QueryResults[1]);
                Paritiy2 = char.Parse(atResult.QueryResults[2]);
                StopBits2 = int.Parse(atResult.QueryResults[3]);
                PublishRecvLog(title, "get_uart2", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_dhcpen", "plcnet510").ToCmd();
                PublishSendLog(title, "get_dhcpen", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                LanMode = int.Parse(atResult.QueryResults[0]);
                PublishRecvLog(title, "get_dhcpen", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_lanip", "plcnet510").ToCmd();
                PublishSendLog(title, "get_lanip", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                if (IPAddress.TryParse(atResult.QueryResults[0], out IPAddress lanIP)) {
                    LanIP = lanIP;
                }
                else {
                    throw new FormatException("LAN IP address format is not valid!");
                }

                PublishRecvLog(title, "get_lanip", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_lanmask", "plcnet510").ToCmd();
                PublishSendLog(title, "get_lanmask", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                if (IPAddress.TryParse(atResult.QueryResults[0], out IPAddress lanMask)) {
                    LanMask = lanMask;
                }
                else {
                    throw new FormatException("LAN mask address format is not valid!");
                }

                PublishRecvLog(title, "get_lanmask", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_wann", "plcnet510").ToCmd();
                PublishSendLog(title, "get_wann", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                WanMode = atResult.QueryResults[0].Equals("DHCP") ? 0 : 1;

                if (IPAddress.TryParse(atResult.QueryResults[1], out IPAddress wanIp)) {
                    WanIP = wanIp;
                }
                if (IPAddress.TryParse(atResult.QueryResults[2], out IPAddress wanMask)) {
                    WanMask = wanMask;
                }
                if (IPAddress.TryParse(atResult.QueryResults[3], out IPAddress wanGW)) {
                    WanGW = wanGW;
                }
                PublishRecvLog(title, "get_wann", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("get_dns", "plcnet510").ToCmd();
                PublishSendLog(title, "get_dns", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);

                if (IPAddress.TryParse(atResult.QueryResults[0], out IPAddress dns1)) {
                    WanDNS1 = dns1;
                }
                if (IPAddress.TryParse(atResult.QueryResults[1], out IPAddress dns2)) {
                    WanDNS2 = dns2;
                }
            }
        }

        /// <summary>
        /// Same write order, LAN condition and closing reboot as WriteCloudDevInfo, sent through
        /// SendSocketATCmdParse.
        /// </summary>
        private async Task WriteLocalDevInfo(IEventBasedLogEvent dialogLogEvent, string title) {
            {
                var cmd = ATCmdIndex.Get("set_uart1", "plcnet510")
                    .ToCmd(baudRate1, dataBits1, paritiy1, stopBits1, "NONE");
                PublishSendLog(title, "set_uart1", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.OK);
                PublishRecvLog(title, "set_uart1", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("set_uart2", "plcnet510")
                    .ToCmd(baudRate2, dataBits2, paritiy2, stopBits2, "NONE");
                PublishSendLog(title, "set_uart2", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.OK);
                PublishRecvLog(title, "set_uart2", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("set_dhcpen", "plcnet510").ToCmd(lanMode);
                PublishSendLog(title, "set_dhcpen", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_dhcpen", atResult, dialogLogEvent);
            }
            // As in the cloud write, the LAN address and mask are sent only when lanMode is 0.
            if (lanMode == 0) {
                var cmd = ATCmdIndex.Get("set_lanip", "plcnet510").ToCmd(lanIP);
                PublishSendLog(title, "set_lanip", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_lanip", atResult, dialogLogEvent);

                cmd = ATCmdIndex.Get("set_lanmask", "plcnet510").ToCmd(lanMask);
                PublishSendLog(title, "set_lanmask", cmd, dialogLogEvent);
                atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_lanmask", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("set_wann", "plcnet510").ToCmd(wanMode == 0 ? "DHCP" : "STATIC",
                    wanIP, wanMask, wanGW);
                PublishSendLog(title, "set_wann", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_wann", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("set_dns", "plcnet510").ToCmd(wanDNS1, wanDNS2);
                PublishSendLog(title, "set_dns", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_dns", atResult, dialogLogEvent);
            }
            {
                var cmd = ATCmdIndex.Get("reboot", "plcnet510").ToCmd();
                PublishSendLog(title, "reboot", cmd, dialogLogEvent);
                var atResult = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5),
                    encoding, ATCommandResultType.OK);
                PublishRecvLog(title, "reboot", atResult, dialogLogEvent);
            }
        }

        /// <summary>
        /// Both ports start at 9600 baud. The other serial fields start at zero or '\0' until Read
        /// or the bound controls set them.
        /// </summary>
        private int baudRate1 = 9600;
        private int baudRate2 = 9600;
        private char paritiy1;
        private char paritiy2;
        private int dataBits1;
        private int dataBits2;
        private int stopBits1;
        private int stopBits2;
        private int serialTypes1;
        private int serialTypes2;
        /// <summary>
        /// Both modes start at 0, which the Read and Write mappings treat as DHCP for the WAN and
        /// static for the LAN.
        /// </summary>
        private int wanMode = 0;
        private int lanMode = 0;
        /// <summary>
        /// All address fields start null until Read parses a value or the user enters one.
        /// </summary>
        private IPAddress wanIP;
        private IPAddress wanMask;
        private IPAddress wanGW;
        private IPAddress wanDNS1;
        private IPAddress wanDNS2;
        private IPAddress lanIP;
        private IPAddress lanMask;
        private bool serialCrossing = true;
        private string atCommandInput;
        /// <summary>
        /// Static and shared by every instance. UTF-8 is passed to every AT send and every log
        /// entry this class publishes.
        /// </summary>
        private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;

    }
}
