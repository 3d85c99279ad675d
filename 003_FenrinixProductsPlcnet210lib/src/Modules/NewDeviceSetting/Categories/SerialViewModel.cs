/*
 * Reads, edits, checks and writes the two serial-port (UART) settings of the selected device, for
 * a panel bound to this view model. Reading sends five "get" AT commands in one batch, over the
 * cloud for a cloud device or over a local socket for a discovered device, and parses each reply
 * into the bound fields. Writing checks the MTU and interval text first, then sends five "set" AT
 * commands one after another from the same fields. Export reloads the device and copies the fields
 * into a keyed dictionary. Import sets the fields from such a dictionary, then checks and writes
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using Fenrinix.Products.Plcnet210lib.Internals;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using static CyroTo.Exceptions.ThrowHelper;
#pragma warning disable CA1416

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// Panel model for one category of device settings; every operation first asks the application
    /// for the selected device and does nothing (or throws, for export and import) when that call
    /// returns false.
    /// </summary>
    internal class SerialViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        /// <summary>
        /// Sends the AT commands; the constructor rejects null here, but the logger is stored as
        /// given.
        /// </summary>
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;

        public SerialViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }

        /// <summary>
        /// The option arrays are rebuilt on each get, so they serve only as fixed lists for the
        /// pickers.
        /// </summary>
        public Int32[] BaudRates => new[] { 9600, 19200, 38400, 57600, 115200, 187500 };
        public Int32[] DataBits => new[] { 8, 7 };
        /// <summary>
        /// From System.IO.Ports.StopBits (None=0, One=1, Two=2, OnePointFive=3), the filter keeps
        /// only the values 1 and 2 and names them "1" and "2", so One and a half and None are not
        /// offered.
        /// </summary>
        public ComboxItem<Int32>[] StopBits => ((StopBits[])Enum.GetValues(typeof(StopBits))).Where(i => ((Int32)i >= 1 && (Int32)i <= 2)).Select(i => new ComboxItem<Int32>() { Value = (Int32)i, Name = ((Int32)i).ToString() }).ToArray();
        public String[] Parities => new[] { "NONE", "EVEN", "ODD" };
        public String[] SerialTypes => new[] { "RS232", "RS485", "RS422" };

        /// <summary>
        /// Serial 1 device choices: stored value 0 shows "PLC" and 1 shows "HMI"; Serial1_Device
        /// holds that number.
        /// </summary>
        public ComboxItem<Int32>[] Serial1_Devices => new[]
        {
            new ComboxItem<Int32>(){Value=0,Name="PLC"},
            new ComboxItem<Int32>(){Value=1,Name="HMI"}
        };

        private Int32 serial1_Device;
        public Int32 Serial1_Device { get => serial1_Device; set => SetProperty(ref serial1_Device, value); }

        private Int32 baudRate1 = 9600;
        public Int32 BaudRate1 { get => baudRate1; set => SetProperty(ref baudRate1, value); }

        private String paritiy1 = "NONE";
        public String Paritiy1 { get => paritiy1; set => SetProperty(ref paritiy1, value); }

        private Int32 dataBits1 = 8;
        public Int32 DataBits1 { get => dataBits1; set => SetProperty(ref dataBits1, value); }

        private Int32 stopBits1 = 1;
        public Int32 StopBits1 { get => stopBits1; set => SetProperty(ref stopBits1, value); }

        private String serialTypes1 = "NONE";
        public String SerialTypes1 { get => serialTypes1; set => SetProperty(ref serialTypes1, value); }

        private String mtu1 = "1024";
        public String Mtu1 { get => mtu1; set => SetProperty(ref mtu1, value); }

        private String interval1 = "5";
        public String Interval1 { get => interval1; set => SetProperty(ref interval1, value); }

        private Int32 baudRate2 = 9600;
        public Int32 BaudRate2 { get => baudRate2; set => SetProperty(ref baudRate2, value); }

        private String paritiy2 = "NONE";
        public String Paritiy2 { get => paritiy2; set => SetProperty(ref paritiy2, value); }

        private Int32 dataBits2 = 8;
        public Int32 DataBits2 { get => dataBits2; set => SetProperty(ref dataBits2, value); }

        private Int32 stopBits2 = 1;
        public Int32 StopBits2 { get => stopBits2; set => SetProperty(ref stopBits2, value); }

        private String serialTypes2 = "NONE";
        public String SerialTypes2 { get => serialTypes2; set => SetProperty(ref serialTypes2, value); }

        /// <summary>
        /// Serial 2 device is a display string rather than a choice; loading fixes it to "PLC" and
        /// it is never sent to the device.
        /// </summary>
        private String serial2_Device = "------";
        public String Serial2_Device { get => serial2_Device; set => SetProperty(ref serial2_Device, value); }

        private String mtu2 = "1024";
        public String Mtu2 { get => mtu2; set => SetProperty(ref mtu2, value); }

        private String interval2 = "5";
        public String Interval2 { get => interval2; set => SetProperty(ref interval2, value); }

        /// <summary>
        /// Each get creates a new command that wraps Read or Write.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<Object>(Read);
        public ICommand WriteCommand => new AsyncCommand<Object>(Write);

        /// <summary>
        /// Blocks the caller until a full read finishes; the three flags are not consulted.
        /// </summary>
        void ICategoryViewModel.Load(Boolean noClean, Boolean showError, Boolean showProgress)
        {
            Read(default).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Waits one second on a worker thread, then loads the panel; `fin` is marshalled to the UI
        /// thread by the continuation, which runs whether Active completed or faulted.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();

                Active();
            }).ContinueWith(t =>
            {
                Application.Current.Invoke(fin);
            });
        }

        void ICategoryViewModel.Deactivate() { }

        /// <summary>
        /// Central load path shared by Active, Read and Export: clears the panel, then picks the
        /// transport from the device node type.
        /// </summary>
        private void LoadPanel(String _sn, DevTreeNodeType devType, Object tag, Boolean? isOnline)
        {
            // Clearing first means an offline device or an unhandled node type leaves the default
            // values rather than those of a device shown earlier.
            ClearPanel();

            // Only an explicit false stops here; a null online state still goes on to query the
            // device.
            if (isOnline.HasValue && !isOnline.Value)
            {
                return;
            }

            switch (devType)
            {
                case DevTreeNodeType.Device:
                    {
                        // For a cloud node the tag is a Dev, and the local branch below expects a
                        // DiscoveredDevice; any other tag type makes the cast throw.
                        var dev = (Dev)tag;
                        LoadCloudDevInfo(dev.OnlineStatus == 1, _sn!, dev.Mac!);
                    }
                    break;

                case DevTreeNodeType.LocalDevice:
                    {
                        var dev = (DiscoveredDevice)tag;
                        LoadLocalDevInfo(dev.Ver!, _sn!, dev.MAC!);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Resets every field to the same defaults as the field initializers, except the serial
        /// types, which become "RS232" (the first entry of SerialTypes).
        /// </summary>
        private void ClearPanel()
        {
            Serial1_Device = 0;
            BaudRate1 = 9600;
            Paritiy1 = Parities[0];
            DataBits1 = 8;
            StopBits1 = 1;
            SerialTypes1 = SerialTypes[0];
            Mtu1 = "1024";
            Interval1 = "5";
            Serial2_Device = "------";
            BaudRate2 = 9600;
            Paritiy2 = Parities[0];
            DataBits2 = 8;
            StopBits2 = 1;
            SerialTypes2 = SerialTypes[0];
            Mtu2 = "1024";
            Interval2 = "5";
        }

        /// <summary>
        /// Used by the delayed activation; errors thrown while loading go to ShowWhenThrowError
        /// instead of escaping the worker task.
        /// </summary>
        private void Active()
        {
            var b = Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline);
            if (b)
            {
                Application.Current.ShowWhenThrowError(() =>
                {
                    LoadPanel(_sn!, devType, tag, isOnline);
                });
            }
        }

        /// <summary>
        /// Handler for ReadCommand and for Load; the load runs synchronously inside the delegate,
        /// which then returns an already completed task.
        /// </summary>
        private async Task Read(Object? e)
        {
            var b = Application.Current.GetCurrentSelectedDeviceAndCanConnect(
out _, out var _sn, out var devType, out var tag, out var isOnline
);
            if (b)
            {
                await Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(_sn!, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, null, null, null, true, true, false, 1000);
            }
        }

        /// <summary>
        /// Handler for WriteCommand: validation and the five set commands run inside one progress
        /// dialog, and a device known to be offline gets a message box instead.
        /// </summary>
        private async Task Write(Object? e)
        {
            var b = Application.Current.GetCurrentSelectedDeviceAndCanConnect(
out _, out var _sn, out var devType, out var tag, out var isOnline);
            if (b)
            {
                // A null online state counts as online here, matching LoadPanel.
                if (isOnline != false)
                {
                    await Application.Current.ShowProgressDialogTask(async () =>
                    {
                        // Runs before any command is built, so a value that fails a check stops
                        // the write before anything reaches the device.
                        Verify();

                        switch (devType)
                        {
                            case DevTreeNodeType.Device:
                                {
                                    var dev = (Dev)tag;
                                    await WriteCloudDevInfo(_sn!, dev.Mac!);
                                }
                                break;

                            case DevTreeNodeType.LocalDevice:
                                {
                                    var dev = (DiscoveredDevice)tag;
                                    await WriteLocalDevInfo(_sn!, dev.MAC!);
                                }
                                break;

                            default:
                                break;
                        }
                    }, null, ex =>
                    {
                        // Turns the exception into the text that the fourth delegate receives as
                        // errorMessage and logs together with the exception.
                        var s = ExceptionsHelper.GetFriendlyError(ex, 1);
                        return s;
                    }, (ex, errorMessage) =>
                    {
                        logger.Error("Send AT command failed!" + errorMessage, ex, nameof(SerialViewModel));
                    }, true, true, false, 1000);
                }
                else
                {
                    Application.Current.ShowMainWindowsMessageBox((String)Application.Current.FindResourceSafe("Msg_Device_Must_Online"), "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        /// <summary>
        /// Sends all five get commands in one cloud call with a five-second timeout, then takes
        /// each reply by matching it to the command text it answers.
        /// </summary>
        private void LoadCloudDevInfo(Boolean onlineStatus, String sn, String mac)
        {
            String cmdGet_uart1hmi = ATCmdIndex.Get("get_uart1hmi", "plcnet210")!.ToCmd();

            String cmdGet_uart1 = ATCmdIndex.Get("get_uart1", "plcnet210")!.ToCmd();

            String cmdGet_uartft1 = ATCmdIndex.Get("get_uartft1", "plcnet210")!.ToCmd();

            String cmdGet_uart2 = ATCmdIndex.Get("get_uart2", "plcnet210")!.ToCmd();

            String cmdGet_uartft2 = ATCmdIndex.Get("get_uartft2", "plcnet210")!.ToCmd();

            // The async call is waited on synchronously, so this method and every caller of
            // LoadPanel block until the replies arrive or the call fails.
            var respArr = deviceManager.SendCloudA_ATCmds(sn!, TimeSpan.FromSeconds(5), null, cmdGet_uart1hmi, cmdGet_uart1, cmdGet_uartft1, cmdGet_uart2, cmdGet_uartft2).ConfigureAwait(false).GetAwaiter().GetResult();

            // If no reply matches, MatchResult is given a localized "not found" message naming the
            // setting, plus a short label for the command.
            var rpU1HMI = respArr.MatchResult(cmdGet_uart1hmi, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart1hmi"), "get uart1hmi");
            // Int32.Parse throws on text that is not a number, so a malformed reply ends the load
            // partway; fields already set keep their new values.
            Serial1_Device = Int32.Parse(rpU1HMI.QueryResults[0]);

            // The uart reply is positional: baud, data bits, parity, stop bits, serial type. For
            // example, the results "115200", "8", "EVEN", "1", "RS485" set BaudRate1 to 115200,
            // DataBits1 to 8, Paritiy1 to "EVEN", StopBits1 to 1 and SerialTypes1 to "RS485".
            var rpU1 = respArr.MatchResult(cmdGet_uart1, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart1"), "get uart1");
            BaudRate1 = Int32.Parse(rpU1.QueryResults[0]);
            DataBits1 = Int32.Parse(rpU1.QueryResults[1]);
            Paritiy1 = rpU1.QueryResults[2];
            StopBits1 = Int32.Parse(rpU1.QueryResults[3]);
            SerialTypes1 = rpU1.QueryResults[4];

            // Serial 2 is not read from the device; its label is always set to "PLC" after a
            // successful get.
            Serial2_Device = "PLC";

            // The uartft reply holds interval first and MTU second; the set command takes them in
            // the same order.
            var rpUFT1 = respArr.MatchResult(cmdGet_uartft1, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uartft1"), "get uartft1");
            Interval1 = rpUFT1.QueryResults[0];
            Mtu1 = rpUFT1.QueryResults[1];

            var rpU2 = respArr.MatchResult(cmdGet_uart2, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart2"), "get uart2");
            BaudRate2 = Int32.Parse(rpU2.QueryResults[0]);
            DataBits2 = Int32.Parse(rpU2.QueryResults[1]);
            Paritiy2 = rpU2.QueryResults[2];
            StopBits2 = Int32.Parse(rpU2.QueryResults[3]);
            SerialTypes2 = rpU2.QueryResults[4];

            var rpUFT2 = respArr.MatchResult(cmdGet_uartft2, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uartft2"), "get uartft2");
            Interval2 = rpUFT2.QueryResults[0];
            Mtu2 = rpUFT2.QueryResults[1];
        }

        /// <summary>
        /// Same parsing as LoadCloudDevInfo, but the batch goes over the local socket JSON
        /// transport; only the send call differs.
        /// </summary>
        private void LoadLocalDevInfo(String ver, String sn, String mac)
        {
            String cmdGet_uart1hmi = ATCmdIndex.Get("get_uart1hmi", "plcnet210")!.ToCmd();

            String cmdGet_uart1 = ATCmdIndex.Get("get_uart1", "plcnet210")!.ToCmd();

            String cmdGet_uartft1 = ATCmdIndex.Get("get_uartft1", "plcnet210")!.ToCmd();

            String cmdGet_uart2 = ATCmdIndex.Get("get_uart2", "plcnet210")!.ToCmd();

            String cmdGet_uartft2 = ATCmdIndex.Get("get_uartft2", "plcnet210")!.ToCmd();

            var respArr = deviceManager.SendSocketJsonATCmds(sn!, TimeSpan.FromSeconds(5), null, cmdGet_uart1hmi, cmdGet_uart1, cmdGet_uartft1, cmdGet_uart2, cmdGet_uartft2).ConfigureAwait(false).GetAwaiter().GetResult();

            var rpU1HMI = respArr.MatchResult(cmdGet_uart1hmi, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart1hmi"), "get uart1hmi");
            Serial1_Device = Int32.Parse(rpU1HMI.QueryResults[0]);

            var rpU1 = respArr.MatchResult(cmdGet_uart1, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart1"), "get uart1");
            BaudRate1 = Int32.Parse(rpU1.QueryResults[0]);
            DataBits1 = Int32.Parse(rpU1.QueryResults[1]);
            Paritiy1 = rpU1.QueryResults[2];
            StopBits1 = Int32.Parse(rpU1.QueryResults[3]);
            SerialTypes1 = rpU1.QueryResults[4];

            var rpUFT1 = respArr.MatchResult(cmdGet_uartft1, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uartft1"), "get uartft1");
            Interval1 = rpUFT1.QueryResults[0];
            Mtu1 = rpUFT1.QueryResults[1];

            Serial2_Device = "PLC";

            var rpU2 = respArr.MatchResult(cmdGet_uart2, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart2"), "get uart2");
            BaudRate2 = Int32.Parse(rpU2.QueryResults[0]);
            DataBits2 = Int32.Parse(rpU2.QueryResults[1]);
            Paritiy2 = rpU2.QueryResults[2];
            StopBits2 = Int32.Parse(rpU2.QueryResults[3]);
            SerialTypes2 = rpU2.QueryResults[4];

            var rpUFT2 = respArr.MatchResult(cmdGet_uartft2, string.Format((String)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uartft2"), "get uartft2");
            Interval2 = rpUFT2.QueryResults[0];
            Mtu2 = rpUFT2.QueryResults[1];
        }

        /// <summary>
        /// Checks the raw text fields: MTU values against 1-2000 and interval values against
        /// 5-1000, as the localized message for each field states. Baud rate, parity, data bits and
        /// stop bits are not checked here.
        /// </summary>
        private void Verify()
        {
            // The message is built from a localized template filled with the field's localized
            // name and the range text, so it is ready before the check runs.
            CheckInt32(mtu1, string.Format((String)Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer"), (String)Application.Current.FindResourceSafe("Dict_UART1_MTU"), "1-2000"), 1, 2000);
            CheckInt32(interval1, string.Format((String)Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer"), (String)Application.Current.FindResourceSafe("Dict_UART1_Interval"), "5-1000"), 5, 1000);
            CheckInt32(mtu2, string.Format((String)Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer"), (String)Application.Current.FindResourceSafe("Dict_UART2_MTU"), "1-2000"), 1, 2000);
            CheckInt32(interval2, string.Format((String)Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer"), (String)Application.Current.FindResourceSafe("Dict_UART2_Interval"), "5-1000"), 5, 1000);
        }

        /// <summary>
        /// Sends the five set commands one at a time over the cloud, each awaited with a
        /// five-second timeout and UTF-8 encoding. If one send throws, the commands after it are
        /// not sent, so the device may end up with only part of the settings.
        /// </summary>
        private async Task WriteCloudDevInfo(String sn, String mac)
        {
            // Values come from the backing fields, so the caller must have set the properties
            // before this runs.
            String cmdSet_uart1hmi = ATCmdIndex.Get("set_uart1hmi", "plcnet210")!.ToCmd(serial1_Device);
            await deviceManager.SendCloudATCmdParse(sn!, cmdSet_uart1hmi, TimeSpan.FromSeconds(5), encoding);

            // The argument order (baud, data bits, parity, stop bits, type) matches the order in
            // which the get reply is parsed.
            String cmdSet_uart1 = ATCmdIndex.Get("set_uart1", "plcnet210")!.ToCmd(baudRate1, dataBits1, paritiy1, stopBits1, serialTypes1);
            await deviceManager.SendCloudATCmdParse(sn!, cmdSet_uart1, TimeSpan.FromSeconds(5), encoding);

            String cmdSet_uartft1 = ATCmdIndex.Get("set_uartft1", "plcnet210")!.ToCmd(interval1, mtu1);
            await deviceManager.SendCloudATCmdParse(sn!, cmdSet_uartft1, TimeSpan.FromSeconds(5), encoding);

            String cmdSet_uart2 = ATCmdIndex.Get("set_uart2", "plcnet210")!.ToCmd(baudRate2, dataBits2, paritiy2, stopBits2, serialTypes2);
            await deviceManager.SendCloudATCmdParse(sn!, cmdSet_uart2, TimeSpan.FromSeconds(5), encoding);

            String cmdSet_uartft2 = ATCmdIndex.Get("set_uartft2", "plcnet210")!.ToCmd(interval2, mtu2);
            await deviceManager.SendCloudATCmdParse(sn!, cmdSet_uartft2, TimeSpan.FromSeconds(5), encoding);
        }

        /// <summary>
        /// Same sequence as WriteCloudDevInfo over the local socket transport; keep the two command
        /// orders in step.
        /// </summary>
        private async Task WriteLocalDevInfo(String sn, String mac)
        {
            String cmdSet_uart1hmi = ATCmdIndex.Get("set_uart1hmi", "plcnet210")!.ToCmd(serial1_Device);
            await deviceManager.SendSocketJsonATCmdParse(sn!, cmdSet_uart1hmi, TimeSpan.FromSeconds(5), encoding);

            String cmdSet_uart1 = ATCmdIndex.Get("set_uart1", "plcnet210")!.ToCmd(baudRate1, dataBits1, paritiy1, stopBits1, serialTypes1);
            await deviceManager.SendSocketJsonATCmdParse(sn!, cmdSet_uart1, TimeSpan.FromSeconds(5), encoding);

            String cmdSet_uartft1 = ATCmdIndex.Get("set_uartft1", "plcnet210")!.ToCmd(interval1, mtu1);
            await deviceManager.SendSocketJsonATCmdParse(sn!, cmdSet_uartft1, TimeSpan.FromSeconds(5), encoding);

            String cmdSet_uart2 = ATCmdIndex.Get("set_uart2", "plcnet210")!.ToCmd(baudRate2, dataBits2, paritiy2, stopBits2, serialTypes2);
            await deviceManager.SendSocketJsonATCmdParse(sn!, cmdSet_uart2, TimeSpan.FromSeconds(5), encoding);

            String cmdSet_uartft2 = ATCmdIndex.Get("set_uartft2", "plcnet210")!.ToCmd(interval2, mtu2);
            await deviceManager.SendSocketJsonATCmdParse(sn!, cmdSet_uartft2, TimeSpan.FromSeconds(5), encoding);
        }

        /// <summary>
        /// UTF-8 is passed to every set call on both transports.
        /// </summary>
        static readonly Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// Runs on a worker thread: reloads the panel from the device, checks it, and returns
        /// fifteen entries keyed "Serial_" plus the field name, for example "Serial_baudRate1".
        /// Serial 2's device label is not included.
        /// </summary>
        public Task<IDictionary<string, object>> Export()
        {
            return Task.Run<IDictionary<string, object>>(() =>
            {
                var b = Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline);
                if (b)
                {
                    // Because the panel is reloaded first, the dictionary holds the values just
                    // read from the device rather than any edits made in the panel.
                    LoadPanel(_sn!, devType, tag, isOnline);

                    Verify();

                    Dictionary<String, Object> dict = new();

                    dict.Add($"Serial_{nameof(serial1_Device)}", serial1_Device);
                    dict.Add($"Serial_{nameof(baudRate1)}", baudRate1);
                    dict.Add($"Serial_{nameof(dataBits1)}", dataBits1);
                    dict.Add($"Serial_{nameof(paritiy1)}", paritiy1);
                    dict.Add($"Serial_{nameof(stopBits1)}", stopBits1);
                    dict.Add($"Serial_{nameof(serialTypes1)}", serialTypes1);
                    dict.Add($"Serial_{nameof(interval1)}", interval1);
                    dict.Add($"Serial_{nameof(mtu1)}", mtu1);

                    dict.Add($"Serial_{nameof(baudRate2)}", baudRate2);
                    dict.Add($"Serial_{nameof(dataBits2)}", dataBits2);
                    dict.Add($"Serial_{nameof(paritiy2)}", paritiy2);
                    dict.Add($"Serial_{nameof(stopBits2)}", stopBits2);
                    dict.Add($"Serial_{nameof(serialTypes2)}", serialTypes2);
                    dict.Add($"Serial_{nameof(interval2)}", interval2);
                    dict.Add($"Serial_{nameof(mtu2)}", mtu2);

                    return dict;
                }
                else
                {
                    // Thrown when no device is selected or it cannot be connected; the caller sees
                    // it as a faulted task.
                    throw new Exception(Application.Current.FindResourceSafe<String>("Msg_Device_Must_Online"));
                }
            });
        }

        /// <summary>
        /// Reverse of Export: reads the same fifteen keys, checks the values, then writes them to
        /// the device over the transport matching the node type.
        /// </summary>
        public Task Import(IDictionary<string, object> dict)
        {
            return Task.Run(async () =>
            {
                var b = Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out var devType, out var tag, out var isOnline);
                if (b)
                {
                    // Values are set through the properties so that the backing fields, which
                    // Verify and the write methods read, are updated before those calls.
                    dict.GetValueFromSetting<Int32>($"Serial_{nameof(serial1_Device)}", v => Serial1_Device = v);
                    dict.GetValueFromSetting<Int32>($"Serial_{nameof(baudRate1)}", v => BaudRate1 = v);
                    dict.GetValueFromSetting<Int32>($"Serial_{nameof(dataBits1)}", v => DataBits1 = v);
                    dict.GetValueFromSetting<String>($"Serial_{nameof(paritiy1)}", v => Paritiy1 = v);
                    dict.GetValueFromSetting<Int32>($"Serial_{nameof(stopBits1)}", v => StopBits1 = v);
                    dict.GetValueFromSetting<String>($"Serial_{nameof(serialTypes1)}", v => SerialTypes1 = v);
                    dict.GetValueFromSetting<String>($"Serial_{nameof(interval1)}", v => Interval1 = v);
                    dict.GetValueFromSetting<String>($"Serial_{nameof(mtu1)}", v => Mtu1 = v);

                    dict.GetValueFromSetting<Int32>($"Serial_{nameof(baudRate2)}", v => BaudRate2 = v);
                    dict.GetValueFromSetting<Int32>($"Serial_{nameof(dataBits2)}", v => DataBits2 = v);
                    dict.GetValueFromSetting<String>($"Serial_{nameof(paritiy2)}", v => Paritiy2 = v);
                    dict.GetValueFromSetting<Int32>($"Serial_{nameof(stopBits2)}", v => StopBits2 = v);
                    dict.GetValueFromSetting<String>($"Serial_{nameof(serialTypes2)}", v => SerialTypes2 = v);
                    dict.GetValueFromSetting<String>($"Serial_{nameof(interval2)}", v => Interval2 = v);
                    dict.GetValueFromSetting<String>($"Serial_{nameof(mtu2)}", v => Mtu2 = v);

                    // Here a failing check faults the returned task, with no progress dialog or
                    // logging around it.
                    Verify();

                    // Unlike Write, this path does not consult the online state before sending.
                    switch (devType)
                    {
                        case DevTreeNodeType.Device:
                            {
                                var dev = (Dev)tag;
                                await WriteCloudDevInfo(_sn!, dev.Mac!);
                            }
                            break;

                        case DevTreeNodeType.LocalDevice:
                            {
                                var dev = (DiscoveredDevice)tag;
                                await WriteLocalDevInfo(_sn!, dev.MAC!);
                            }
                            break;

                        default:
                            break;
                    }
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe<String>("Msg_Device_Must_Online"));
                }
            });
        }
    }
}
