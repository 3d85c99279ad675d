/*
 * Lets a user view and edit the settings of two serial ports on a device, read them from the
 * device, and write them back. Settings are read with five AT query commands and written with five
 * AT set commands. Whether they go over the cloud or over a local socket depends on the type of
 * the selected device-tree node. Every entry path (Read, Active, Load, Export) goes through
 * LoadPanel, which clears the fields and then fills them from the device. Write and Import run
 * Verify first and then one of the two write methods. The same backing fields feed the bindings,
 * the write commands and the export dictionary, so whatever was loaded or imported last is what
 * gets sent.
 */
using AsyncAwaitBestPractices.MVVM;
using Fenrinix.Products.Plcnet510lib.Internals;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models;
using APIResult = CyroTo.Models.APIResult;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Abstractions;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// Serves as a settings category page through ICategoryViewModel (Load, Active, Deactivate) and
    /// as a source and target for settings files through IExportable (Export, Import).
    /// </summary>
    class SerialViewModel : BaseViewModel, ICategoryViewModel, IExportable
    {
        /// <summary>
        /// Carries every AT query and set command sent by this class, over both the cloud path and
        /// the local socket path.
        /// </summary>
        private readonly IDeviceManager deviceManager;
        private readonly ISimpleLogger logger;

        public SerialViewModel(IDeviceManager deviceManager, ISimpleLogger logger)
        {
            // A null device manager fails at construction. The logger is stored unchecked and is
            // only used in Write's error callback.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger;
        }

        /// <summary>
        /// These option lists are rebuilt on every get and only supply combo-box choices; nothing
        /// here forces the stored values to be among them.
        /// </summary>
        public int[] BaudRates => new int[] { 9600, 19200, 38400, 57600, 115200, 187500 };
        public int[] DataBits => new int[] { 8, 7 };
        /// <summary>
        /// System.IO.Ports.StopBits has None=0, One=1, Two=2 and OnePointFive=3, so the filter
        /// keeps One and Two and yields two items, {Value=1, Name="1"} and {Value=2, Name="2"}.
        /// </summary>
        public ComboxItem<int>[] StopBits => Enum.GetValues(typeof(StopBits)).Cast<StopBits>().Where(i => (int)i >= 1 && (int)i <= 2).Select(i => new ComboxItem<int> { Value = (int)i, Name = ((int)i).ToString() }).ToArray();
        public string[] Parities => new string[] { "NONE", "EVEN", "ODD" };
        public string[] SerialTypes => new string[] { "RS232", "RS485", "RS422" };
        /// <summary>
        /// The stored int is sent as-is in set_uart1hmi, so the device sees 0 for PLC and 1 for
        /// HMI.
        /// </summary>
        public ComboxItem<int>[] Serial1_Devices => new ComboxItem<int>[] { new ComboxItem<int> { Value = 0, Name = "PLC" }, new ComboxItem<int> { Value = 1, Name = "HMI" } };

        /// <summary>
        /// The initial values here match what ClearPanel restores, except the serial types, which
        /// ClearPanel sets to SerialTypes[0].
        /// </summary>
        private int serial1_Device = 0;
        public int Serial1_Device
        {
            get => serial1_Device;
            set { this.SetProperty(ref serial1_Device, value); }
        }

        private int baudRate1 = 9600;
        public int BaudRate1
        {
            get => baudRate1;
            set { this.SetProperty(ref baudRate1, value); }
        }

        private string paritiy1 = "NONE";
        public string Paritiy1
        {
            get => paritiy1;
            set { this.SetProperty(ref paritiy1, value); }
        }

        private int dataBits1 = 8;
        public int DataBits1
        {
            get => dataBits1;
            set { this.SetProperty(ref dataBits1, value); }
        }

        private int stopBits1 = 1;
        public int StopBits1
        {
            get => stopBits1;
            set { this.SetProperty(ref stopBits1, value); }
        }

        /// <summary>
        /// This starts as "NONE", which is not one of the SerialTypes entries; the first ClearPanel
        /// replaces it with "RS232".
        /// </summary>
        private string serialTypes1 = "NONE";
        public string SerialTypes1
        {
            get => serialTypes1;
            set { this.SetProperty(ref serialTypes1, value); }
        }

        /// <summary>
        /// MTU and interval are kept as text so any entry can reach Verify, which parses them and
        /// checks 1-2000 for MTU and 5-1000 for interval before any write.
        /// </summary>
        private string mtu1 = "1024";
        public string Mtu1
        {
            get => mtu1;
            set { this.SetProperty(ref mtu1, value); }
        }

        private string interval1 = "5";
        public string Interval1
        {
            get => interval1;
            set { this.SetProperty(ref interval1, value); }
        }

        /// <summary>
        /// Only a display value: both load paths set it to "PLC", and neither writes nor Export
        /// send it to the device.
        /// </summary>
        private string serial2_Device = "------";
        public string Serial2_Device
        {
            get => serial2_Device;
            set { this.SetProperty(ref serial2_Device, value); }
        }

        private int baudRate2 = 9600;
        public int BaudRate2
        {
            get => baudRate2;
            set { this.SetProperty(ref baudRate2, value); }
        }

        private string paritiy2 = "NONE";
        public string Paritiy2
        {
            get => paritiy2;
            set { this.SetProperty(ref paritiy2, value); }
        }

        private int dataBits2 = 8;
        public int DataBits2
        {
            get => dataBits2;
            set { this.SetProperty(ref dataBits2, value); }
        }

        private int stopBits2 = 1;
        public int StopBits2
        {
            get => stopBits2;
            set { this.SetProperty(ref stopBits2, value); }
        }

        private string serialTypes2 = "NONE";
        public string SerialTypes2
        {
            get => serialTypes2;
            set { this.SetProperty(ref serialTypes2, value); }
        }

        private string mtu2 = "1024";
        public string Mtu2
        {
            get => mtu2;
            set { this.SetProperty(ref mtu2, value); }
        }

        private string interval2 = "5";
        public string Interval2
        {
            get => interval2;
            set { this.SetProperty(ref interval2, value); }
        }

        /// <summary>
        /// A new AsyncCommand is created on every property read; both commands ignore their
        /// parameter.
        /// </summary>
        public ICommand ReadCommand => new AsyncCommand<object>(Read);
        public ICommand WriteCommand => new AsyncCommand<object>(Write);

        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            // Blocks the calling thread until Read finishes, including its progress dialog; the
            // three flags are not used.
            Read(null).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        void ICategoryViewModel.Active(Action fin)
        {
            // Waits one second on a pool thread and then loads the panel. The continuation runs
            // whether or not Active threw, and it invokes fin through Application.Current so the
            // caller's completion action still runs after a failed load.
            Task.Run(() => { Task.Delay(1000).Wait(); Active(); }).ContinueWith((t) => Application.Current.Invoke(fin));
        }

        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// Clears first so every branch starts from defaults. An explicit false for isOnline leaves
        /// the defaults; null counts as not offline. The tag's runtime type has to match devType:
        /// Device carries APIResult.Dev and LocalDevice carries DiscoveredDevice. Any other node
        /// type also leaves the defaults in place.
        /// </summary>
        private void LoadPanel(string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            ClearPanel();

            if (isOnline.HasValue && !isOnline.Value)
            {

            }
            else if (devType == DevTreeNodeType.Device)
            {
                var i = (APIResult.Dev)tag;
                // OnlineStatus is turned into a bool by comparing it with 1, so any other status
                // code becomes false.
                LoadCloudDevInfo(i.OnlineStatus == 1, _sn, i.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                var d = (DiscoveredDevice)tag;
                LoadLocalDevInfo(d.Ver, _sn, d.MAC);
            }
        }

        /// <summary>
        /// Goes through the properties rather than the fields so that each reset raises a change
        /// notification for the bound controls.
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

        private void Active()
        {
            // Nothing happens when there is no selected device or it cannot be connected.
            // Exceptions from loading go to ShowWhenThrowError instead of escaping the pool
            // thread.
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                Application.Current.ShowWhenThrowError(() => LoadPanel(_sn, devType, tag, isOnline));
            }
        }

        private async Task Read(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                // LoadPanel runs synchronously inside the delegate, which then returns a completed
                // task; the progress dialog covers the whole blocking device query.
                await Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                });
            }
        }


        private async Task Write(object e)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                // Unlike Import, Write refuses a device explicitly marked offline and shows a
                // localized message. A null online state continues to the write.
                if (isOnline.HasValue && !isOnline.Value)
                {
                    Application.Current.ShowMainWindowsMessageBox(Application.Current.FindResourceSafe("Msg_Device_Must_Online") as string, "");
                    return;
                }

                await Application.Current.ShowProgressDialogTask(async () =>
                {
                    // Verify runs inside the progress task, so a bad MTU or interval is handled by
                    // the same error callbacks as a failed AT command, before anything is sent.
                    Verify();
                    if (devType == DevTreeNodeType.Device)
                    {
                        var d = (APIResult.Dev)tag;
                        await WriteCloudDevInfo(_sn, d.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var d = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, d.MAC);
                    }
                }, null, (ex) => ex.GetFriendlyError(1), (ex, errorMessage) =>
                {
                    logger.Error("Send AT command failed!" + errorMessage, ex, nameof(SerialViewModel));
                });
            }
        }

        /// <summary>
        /// Sends all five queries in one cloud batch with a five-second timeout and blocks until
        /// the batch returns. It then matches each command to its response; a missing response uses
        /// the localized not-found message with the command's short name inserted. int.Parse throws
        /// FormatException on non-numeric text, and that exception goes to the caller.
        /// </summary>
        private void LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {
            var cmd_get_uart1hmi = ATCmdIndex.Get(name: "get_uart1hmi", product: "plcnet510").ToCmd();
            var cmd_get_uart1 = ATCmdIndex.Get(name: "get_uart1", product: "plcnet510").ToCmd();
            var cmd_get_uartft1 = ATCmdIndex.Get(name: "get_uartft1", product: "plcnet510").ToCmd();
            var cmd_get_uart2 = ATCmdIndex.Get(name: "get_uart2", product: "plcnet510").ToCmd();
            var cmd_get_uartft2 = ATCmdIndex.Get(name: "get_uartft2", product: "plcnet510").ToCmd();

            var result = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null,
                cmd_get_uart1hmi,
                cmd_get_uart1,
                cmd_get_uartft1,
                cmd_get_uart2,
                cmd_get_uartft2)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            var ctx_get_uart1hmi = result.MatchResult(cmd_get_uart1hmi, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uart1hmi"), "get uart1hmi");
            // The first query result becomes the port 1 device code, 0 or 1 as listed in
            // Serial1_Devices.
            Serial1_Device = int.Parse(ctx_get_uart1hmi.QueryResults[0]);

            var ctx_get_uart1 = result.MatchResult(cmd_get_uart1, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uart1"), "get uart1");
            // get_uart1 returns five fields in this order: baud, data bits, parity, stop bits,
            // serial type. For example, "115200","8","EVEN","1","RS485" becomes BaudRate1=115200,
            // DataBits1=8, Paritiy1="EVEN", StopBits1=1 and SerialTypes1="RS485".
            BaudRate1 = int.Parse(ctx_get_uart1.QueryResults[0]);
            DataBits1 = int.Parse(ctx_get_uart1.QueryResults[1]);
            Paritiy1 = ctx_get_uart1.QueryResults[2];
            StopBits1 = int.Parse(ctx_get_uart1.QueryResults[3]);
            SerialTypes1 = ctx_get_uart1.QueryResults[4];
            Serial2_Device = "PLC";

            var ctx_get_uartft1 = result.MatchResult(cmd_get_uartft1, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uartft1"), "get uartft1");
            // get_uartft1 returns the interval first and the MTU second, the same order that
            // set_uartft1 takes them in the write methods.
            Interval1 = ctx_get_uartft1.QueryResults[0];
            Mtu1 = ctx_get_uartft1.QueryResults[1];

            var ctx_get_uart2 = result.MatchResult(cmd_get_uart2, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uart2"), "get uart2");
            // get_uart2 uses the same five-field layout as get_uart1.
            BaudRate2 = int.Parse(ctx_get_uart2.QueryResults[0]);
            DataBits2 = int.Parse(ctx_get_uart2.QueryResults[1]);
            Paritiy2 = ctx_get_uart2.QueryResults[2];
            StopBits2 = int.Parse(ctx_get_uart2.QueryResults[3]);
            SerialTypes2 = ctx_get_uart2.QueryResults[4];

            var ctx_get_uartft2 = result.MatchResult(cmd_get_uartft2, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uartft2"), "get uartft2");
            Interval2 = ctx_get_uartft2.QueryResults[0];
            Mtu2 = ctx_get_uartft2.QueryResults[1];
        }

        /// <summary>
        /// Same query set, timeout and field mapping as LoadCloudDevInfo, sent as a JSON batch over
        /// the local socket instead of the cloud.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var cmd_get_uart1hmi = ATCmdIndex.Get(name: "get_uart1hmi", product: "plcnet510").ToCmd();
            var cmd_get_uart1 = ATCmdIndex.Get(name: "get_uart1", product: "plcnet510").ToCmd();
            var cmd_get_uartft1 = ATCmdIndex.Get(name: "get_uartft1", product: "plcnet510").ToCmd();
            var cmd_get_uart2 = ATCmdIndex.Get(name: "get_uart2", product: "plcnet510").ToCmd();
            var cmd_get_uartft2 = ATCmdIndex.Get(name: "get_uartft2", product: "plcnet510").ToCmd();

            var result = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null,
               cmd_get_uart1hmi,
               cmd_get_uart1,
               cmd_get_uartft1,
               cmd_get_uart2,
               cmd_get_uartft2)
               .ConfigureAwait(false)
               .GetAwaiter()
               .GetResult();

            var ctx_get_uart1hmi = result.MatchResult(cmd_get_uart1hmi, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uart1hmi"), "get uart1hmi");
            Serial1_Device = int.Parse(ctx_get_uart1hmi.QueryResults[0]);

            var ctx_get_uart1 = result.MatchResult(cmd_get_uart1, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uart1"), "get uart1");
            BaudRate1 = int.Parse(ctx_get_uart1.QueryResults[0]);
            DataBits1 = int.Parse(ctx_get_uart1.QueryResults[1]);
            Paritiy1 = ctx_get_uart1.QueryResults[2];
            StopBits1 = int.Parse(ctx_get_uart1.QueryResults[3]);
            SerialTypes1 = ctx_get_uart1.QueryResults[4];

            var ctx_get_uartft1 = result.MatchResult(cmd_get_uartft1, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uartft1"), "get uartft1");
            Interval1 = ctx_get_uartft1.QueryResults[0];
            Mtu1 = ctx_get_uartft1.QueryResults[1];

            // Set to the fixed text, as in the cloud path, rather than read from the device.
            Serial2_Device = "PLC";

            var ctx_get_uart2 = result.MatchResult(cmd_get_uart2, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uart2"), "get uart2");
            BaudRate2 = int.Parse(ctx_get_uart2.QueryResults[0]);
            DataBits2 = int.Parse(ctx_get_uart2.QueryResults[1]);
            Paritiy2 = ctx_get_uart2.QueryResults[2];
            StopBits2 = int.Parse(ctx_get_uart2.QueryResults[3]);
            SerialTypes2 = ctx_get_uart2.QueryResults[4];

            var ctx_get_uartft2 = result.MatchResult(cmd_get_uartft2, string.Format(Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result") as string, "uartft2"), "get uartft2");
            Interval2 = ctx_get_uartft2.QueryResults[0];
            Mtu2 = ctx_get_uartft2.QueryResults[1];
        }

        /// <summary>
        /// Only the four free-text fields are checked. Baud, parity, data bits, stop bits and
        /// serial type are not validated here. Each check gets the field's text, a localized
        /// template filled with the field's label and range text, and the numeric bounds. The
        /// checks run in order (UART1 MTU, UART1 interval, UART2 MTU, UART2 interval), so the first
        /// bad field decides the message.
        /// </summary>
        private void Verify()
        {
            ThrowHelper.CheckInt32(mtu1, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer") as string, Application.Current.FindResourceSafe("Dict_UART1_MTU") as string, "1-2000"), 1, 2000);
            ThrowHelper.CheckInt32(interval1, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer") as string, Application.Current.FindResourceSafe("Dict_UART1_Interval") as string, "5-1000"), 5, 1000);

            ThrowHelper.CheckInt32(mtu2, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer") as string, Application.Current.FindResourceSafe("Dict_UART2_MTU") as string, "1-2000"), 1, 2000);
            ThrowHelper.CheckInt32(interval2, string.Format(Application.Current.FindResourceSafe("Dict_String_Template_Out_Of_Range_Integer") as string, Application.Current.FindResourceSafe("Dict_UART2_Interval") as string, "5-1000"), 5, 1000);
        }

        /// <summary>
        /// Sends five set commands one at a time over the cloud, each with a five-second timeout
        /// and UTF-8 encoding, reading the backing fields directly. Because each send is awaited in
        /// turn, a send that throws stops the ones after it, while the earlier ones have already
        /// gone out.
        /// </summary>
        async Task WriteCloudDevInfo(string sn, string mac)
        {

            {
                var cmd = ATCmdIndex.Get(name: "set_uart1hmi", product: "plcnet510").ToCmd(serial1_Device);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

            {
                // The argument order (baud, data bits, parity, stop bits, serial type) matches the
                // field order that get_uart1 returns.
                var cmd = ATCmdIndex.Get(name: "set_uart1", product: "plcnet510").ToCmd(baudRate1, dataBits1, paritiy1, stopBits1, serialTypes1);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

            {
                // Interval goes before MTU here, matching the order of get_uartft1's results.
                var cmd = ATCmdIndex.Get(name: "set_uartft1", product: "plcnet510").ToCmd(interval1, mtu1);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

            {
                var cmd = ATCmdIndex.Get(name: "set_uart2", product: "plcnet510").ToCmd(baudRate2, dataBits2, paritiy2, stopBits2, serialTypes2);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

            {
                var cmd = ATCmdIndex.Get(name: "set_uartft2", product: "plcnet510").ToCmd(interval2, mtu2);
                await deviceManager.SendCloudATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }
        }

        /// <summary>
        /// Same five commands and argument order as WriteCloudDevInfo, sent over the local socket
        /// with the JSON command path.
        /// </summary>
        async Task WriteLocalDevInfo(string sn, string mac)
        {

            {
                var cmd = ATCmdIndex.Get(name: "set_uart1hmi", product: "plcnet510").ToCmd(serial1_Device);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

            {
                var cmd = ATCmdIndex.Get(name: "set_uart1", product: "plcnet510").ToCmd(baudRate1, dataBits1, paritiy1, stopBits1, serialTypes1);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

            {
                var cmd = ATCmdIndex.Get(name: "set_uartft1", product: "plcnet510").ToCmd(interval1, mtu1);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

            {
                var cmd = ATCmdIndex.Get(name: "set_uart2", product: "plcnet510").ToCmd(baudRate2, dataBits2, paritiy2, stopBits2, serialTypes2);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }

            {
                var cmd = ATCmdIndex.Get(name: "set_uartft2", product: "plcnet510").ToCmd(interval2, mtu2);
                await deviceManager.SendSocketJsonATCmdParse(sn, cmd, TimeSpan.FromSeconds(5), encoding);
            }
        }

        /// <summary>
        /// Shared by every set command this class sends.
        /// </summary>
        private static System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        public Task<IDictionary<string, object>> Export()
        {
            // Reloads from the device before reading the fields, so the export holds the device's
            // current values, not unsaved edits in the panel. Verify then applies the same MTU and
            // interval checks as a write. The "Serial_" keys must stay in line with the ones
            // Import reads. Serial2_Device is not exported.
            return Task.Run<IDictionary<string, object>>(() =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    LoadPanel(_sn, devType, tag, isOnline);
                    Verify();

                    return new Dictionary<string, object>
                    {
                        {"Serial_serial1_Device", serial1_Device},
                        {"Serial_baudRate1", baudRate1},
                        {"Serial_dataBits1", dataBits1},
                        {"Serial_paritiy1", paritiy1},
                        {"Serial_stopBits1", stopBits1},
                        {"Serial_serialTypes1", serialTypes1},
                        {"Serial_interval1", interval1},
                        {"Serial_mtu1", mtu1},
                        {"Serial_baudRate2", baudRate2},
                        {"Serial_dataBits2", dataBits2},
                        {"Serial_paritiy2", paritiy2},
                        {"Serial_stopBits2", stopBits2},
                        {"Serial_serialTypes2", serialTypes2},
                        {"Serial_interval2", interval2},
                        {"Serial_mtu2", mtu2},
                    };
                }
                else
                {
                    // Without a selected, connectable device the export fails with the same
                    // localized message Write uses for an offline device.
                    throw new Exception(Application.Current.FindResourceSafe("Msg_Device_Must_Online") as string);
                };
            });
        }

        public Task Import(IDictionary<string, object> dict)
        {
            // Copies each setting through its property, so the bound controls update, and then
            // verifies and writes the merged values to the device in one pass. Unlike Write, there
            // is no explicit offline check. A node type other than Device or LocalDevice updates
            // the panel but sends nothing.
            return Task.Run(async () =>
            {
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    // Key names and value types mirror Export: numbers are read as int, and
                    // parity, serial type, interval and MTU are read as string.
                    dict.GetValueFromSetting<int>("Serial_serial1_Device", (v) => Serial1_Device = v);
                    dict.GetValueFromSetting<int>("Serial_baudRate1", (v) => BaudRate1 = v);
                    dict.GetValueFromSetting<int>("Serial_dataBits1", (v) => DataBits1 = v);
                    dict.GetValueFromSetting<string>("Serial_paritiy1", (v) => Paritiy1 = v);
                    dict.GetValueFromSetting<int>("Serial_stopBits1", (v) => StopBits1 = v);
                    dict.GetValueFromSetting<string>("Serial_serialTypes1", (v) => SerialTypes1 = v);
                    dict.GetValueFromSetting<string>("Serial_interval1", (v) => Interval1 = v);
                    dict.GetValueFromSetting<string>("Serial_mtu1", (v) => Mtu1 = v);

                    dict.GetValueFromSetting<int>("Serial_baudRate2", (v) => BaudRate2 = v);
                    dict.GetValueFromSetting<int>("Serial_dataBits2", (v) => DataBits2 = v);
                    dict.GetValueFromSetting<string>("Serial_paritiy2", (v) => Paritiy2 = v);
                    dict.GetValueFromSetting<int>("Serial_stopBits2", (v) => StopBits2 = v);
                    dict.GetValueFromSetting<string>("Serial_serialTypes2", (v) => SerialTypes2 = v);
                    dict.GetValueFromSetting<string>("Serial_interval2", (v) => Interval2 = v);
                    dict.GetValueFromSetting<string>("Serial_mtu2", (v) => Mtu2 = v);

                    // Runs after every key has been applied, so imported MTU and interval values
                    // are range-checked before either write path sends anything.
                    Verify();

                    if (devType == DevTreeNodeType.Device)
                    {
                        var d = (APIResult.Dev)tag;
                        await WriteCloudDevInfo(_sn, d.Mac);
                    }
                    else if (devType == DevTreeNodeType.LocalDevice)
                    {
                        var d = (DiscoveredDevice)tag;
                        await WriteLocalDevInfo(_sn, d.MAC);
                    }
                }
                else
                {
                    throw new Exception(Application.Current.FindResourceSafe("Msg_Device_Must_Online") as string);
                }

            });
        }
    }
}
