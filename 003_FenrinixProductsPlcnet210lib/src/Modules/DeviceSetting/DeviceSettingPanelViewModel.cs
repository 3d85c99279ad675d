/*
 * A WPF view model for a device settings panel. It reads and writes the settings of the selected
 * device with AT commands: two serial ports, the LAN mode, LAN address and mask, and the WAN
 * addresses. Commands go over the cloud or over a local socket, depending on the node type of the
 * selected device. Loaded subscribes once to the device and tab selection events, which keep devSn
 * and devType current. Read and Write run a fixed sequence of commands inside a log dialog, either
 * filling the bindable properties from replies or sending them back, and Write ends with a reboot.
 * A free-form command box sends single commands and logs each request and reply to the panel log
 * event.
 */
using Prism.Events;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.Events;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Events;
using CyroTo.UI.Events.Logs;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet210lib.Modules.DeviceSetting
{
    /// <summary>
    /// Marked obsolete, so every reference to this class gets an obsolete warning carrying that
    /// message.
    /// </summary>
    [Obsolete("弃用")]
    public class DeviceSettingPanelViewModel : BaseViewModel
    {
        /// <summary>
        /// Taken from the aggregator once in the constructor; the two selection events are
        /// subscribed in Loaded, and their handlers keep devSn, devid and devType up to date.
        /// </summary>
        private readonly SelectedDeviceChangeEvent selectedDeviceChangeEvent;
        private readonly SelectedTabChangeEvent selectedTabChangeEvent;
        /// <summary>
        /// Only the free-form Send path and the instance log helpers publish here; Read and Write
        /// publish to the dialog's own log event instead.
        /// </summary>
        private readonly Events.InternalReadWriteLogEvent logEvent;
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;

        /// <summary>
        /// Guards the subscriptions in Loaded; Prism adds a new subscription on every Subscribe
        /// call, so without this flag each reload of the view would make the handlers run once more
        /// per event.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// Set true by Loaded and then overwritten by every tab selection, becoming true only when
        /// the selected tab id is 2.
        /// </summary>
        private bool actived;
        
        /// <summary>
        /// Serial number of the selected device, used as the target of every AT command; Send
        /// refuses to run while it is null or empty.
        /// </summary>
        private string devSn;
        private string devid;
        /// <summary>
        /// 设备类型
        /// </summary>
        private DevTreeNodeType devType;

        /// <summary>
        /// Shared by every instance and used for each command, reply and log entry, so requests and
        /// log text are encoded and decoded as UTF-8 throughout.
        /// </summary>
        private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;

        public DeviceSettingPanelViewModel(IEventAggregator eventAggregator, IDeviceManager deviceManager, ISimpleLogger logger)
        {
            // Checked explicitly before use, because GetEvent is called on it in the next lines,
            // while the other two arguments are checked as they are stored.
            if (eventAggregator == null)
                throw new ArgumentNullException(nameof(eventAggregator));
            // Prism returns one shared event instance per event type for an aggregator, so
            // subscriptions made here see publications from anywhere in the application.
            this.selectedDeviceChangeEvent = eventAggregator.GetEvent<SelectedDeviceChangeEvent>();
            this.selectedTabChangeEvent = eventAggregator.GetEvent<SelectedTabChangeEvent>();
            this.logEvent = eventAggregator.GetEvent<Events.InternalReadWriteLogEvent>();
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 视图加载命令
        /// </summary>
        public ICommand LoadedCommand { get { return new AnotherCommandImplementation(Loaded); } }
        /// <summary>
        /// 读取命令
        /// </summary>
        public ICommand ReadCommand { get { return new AnotherCommandImplementation(Read); } }
        /// <summary>
        /// 写入命令
        /// </summary>
        public ICommand WriteCommand { get { return new AnotherCommandImplementation(Write); } }

        #region 属性

        /// <summary>
        /// 支持的波特率
        /// </summary>
        public int[] BaudRates
        {
            get
            {
                // A new array is built on every read of the property; the values are the baud
                // rates offered in the combo box, and BaudRate1 and BaudRate2 hold the chosen one.
                return new int[] { 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
            }
        }

        /// <summary>
        /// 支持的数据位
        /// </summary>
        public int[] DataBits
        {
            get
            {
                // The only data bit choices offered are 8 and 7; a device reply with another value
                // is still stored in DataBits1 or DataBits2 by Read.
                return new int[] { 8, 7 };
            }
        }

        /// <summary>
        /// 支持的停止位
        /// </summary>
        public ComboxItem<int>[] StopBits
        {
            get
            {
                // Keeps the StopBits members from One to Two by numeric value, which leaves One
                // (1) and Two (2), because None is 0 and OnePointFive is 3; Value is that number,
                // Name is the member name.
                return System.IO.Ports.StopBits.GetValues(typeof(System.IO.Ports.StopBits))
                    .Cast<System.IO.Ports.StopBits>()
                    .Where(i => i >= System.IO.Ports.StopBits.One && i <= System.IO.Ports.StopBits.Two)
                    .Select(i => new ComboxItem<int> { Value = (int)i, Name = i.ToString() })
                    .ToArray();
            }
        }

        /// <summary>
        /// 支持的校验类型
        /// </summary>
        public ComboxItem<char>[] Parities
        {
            get
            {
                // Keeps the Parity members from None to Even, which gives None, Odd and Even; each
                // item's Value is the first letter of its name, so the combo box stores 'N', 'O'
                // or 'E' in Paritiy1 or Paritiy2.
                return System.IO.Ports.Parity.GetValues(typeof(System.IO.Ports.Parity))
                    .Cast<System.IO.Ports.Parity>()
                    .Where(i => i >= System.IO.Ports.Parity.None && i <= System.IO.Ports.Parity.Even)
                    .Select(i => new ComboxItem<char> { Value = Enum.GetName(typeof(System.IO.Ports.Parity), i).First(), Name = Enum.GetName(typeof(System.IO.Ports.Parity), i) })
                    .ToArray();
            }
        }

        /// <summary>
        /// 支持的串口类型
        /// </summary>
        public ComboxItem<int>[] SerialTypes
        {
            get
            {
                // The numbers 0, 1 and 2 are what SerialTypes1 and SerialTypes2 hold when an item
                // is chosen.
                return new[]
                {
                    new ComboxItem<int>{ Value=0,Name = "RS232"},
                    new ComboxItem<int>{ Value=1,Name = "RS485"},
                    new ComboxItem<int>{ Value=2,Name = "RS422"},
                };
            }
        }

        /// <summary>
        /// Stays at 9600 until a Read replaces it with the first field of the get_uart1 reply.
        /// </summary>
        private int baudRate1 = 9600;
        /// <summary>
        /// 波特率1
        /// </summary>
        public int BaudRate1
        {
            get { return baudRate1; }
            set { SetProperty(ref baudRate1, value); }
        }

        private int baudRate2 = 9600;
        /// <summary>
        /// 波特率2
        /// </summary>
        public int BaudRate2
        {
            get { return baudRate2; }
            set { SetProperty(ref baudRate2, value); }
        }

        /// <summary>
        /// Holds a single character, either the letter from Parities or the one-character third
        /// field of a get_uart reply; it is '\0' until one of those sets it, and Write sends it
        /// unchanged.
        /// </summary>
        private char paritiy1;
        /// <summary>
        /// 校验位1
        /// </summary>
        public char Paritiy1
        {
            get { return paritiy1; }
            set { SetProperty(ref paritiy1, value); }
        }
        private char paritiy2;
        /// <summary>
        /// 校验位2
        /// </summary>
        public char Paritiy2
        {
            get { return paritiy2; }
            set { SetProperty(ref paritiy2, value); }
        }
        private int dataBits1;
        /// <summary>
        /// 数据位1
        /// </summary>
        public int DataBits1
        {
            get { return dataBits1; }
            set { SetProperty(ref dataBits1, value); }
        }
        private int dataBits2;
        /// <summary>
        /// 数据位2
        /// </summary>
        public int DataBits2
        {
            get { return dataBits2; }
            set { SetProperty(ref dataBits2, value); }
        }

        /// <summary>
        /// Uses the StopBits numbering, 1 for One and 2 for Two, which matches the Value of the
        /// StopBits items; Read fills it straight from the fourth reply field.
        /// </summary>
        private int stopBits1;
        /// <summary>
        /// 停止位1
        /// </summary>
        public int StopBits1
        {
            get { return stopBits1; }
            set { SetProperty(ref stopBits1, value); }
        }
        private int stopBits2;
        /// <summary>
        /// 停止位2
        /// </summary>
        public int StopBits2
        {
            get { return stopBits2; }
            set { SetProperty(ref stopBits2, value); }
        }

        private int serialTypes1;
        /// <summary>
        /// 串口1类型
        /// </summary>
        public int SerialTypes1
        {
            get { return serialTypes1; }
            set { SetProperty(ref serialTypes1, value); }
        }
        private int serialTypes2;
        /// <summary>
        /// 串口2类型
        /// </summary>
        public int SerialTypes2
        {
            get { return serialTypes2; }
            set { SetProperty(ref serialTypes2, value); }
        }

        /// <summary>
        /// Read sets 0 when the first get_wann field is exactly "DHCP" and 1 for any other text;
        /// Write turns 0 back into "DHCP" and every other value into "STATIC".
        /// </summary>
        private int wanMode;
        /// <summary>
        /// 广域网模式
        /// </summary>
        public int WanMode
        {
            get { return wanMode; }
            set { SetProperty(ref wanMode, value); }
        }

        /// <summary>
        /// Starts at 0, so a Write before any Read takes the branch that also sends the LAN IP and
        /// mask.
        /// </summary>
        private int lanMode;
        /// <summary>
        /// 局域网模式
        /// </summary>
        public int LanMode
        {
            get { return lanMode; }
            set { SetProperty(ref lanMode, value); }
        }

        /// <summary>
        /// The WAN addresses start as null; Read replaces each one only when its reply field parses
        /// as an IP address, and otherwise the previous value stays.
        /// </summary>
        private IPAddress wanIP;
        /// <summary>
        /// 广域网IP
        /// </summary>
        public IPAddress WanIP
        {
            get { return wanIP; }
            set { SetProperty(ref wanIP, value); }
        }
        private IPAddress wanMask;
        /// <summary>
        /// 广域网掩码
        /// </summary>
        public IPAddress WanMask
        {
            get { return wanMask; }
            set { SetProperty(ref wanMask, value); }
        }
        private IPAddress wanGW;
        /// <summary>
        /// 广域网网关
        /// </summary>
        public IPAddress WanGW
        {
            get { return wanGW; }
            set { SetProperty(ref wanGW, value); }
        }
        private IPAddress wanDNS1;
        /// <summary>
        /// 广域网DNS1
        /// </summary>
        public IPAddress WanDNS1
        {
            get { return wanDNS1; }
            set { SetProperty(ref wanDNS1, value); }
        }
        private IPAddress wanDNS2;
        /// <summary>
        /// 广域网DNS2
        /// </summary>
        public IPAddress WanDNS2
        {
            get { return wanDNS2; }
            set { SetProperty(ref wanDNS2, value); }
        }

        /// <summary>
        /// Unlike the WAN addresses, Read throws FormatException when the LAN IP or mask reply does
        /// not parse, which stops the rest of the read sequence.
        /// </summary>
        private IPAddress lanIP;
        /// <summary>
        /// 局域网IP
        /// </summary>
        public IPAddress LanIP
        {
            get { return lanIP; }
            set { SetProperty(ref lanIP, value); }
        }
        private IPAddress lanMask;
        /// <summary>
        /// 局域网掩码
        /// </summary>
        public IPAddress LanMask
        {
            get { return lanMask; }
            set { SetProperty(ref lanMask, value); }
        }

        public bool SerialCrossing
        {
            get { return serialCrossing; }
            set { SetProperty(ref serialCrossing, value); }
        }
        /// <summary>
        /// Starts true; in the code shown, only the binding reads or changes it.
        /// </summary>
        private bool serialCrossing = true;


        public string AtCommandInput
        {
            get { return atCommandInput; }
            set { SetProperty(ref atCommandInput, value); }
        }
        /// <summary>
        /// Raw text of the free-form command; Send appends the line ending itself, so the text
        /// needs none.
        /// </summary>
        private string atCommandInput;

        /// <summary>
        /// 发送AT命令的命令
        /// </summary>
        public ICommand SendCommand => new AnotherCommandImplementation(Send);
        /// <summary>
        /// Bound to a key event: the handler expects the key event arguments as the command
        /// parameter and sends only on Enter.
        /// </summary>
        public ICommand EnterSendCommand => new AnotherCommandImplementation(EnterSend);
        #endregion

        /// <summary>
        /// Runs each time the view loads, marking the panel active, subscribing once, and then
        /// reading back the device that is already selected.
        /// </summary>
        private void Loaded(object sender)
        {
            this.actived = true;
            if (first)
            {
                // Both handlers run on a background thread, so devSn and devType can change while
                // a Read, Write or Send is running.
                this.selectedDeviceChangeEvent.Subscribe(OnSelectedDevice, ThreadOption.BackgroundThread);
                this.selectedTabChangeEvent.Subscribe(OnTabSelected, ThreadOption.BackgroundThread);
                first = false;
            }
            // Takes the serial number and node type of the current selection, so a device chosen
            // before this view subscribed is still known.
            System.Windows.Application.Current.GetCurrentSelectedDevice(out _, out this.devSn, out this.devType, out _);
            if (!string.IsNullOrEmpty(devSn))
            {
                System.Windows.Application.Current.GetCurrentSelectedDevice(out _, out _, out _, out _);
            }
            
        }

        /// <summary>
        /// A repeat event with the same serial and type is ignored; any other change replaces the
        /// id, serial and type together.
        /// </summary>
        private void OnSelectedDevice(SelectedDeviceChangeEventArgs e)
        {
            if (e.Sn.Equals(this.devSn) && this.devType == e.DeviceType)
                return;
            this.devid = e.DevId;
            this.devSn = e.Sn;
            this.devType = e.DeviceType;
        }

        private void OnTabSelected(SelectedTabChangeEventArgs e)
        {
            this.actived = e.Id == 2;
        }

        /// <summary>
        /// Read and Write both pass the type as it is when the command starts; ReadCore and
        /// WriteCore pick the log title from it.
        /// </summary>
        private void Read(object e)
        {
            ReadCore(this.devType);
        }

        private void Write(object sender)
        {
            WriteCore(this.devType);
        }

        /// <summary>
        /// Async void, so the callers do not wait for it; every failure after the input checks is
        /// caught here, logged to the panel and written to the logger.
        /// </summary>
        private async void Send(object e)
        {
            // With no device selected, shows the localized "not selected" message box and sends
            // nothing.
            if (string.IsNullOrEmpty(devSn))
            {
                System.Windows.Application.Current.ShowMainWindowsMessageBox(System.Windows.Application.Current.FindResourceSafe("Msg_Not_Select_Device") as string, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                return;
            }
            // Empty input is ignored without a message.
            if(string.IsNullOrEmpty(atCommandInput))
            {
                return;
            }
            // The command is sent with CR LF appended; for example, the input "AT" is sent as
            // "AT\r\n".
            var cmd = atCommandInput + "\r\n";
            string title = null;
            // The log title is "Cloud" for Device, "Local" for LocalDevice, and otherwise the enum
            // member name.
            switch (devType)
            {
                case DevTreeNodeType.Device:
                    title = "Cloud";
                    break;
                case DevTreeNodeType.LocalDevice:
                    title = "Local";
                    break;
                default:
                    title = System.Enum.GetName(typeof(DevTreeNodeType), devType);
                    break;
            }
            try
            {
                // The send entry is published before the request, so it is logged even when the
                // request then times out or fails.
                PublishSendLog(title, atCommandInput, cmd);
                switch (devType)
                {
                    case DevTreeNodeType.Device:
                        // Waits up to five seconds and accepts OK, ERR and Query replies; the
                        // parsed result is then logged as received.
                        var resultCloud = await deviceManager.SendCloudATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK | ATCommandResultType.ERR | ATCommandResultType.Query);
                        PublishRecvLog(title, atCommandInput, resultCloud);
                        break;
                    case DevTreeNodeType.LocalDevice:
                        var resultLocal = await deviceManager.SendSocketATCmdParse(devSn, cmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK | ATCommandResultType.ERR | ATCommandResultType.Query);
                        PublishRecvLog(title, atCommandInput, resultLocal);
                        break;
                    default:
                        // Any other node type ends here, after the send entry has already been
                        // logged and without anything being sent.
                        return;
                }
            }
            catch (TaskCanceledException ex)
            {
                // A cancelled task is logged as a timeout with direction Send and no raw data, and
                // the escaped command is written to the logger.
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send, "error", "timeout", "", encoding, TraceType.Information, false));
                logger.Error("Send AT command timeout! " + cmd.ReplaceToEscapes(), ex, nameof(DeviceSettingPanelViewModel));
            }
            catch (AtResultNotMatchedException ex)
            {
                // For an unmatched reply, the raw text from the exception is logged with direction
                // Recv, so the panel shows what actually came back.
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, "error", "matcherror", ex.RawResult, encoding, TraceType.Information, true));
                logger.Error("Send AT command timeout! " + cmd.ReplaceToEscapes(), ex, nameof(DeviceSettingPanelViewModel));
            }
            catch (Exception ex)
            {
                // Any other failure shows the exception message as an outgoing error entry.
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send, "error", ex.Message, "", encoding, TraceType.Information, false));
                logger.Error("Send AT command failed! " + cmd.ReplaceToEscapes(), ex, nameof(DeviceSettingPanelViewModel));
            }
        }

        private void EnterSend(object e)
        {
            // Expects KeyEventArgs as its parameter: any other type throws InvalidCastException,
            // and null throws NullReferenceException when the key is read.
            if (((System.Windows.Input.KeyEventArgs)e).Key == System.Windows.Input.Key.Enter)
            {
                // Called without awaiting, so the key handler returns before the command
                // completes.
                Send(null);
            }
        }

        /// <summary>
        /// Picks the title from the passed type and returns before any dialog opens when the type
        /// is neither Device nor LocalDevice.
        /// </summary>
        private async void ReadCore(DevTreeNodeType deviceType)
        {
            string title = null;
            switch (deviceType)
            {
                case DevTreeNodeType.Device:
                    title = "Cloud";
                    break;
                case DevTreeNodeType.LocalDevice:
                    title = "Local";
                    break;
                default:
                    return;
            }
            // Runs the read inside a log dialog titled "Read"; the first lambda does the work, the
            // third maps an exception to the text shown, and the fourth gets that text for the
            // logger.
            await System.Windows.Application.Current.ShowEventBasedLogDialogTask("Read", async dialogLogEvent =>
            {
                // The field devType is read again here, when the dialog runs the work, so it can
                // differ from the type that chose the title.
                switch (devType)
                {
                    case DevTreeNodeType.Device:
                        await ReadCloudDevInfo(dialogLogEvent, title);
                        break;
                    case DevTreeNodeType.LocalDevice:
                        await ReadLocalDevInfo(dialogLogEvent, title);
                        break;
                    default:
                        // Reached only if devType changed to an unsupported type after the title
                        // was chosen.
                        throw new NotSupportedException($"No device type with the value of {devType}!");
                }
            }, null, (dialogLogEvent, ex) =>
            {
                // Each exception type is turned into a dialog log entry and a message string, and
                // the checks run in order, so an unmatched-result exception never reaches the type
                // check.
                if (ex is AtResultNotMatchedException matchEx)
                {
                    dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, "error", "not match", matchEx.RawResult, encoding, TraceType.Information, true));
                    return System.Windows.Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error") as string;
                }
                else if(ex is AtResultTypeMatchException invalidEx)
                {
                    dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, "error", "invalid", invalidEx.RawResult, encoding, TraceType.Information, true));
                    // The localized template is filled with the command name as argument 0 and the
                    // received result type as argument 1.
                    return string.Format(System.Windows.Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid") as string, invalidEx.ATCommandResult.CmdName, invalidEx.ATCommandResult.Type);
                }
                else
                {
                    // Any other exception is logged under the Cloud or Local title, and its
                    // message becomes the dialog text.
                    dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send, title, ex.Message, "", encoding, TraceType.Information, false));
                    return ex.Message;
                }
            }, (dialogLogEvent, ex, errorMessage) =>
            {
                // Writes the message produced by the previous lambda to the logger together with
                // the exception.
                logger.Error("Send AT command failed!" + errorMessage, ex, nameof(DeviceSettingPanelViewModel));
            });
        }

        /// <summary>
        /// Same shape as ReadCore; the inner switch has no default, so if devType changes to
        /// another type before the work runs, the dialog completes without sending any command.
        /// </summary>
        private async void WriteCore(DevTreeNodeType deviceType)
        {
            string title = null;
            switch (deviceType)
            {
                case DevTreeNodeType.Device:
                    title = "Cloud";
                    break;
                case DevTreeNodeType.LocalDevice:
                    title = "Local";
                    break;
                default:
                    return;
            }
            await System.Windows.Application.Current.ShowEventBasedLogDialogTask("Write", async dialogLogEvent =>
            {
                switch (devType)
                {
                    case DevTreeNodeType.Device:
                        await WriteCloudDevInfo(dialogLogEvent, title);
                        break;
                    case DevTreeNodeType.LocalDevice:
                        await WriteLocalDevInfo(dialogLogEvent, title);
                        break;
                }
            }, null, (dialogLogEvent, ex) =>
            {
                if (ex is AtResultNotMatchedException matchEx)
                {
                    dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, "error", "not match", matchEx.RawResult, encoding, TraceType.Information, true));
                    return System.Windows.Application.Current.FindResourceSafe("Msg_AT_Command_Result_Match_Error") as string;
                }
                else if (ex is AtResultTypeMatchException invalidEx)
                {
                    dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, "error", "invalid", invalidEx.RawResult, encoding, TraceType.Information, true));
                    return string.Format(System.Windows.Application.Current.FindResourceSafe("Msg_AT_Command_Result_Type_Invalid") as string, invalidEx.ATCommandResult.CmdName, invalidEx.ATCommandResult.Type);
                }
                else
                {
                    dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send, title, ex.Message, "", encoding, TraceType.Information, false));
                    return ex.Message;
                }
            }, (otherException, ex, errorMessage) =>
            {
                logger.Error("Send AT command failed!" + errorMessage, ex, nameof(DeviceSettingPanelViewModel));
            });
        }

        /// <summary>
        /// The instance overloads publish to the panel's logEvent for Send; the static overloads
        /// take the dialog's log event for Read and Write.
        /// </summary>
        private void PublishSendLog(string title, string message, string cmd)
        {
            logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send, title, message, cmd, encoding, TraceType.Debug, true));
        }
        /// <summary>
        /// Static because it touches only the static encoding and the passed event.
        /// </summary>
        private static void PublishSendLog(string title, string message, string cmd, IEventBasedLogEvent dialogLogEvent)
        {
            dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Send, title, message, cmd, encoding, TraceType.Debug, true));
        }

        /// <summary>
        /// HasFlag is true only when every bit of the result type lies within OK or Query: an OK or
        /// Query reply is logged at Debug with the command name, while an ERR reply is logged at
        /// Information as, for example, "set_uart1 error [message]", with the raw reply attached.
        /// </summary>
        private void PublishRecvLog(string title, string cmdName, ATCommandResult atResult)
        {
            if ((ATCommandResultType.OK | ATCommandResultType.Query).HasFlag(atResult.Type))
            {
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, title, cmdName, atResult.Raw, encoding, TraceType.Debug, true));
            }
            else
            {
                logEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, title, cmdName + " error [" + atResult.ErrorMessage + "]", atResult.Raw, encoding, TraceType.Information, true));
            }
        }

        /// <summary>
        /// Same classification as the instance overload, published to the dialog's log event
        /// instead.
        /// </summary>
        private static void PublishRecvLog(string title, string cmdName, ATCommandResult atResult, IEventBasedLogEvent dialogLogEvent)
        {
            if ((ATCommandResultType.OK | ATCommandResultType.Query).HasFlag(atResult.Type))
            {
                dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, title, cmdName, atResult.Raw, encoding, TraceType.Debug, true));
            }
            else
            {
                dialogLogEvent.Publish(new RecvSendedLogEventArgs(DeviceSettingPanel.LogEventId, MessageDirection.Recv, title, cmdName + " error [" + atResult.ErrorMessage + "]", atResult.Raw, encoding, TraceType.Information, true));
            }
        }

        /// <summary>
        /// Queries the device over the cloud in a fixed order: serial port 1, serial port 2, DHCP
        /// flag, LAN IP, LAN mask, WAN settings, then DNS. Each await must finish before the next
        /// command is sent, and the first exception stops the sequence, leaving properties set by
        /// earlier steps updated and later ones unchanged.
        /// </summary>
        private async Task ReadCloudDevInfo(IEventBasedLogEvent dialogLogEvent, string title)
        {
            // The template is looked up by command name in the plcnet210 table and rendered
            // without arguments.
            var atCmd = ATCmdIndex.Get("get_uart1", "plcnet210").ToCmd();
            PublishSendLog(title, "get_uart1", atCmd, dialogLogEvent);
            // Only a Query result is accepted here, since the reply must carry the fields that are
            // parsed next.
            var uart1ARepuslt = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            // Expects at least four fields in the order baud, data bits, parity, stop bits. For
            // example, "9600", "8", "N", "1" gives 9600, 8, 'N' and 1. A non-numeric field throws
            // FormatException, and so does a parity field that is not exactly one character.
            BaudRate1 = int.Parse(uart1ARepuslt.QueryResults[0]); DataBits1 = int.Parse(uart1ARepuslt.QueryResults[1]); Paritiy1 = char.Parse(uart1ARepuslt.QueryResults[2]); StopBits1 = int.Parse(uart1ARepuslt.QueryResults[3]);
            // The receive entry is logged only after parsing succeeds, so a bad reply shows its
            // send entry without a matching receive entry.
            PublishRecvLog(title, "get_uart1", uart1ARepuslt, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_uart2", "plcnet210").ToCmd();
            PublishSendLog(title, "get_uart2", atCmd, dialogLogEvent);
            var uart2Result = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            BaudRate2 = int.Parse(uart2Result.QueryResults[0]); DataBits2 = int.Parse(uart2Result.QueryResults[1]); Paritiy2 = char.Parse(uart2Result.QueryResults[2]); StopBits2 = int.Parse(uart2Result.QueryResults[3]);
            PublishRecvLog(title, "get_uart2", uart2Result, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_dhcpen", "plcnet210").ToCmd();
            PublishSendLog(title, "get_dhcpen", atCmd, dialogLogEvent);
            var lanDhcpenResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            // LanMode is the device flag as read, 0 static and 1 DHCP. Write sends it back as it is,
            // and sends LAN IP and mask only when LanMode is 0.
            LanMode = int.Parse(lanDhcpenResult.QueryResults[0]);
            PublishRecvLog(title, "get_dhcpen", lanDhcpenResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_lanip", "plcnet210").ToCmd();
            PublishSendLog(title, "get_lanip", atCmd, dialogLogEvent);
            var lanIPResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            // The LAN IP must parse, or the read stops here with FormatException, which the dialog
            // shows through its last error branch.
            if (IPAddress.TryParse(lanIPResult.QueryResults[0], out var result1))
            {
                LanIP = result1;
            }
            else
            {
                throw new FormatException("LAN IP address format is not valid!");
            }
            PublishRecvLog(title, "get_lanip", lanIPResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_lanmask", "plcnet210").ToCmd();
            PublishSendLog(title, "get_lanmask", atCmd, dialogLogEvent);
            var lanMaskResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            if (IPAddress.TryParse(lanMaskResult.QueryResults[0], out var result2))
            {
                LanMask = result2;
            }
            else
            {
                throw new FormatException("LAN mask address format is not valid!");
            }
            PublishRecvLog(title, "get_lanmask", lanMaskResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_wann", "plcnet210").ToCmd();
            PublishSendLog(title, "get_wann", atCmd, dialogLogEvent);
            var wanResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            // The comparison is exact and case-sensitive: "DHCP" gives 0, while "dhcp" or "STATIC"
            // gives 1.
            WanMode = wanResult.QueryResults[0].Equals("DHCP") ? 0 : 1;
            // Fields 1 to 3 are the WAN IP, mask and gateway; a field that does not parse leaves
            // the old property value in place.
            if (IPAddress.TryParse(wanResult.QueryResults[1], out var result3)) {
                WanIP = result3;
            }
            if (IPAddress.TryParse(wanResult.QueryResults[2], out var result4))
            {
                WanMask = result4;
            }
            if (IPAddress.TryParse(wanResult.QueryResults[3], out var result5))
            {
                WanGW = result5;
            }
            PublishRecvLog(title, "get_wann", wanResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_dns", "plcnet210").ToCmd();
            PublishSendLog(title, "get_dns", atCmd, dialogLogEvent);
            var dnsResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            // The two DNS fields follow the same lenient rule as the WAN addresses.
            if (IPAddress.TryParse(dnsResult.QueryResults[0], out var result6))
            {
                WanDNS1 = result6;
            }
            if (IPAddress.TryParse(dnsResult.QueryResults[1], out var result7))
            {
                WanDNS2 = result7;
            }
        }

        /// <summary>
        /// Sends the current property values over the cloud in a fixed order: serial ports, DHCP
        /// flag, LAN address and mask when static, WAN settings, DNS, and finally reboot. Each step
        /// waits for its reply, and the first failure stops the sequence, so commands sent earlier
        /// have already been applied to the device.
        /// </summary>
        private async Task WriteCloudDevInfo(IEventBasedLogEvent dialogLogEvent, string title)
        {
            // Arguments go in the same order Read parses them, baud, data bits, parity and stop
            // bits, followed by the fixed text "NONE".
            var atCmd = ATCmdIndex.Get("set_uart1", "plcnet210").ToCmd(BaudRate1, DataBits1, Paritiy1, StopBits1, "NONE");
            PublishSendLog(title, "set_uart1", atCmd, dialogLogEvent);
            // The serial commands accept OK, ERR or Query replies, while the later set commands
            // pass Query alone.
            var uart1Result = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK | ATCommandResultType.ERR | ATCommandResultType.Query);
            PublishRecvLog(title, "set_uart1", uart1Result, dialogLogEvent);

            atCmd = ATCmdIndex.Get("set_uart2", "plcnet210").ToCmd(BaudRate2, DataBits2, Paritiy2, StopBits2, "NONE");
            PublishSendLog(title, "set_uart2", atCmd, dialogLogEvent);
            var uart2Result = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK | ATCommandResultType.ERR | ATCommandResultType.Query);
            PublishRecvLog(title, "set_uart2", uart2Result, dialogLogEvent);

            // The raw value read by get_dhcpen is sent back here unchanged.
            atCmd = ATCmdIndex.Get("set_dhcpen", "plcnet210").ToCmd(lanMode);
            PublishSendLog(title, "set_dhcpen", atCmd, dialogLogEvent);
            var lanDhcpenResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            PublishRecvLog(title, "set_dhcpen", lanDhcpenResult, dialogLogEvent);

            if (lanMode == 0)
            {
                atCmd = ATCmdIndex.Get("set_lanip", "plcnet210").ToCmd(lanIP);
                PublishSendLog(title, "set_lanip", atCmd, dialogLogEvent);
                var lanIpResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_lanip", lanIpResult, dialogLogEvent);

                atCmd = ATCmdIndex.Get("set_lanmask", "plcnet210").ToCmd(lanMask);
                PublishSendLog(title, "set_lanmask", atCmd, dialogLogEvent);
                var lanMaskResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_lanmask", lanMaskResult, dialogLogEvent);
            }

            // The WAN IP, mask and gateway are sent whatever the mode, including the null values
            // they hold before any successful Read.
            atCmd = ATCmdIndex.Get("set_wann", "plcnet210").ToCmd(wanMode == 0 ? "DHCP" : "STATIC", wanIP, wanMask, wanGW);
            PublishSendLog(title, "set_wann", atCmd, dialogLogEvent);
            var wanResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            PublishRecvLog(title, "set_wann", wanResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("set_dns", "plcnet210").ToCmd(wanDNS1, wanDNS2);
            PublishSendLog(title, "set_dns", atCmd, dialogLogEvent);
            var dnsResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            PublishRecvLog(title, "set_dns", dnsResult, dialogLogEvent);

            // The reboot is sent only after every setting command has returned a result.
            atCmd = ATCmdIndex.Get("reboot", "plcnet210").ToCmd();
            PublishSendLog(title, "reboot", atCmd, dialogLogEvent);
            var rebootResult = await deviceManager.SendCloudATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK | ATCommandResultType.ERR | ATCommandResultType.Query);
            PublishRecvLog(title, "reboot", rebootResult, dialogLogEvent);
        }

        /// <summary>
        /// Mirrors ReadCloudDevInfo command for command, but over the local socket, with the same
        /// parsing rules, order and stop on the first failure.
        /// </summary>
        private async Task ReadLocalDevInfo(IEventBasedLogEvent dialogLogEvent, string title)
        {
            var atCmd = ATCmdIndex.Get("get_uart1", "plcnet210").ToCmd();
            PublishSendLog(title, "get_uart1", atCmd, dialogLogEvent);
            // The socket path takes the same arguments as the cloud path: serial number, command,
            // five second timeout, encoding and accepted result types.
            var uart1ARepuslt = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            BaudRate1 = int.Parse(uart1ARepuslt.QueryResults[0]); DataBits1 = int.Parse(uart1ARepuslt.QueryResults[1]); Paritiy1 = char.Parse(uart1ARepuslt.QueryResults[2]); StopBits1 = int.Parse(uart1ARepuslt.QueryResults[3]);
            PublishRecvLog(title, "get_uart1", uart1ARepuslt, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_uart2", "plcnet210").ToCmd();
            PublishSendLog(title, "get_uart2", atCmd, dialogLogEvent);
            var uart2Result = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            BaudRate2 = int.Parse(uart2Result.QueryResults[0]); DataBits2 = int.Parse(uart2Result.QueryResults[1]); Paritiy2 = char.Parse(uart2Result.QueryResults[2]); StopBits2 = int.Parse(uart2Result.QueryResults[3]);
            PublishRecvLog(title, "get_uart2", uart2Result, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_dhcpen", "plcnet210").ToCmd();
            PublishSendLog(title, "get_dhcpen", atCmd, dialogLogEvent);
            var lanDhcpenResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            // Stores the same raw DHCP flag as the cloud read, so Write behaves the same for both
            // connection types.
            LanMode = int.Parse(lanDhcpenResult.QueryResults[0]);
            PublishRecvLog(title, "get_dhcpen", lanDhcpenResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_lanip", "plcnet210").ToCmd();
            PublishSendLog(title, "get_lanip", atCmd, dialogLogEvent);
            var lanIPResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            // Same strict rule as the cloud read: a LAN IP that does not parse ends the read.
            if (IPAddress.TryParse(lanIPResult.QueryResults[0], out var result1))
            {
                LanIP = result1;
            }
            else
            {
                throw new FormatException("LAN IP address format is not valid!");
            }
            PublishRecvLog(title, "get_lanip", lanIPResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_lanmask", "plcnet210").ToCmd();
            PublishSendLog(title, "get_lanmask", atCmd, dialogLogEvent);
            var lanMaskResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            if (IPAddress.TryParse(lanMaskResult.QueryResults[0], out var result2))
            {
                LanMask = result2;
            }
            else
            {
                throw new FormatException("LAN mask address format is not valid!");
            }
            PublishRecvLog(title, "get_lanmask", lanMaskResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_wann", "plcnet210").ToCmd();
            PublishSendLog(title, "get_wann", atCmd, dialogLogEvent);
            var wanResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            // Same exact, case-sensitive "DHCP" test as the cloud read.
            WanMode = wanResult.QueryResults[0].Equals("DHCP") ? 0 : 1;
            if (IPAddress.TryParse(wanResult.QueryResults[1], out var result3))
            {
                WanIP = result3;
            }
            if (IPAddress.TryParse(wanResult.QueryResults[2], out var result4))
            {
                WanMask = result4;
            }
            if (IPAddress.TryParse(wanResult.QueryResults[3], out var result5))
            {
                WanGW = result5;
            }
            PublishRecvLog(title, "get_wann", wanResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("get_dns", "plcnet210").ToCmd();
            PublishSendLog(title, "get_dns", atCmd, dialogLogEvent);
            var dnsResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            if (IPAddress.TryParse(dnsResult.QueryResults[0], out var result6))
            {
                WanDNS1 = result6;
            }
            if (IPAddress.TryParse(dnsResult.QueryResults[1], out var result7))
            {
                WanDNS2 = result7;
            }
        }

        /// <summary>
        /// Mirrors WriteCloudDevInfo over the local socket, with the same command order, the LAN
        /// address step skipped unless lanMode is 0, and the reboot last.
        /// </summary>
        private async Task WriteLocalDevInfo(IEventBasedLogEvent dialogLogEvent, string title)
        {
            var atCmd = ATCmdIndex.Get("set_uart1", "plcnet210").ToCmd(BaudRate1, DataBits1, Paritiy1, StopBits1, "NONE");
            PublishSendLog(title, "set_uart1", atCmd, dialogLogEvent);
            var uart1Result = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK | ATCommandResultType.ERR | ATCommandResultType.Query);
            PublishRecvLog(title, "set_uart1", uart1Result, dialogLogEvent);

            atCmd = ATCmdIndex.Get("set_uart2", "plcnet210").ToCmd(BaudRate2, DataBits2, Paritiy2, StopBits2, "NONE");
            PublishSendLog(title, "set_uart2", atCmd, dialogLogEvent);
            var uart2Result = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK | ATCommandResultType.ERR | ATCommandResultType.Query);
            PublishRecvLog(title, "set_uart2", uart2Result, dialogLogEvent);

            atCmd = ATCmdIndex.Get("set_dhcpen", "plcnet210").ToCmd(lanMode);
            PublishSendLog(title, "set_dhcpen", atCmd, dialogLogEvent);
            var lanDhcpenResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            PublishRecvLog(title, "set_dhcpen", lanDhcpenResult, dialogLogEvent);

            // Same condition as the cloud write, reading the field directly rather than the
            // property; both hold the same value.
            if (lanMode == 0)
            {
                atCmd = ATCmdIndex.Get("set_lanip", "plcnet210").ToCmd(lanIP);
                PublishSendLog(title, "set_lanip", atCmd, dialogLogEvent);
                var lanIpResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_lanip", lanIpResult, dialogLogEvent);

                atCmd = ATCmdIndex.Get("set_lanmask", "plcnet210").ToCmd(lanMask);
                PublishSendLog(title, "set_lanmask", atCmd, dialogLogEvent);
                var lanMaskResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
                PublishRecvLog(title, "set_lanmask", lanMaskResult, dialogLogEvent);
            }

            atCmd = ATCmdIndex.Get("set_wann", "plcnet210").ToCmd(wanMode == 0 ? "DHCP" : "STATIC", wanIP, wanMask, wanGW);
            PublishSendLog(title, "set_wann", atCmd, dialogLogEvent);
            var wanResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            PublishRecvLog(title, "set_wann", wanResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("set_dns", "plcnet210").ToCmd(wanDNS1, wanDNS2);
            PublishSendLog(title, "set_dns", atCmd, dialogLogEvent);
            var dnsResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.Query);
            PublishRecvLog(title, "set_dns", dnsResult, dialogLogEvent);

            atCmd = ATCmdIndex.Get("reboot", "plcnet210").ToCmd();
            PublishSendLog(title, "reboot", atCmd, dialogLogEvent);
            // As on the cloud path, the reboot accepts OK, ERR or Query, and an ERR reply is
            // logged at Information with its error message.
            var rebootResult = await deviceManager.SendSocketATCmdParse(devSn, atCmd, TimeSpan.FromSeconds(5), encoding, ATCommandResultType.OK | ATCommandResultType.ERR | ATCommandResultType.Query);
            PublishRecvLog(title, "reboot", rebootResult, dialogLogEvent);
        }
    }
}
