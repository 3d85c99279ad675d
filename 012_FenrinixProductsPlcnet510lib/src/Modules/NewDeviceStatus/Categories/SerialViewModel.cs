/*
 * Reads the current settings of a device's two serial ports and exposes them as text and number
 * properties. Load and Active both check the selected device and then call LoadPanel, which clears
 * the fields and picks the cloud or local path by node type. Both paths send the same six AT
 * queries in one batch and map each reply's QueryResults by position onto the port 1 and port 2
 * properties, finishing with DisplayTransmissionStatus. The raw transmission codes are kept in
 * fields so OnChangeLang can redo the open/closed text in the new language.
 */
using Prism.Events;
using Fenrinix.Products.Plcnet510lib.Modules.Categories;
using System;
using System.Threading.Tasks;
using System.Windows;
using CyroTo.Abstractions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils.Extensions;
using CyroTo.UI.Wpf;
using CyroTo.Models.ATCommands;

namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// Implements ICategoryViewModel explicitly, so Load, Active and Deactivate can be called only
    /// through the interface.
    /// </summary>
    class SerialViewModel : BaseViewModel, ICategoryViewModel
    {
        private readonly IDeviceManager deviceManager;
        /// <summary>
        /// String fields start as six dashes, the same text ClearPanel and
        /// DisplayTransmissionStatus use for no value.
        /// </summary>
        private string serial1_Transmission = "------";
        /// <summary>
        /// Raw pass-through code for port 1 as last received, or null after a clear; the starting
        /// "0" means a language change before any load shows the closed text instead of dashes.
        /// </summary>
        private string transmissionstatus_stateUart1 = "0";
        private string serial2_Transmission = "------";
        private string transmissionstatus_stateUart2 = "0";
        private string serial1_Device = "------";
        /// <summary>
        /// Baud rates start at 9600, but ClearPanel sets them to 0, so after the first clear the
        /// no-data value shown is 0.
        /// </summary>
        private int baudRate1 = 9600;
        private string paritiy1 = "------";
        private int dataBits1 = 0;
        private int stopBits1 = 0;
        private string serialTypes1 = "------";
        private string mtu1 = "------";
        private string interval1 = "------";
        private string serial2_Device = "------";
        private int baudRate2 = 9600;
        private string paritiy2 = "------";
        private int dataBits2 = 0;
        private int stopBits2 = 0;
        private string serialTypes2 = "------";
        private string mtu2 = "------";
        private string interval2 = "------";

        public SerialViewModel(IDeviceManager deviceManager)
        {
            // Throws ArgumentNullException at construction, so a missing device manager fails here
            // and not during a later load.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }

        public string Serial1_Transmission { get => serial1_Transmission; set => SetProperty(ref serial1_Transmission, value); }
        public string Serial1_Device { get => serial1_Device; set => SetProperty(ref serial1_Device, value); }
        public int BaudRate1 { get => baudRate1; set => SetProperty(ref baudRate1, value); }
        public string Paritiy1 { get => paritiy1; set => SetProperty(ref paritiy1, value); }
        public int DataBits1 { get => dataBits1; set => SetProperty(ref dataBits1, value); }
        public int StopBits1 { get => stopBits1; set => SetProperty(ref stopBits1, value); }
        public string SerialTypes1 { get => serialTypes1; set => SetProperty(ref serialTypes1, value); }
        public string Mtu1 { get => mtu1; set => SetProperty(ref mtu1, value); }
        public string Interval1 { get => interval1; set => SetProperty(ref interval1, value); }
        public string Serial2_Transmission { get => serial2_Transmission; set => SetProperty(ref serial2_Transmission, value); }
        public string Serial2_Device { get => serial2_Device; set => SetProperty(ref serial2_Device, value); }
        public int BaudRate2 { get => baudRate2; set => SetProperty(ref baudRate2, value); }
        public string Paritiy2 { get => paritiy2; set => SetProperty(ref paritiy2, value); }
        public int DataBits2 { get => dataBits2; set => SetProperty(ref dataBits2, value); }
        public int StopBits2 { get => stopBits2; set => SetProperty(ref stopBits2, value); }
        public string SerialTypes2 { get => serialTypes2; set => SetProperty(ref serialTypes2, value); }
        public string Mtu2 { get => mtu2; set => SetProperty(ref mtu2, value); }
        public string Interval2 { get => interval2; set => SetProperty(ref interval2, value); }

        /// <summary>
        /// Does nothing when no device is selected or it cannot be connected; the message written
        /// to e is dropped. Otherwise it blocks the caller until the progress wrapper's task ends,
        /// with LoadPanel running synchronously inside it and showError and showProgress passed
        /// through to that wrapper.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string e, out var _sn, out var devType, out var tag, out var isOnline))
            {
                Application.Current.ShowProgressDialogTask(() =>
                {
                    // noClean true keeps the current values on screen while the new replies are
                    // read; false clears them first.
                    LoadPanel(noClean, _sn, devType, tag, isOnline);

                    return Task.CompletedTask;
                }, showError: showError, showProgress: showProgress).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Runs on a thread-pool task: waits one second, checks the selected device again, loads
        /// with clearing, and then hands fin to Application.Current.Invoke.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                // Blocks the pool thread for one second before reading which device is selected.
                Task.Delay(1000).Wait();
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string e, out var _sn, out var devType, out var tag, out var isOnline))
                {
                    // Exceptions from LoadPanel, such as a failed int.Parse on a reply, are handed
                    // to the ShowWhenThrowError wrapper.
                    Application.Current.ShowWhenThrowError(() =>
                    {
                        LoadPanel(false, _sn, devType, tag, isOnline);
                    });
                }
            }
            ).ContinueWith(t =>
            {
                // ContinueWith without options runs once the task ends in any state, so fin is
                // called even when no device could be connected or the load threw.
                Application.Current.Invoke(fin);
            });
        }

        /// <summary>
        /// Nothing to stop: this view model starts no timer or subscription.
        /// </summary>
        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// isOnline null counts as not known to be offline and falls through to the type checks;
        /// only an explicit false skips loading, leaving the panel cleared when noClean is false.
        /// Node types other than Device and LocalDevice load nothing.
        /// </summary>
        private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            if (!noClean)
                ClearPanel();

            if (isOnline != null && !isOnline.Value)
            {
            }
            else if (devType == DevTreeNodeType.Device)
            {
                // For cloud nodes tag must be a Dev; any other object throws InvalidCastException
                // here. OnlineStatus 1 becomes true.
                var dev = (Dev)tag;
                LoadCloudDevInfo(dev.OnlineStatus == 1, _sn, dev.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                // For local nodes tag must be a DiscoveredDevice; the settings are then read over
                // the socket path.
                var disDev = (DiscoveredDevice)tag;
                LoadLocalDevInfo(disDev.Ver, _sn, disDev.MAC);
            }
        }

        /// <summary>
        /// Resets every displayed value to its no-data state; passing null for both codes also sets
        /// both stored transmission codes to null.
        /// </summary>
        private void ClearPanel()
        {
            DisplayTransmissionStatus(null, null);
            this.Serial1_Device = "------";

            this.BaudRate1 = 0;

            this.Paritiy1 = "------";


            this.DataBits1 = 0;


            this.StopBits1 = 0;


            this.SerialTypes1 = "------";

            this.Mtu1 = "------";

            this.Interval1 = "------";
            this.Serial2_Device = "------";

            this.BaudRate2 = 0;

            this.Paritiy2 = "------";


            this.DataBits2 = 0;


            this.StopBits2 = 0;


            this.SerialTypes2 = "------";

            this.Mtu2 = "------";

            this.Interval2 = "------";
        }

        /// <summary>
        /// Fetches the port settings through the cloud path. All six queries go in one request with
        /// a five-second timeout and the call blocks until it returns; MatchResult then picks each
        /// command's reply, using a localized not-found message formatted with the command's short
        /// name.
        /// </summary>
        private void LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {
            var cmd1 = ATCmdIndex.Get("get_uart1hmi", "plcnet510").ToCmd();
            var cmd2 = ATCmdIndex.Get("get_uart1", "plcnet510").ToCmd();
            var cmd3 = ATCmdIndex.Get("get_uart2", "plcnet510").ToCmd();
            var cmd4 = ATCmdIndex.Get("get_uartft1", "plcnet510").ToCmd();
            var cmd5 = ATCmdIndex.Get("get_uartft2", "plcnet510").ToCmd();
            var cmd6 = ATCmdIndex.Get("get_passthrough", "plcnet510").ToCmd();

            var result = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, cmds: new[] { cmd1, cmd2, cmd3, cmd4, cmd5, cmd6 }).ConfigureAwait(false).GetAwaiter().GetResult();
            var getUart1hmiResult = result.MatchResult(cmd1, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart1hmi"), "get uart1hmi");
            // The uart1hmi reply selects the device on port 1: 0 shows PLC, 1 shows HMI, and any
            // other number leaves the previous text; text that is not a number throws
            // FormatException and leaves the remaining fields unset.
            int h1 = int.Parse(getUart1hmiResult.QueryResults[0]);
            if (h1 == 0)
            {
                this.Serial1_Device = "PLC";
            }
            else if (h1 == 1)
            {
                this.Serial1_Device = "HMI";
            }
            var getUart1Result = result.MatchResult(cmd2, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart1"), "get uart1");
            // The uart1 reply is read by position: baud rate, data bits, parity, stop bits, type.
            // For example "9600", "8", p, "1", t give BaudRate1 9600, DataBits1 8, StopBits1 1,
            // with p and t kept as text.
            this.BaudRate1 = int.Parse(getUart1Result.QueryResults[0]);
            this.DataBits1 = int.Parse(getUart1Result.QueryResults[1]);
            this.Paritiy1 = getUart1Result.QueryResults[2];
            this.StopBits1 = int.Parse(getUart1Result.QueryResults[3]);
            this.SerialTypes1 = getUart1Result.QueryResults[4];
            var getUartft1Result = result.MatchResult(cmd4, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uartft1"), "get uartft1");
            // uartft1 holds the interval first and the MTU second, both kept as text.
            this.Interval1 = getUartft1Result.QueryResults[0];
            this.Mtu1 = getUartft1Result.QueryResults[1];

            // Port 2 always shows PLC; no query is sent for its device.
            this.Serial2_Device = "PLC";
            var getUart2Result = result.MatchResult(cmd3, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart2"), "get uart2");
            this.BaudRate2 = int.Parse(getUart2Result.QueryResults[0]);
            this.DataBits2 = int.Parse(getUart2Result.QueryResults[1]);
            this.Paritiy2 = getUart2Result.QueryResults[2];
            this.StopBits2 = int.Parse(getUart2Result.QueryResults[3]);
            this.SerialTypes2 = getUart2Result.QueryResults[4];
            var getUartft2Result = result.MatchResult(cmd5, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uartft2"), "get uartft2");
            this.Interval2 = getUartft2Result.QueryResults[0];
            this.Mtu2 = getUartft2Result.QueryResults[1];

            var getPassThroughResult = result.MatchResult(cmd6, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            // Element 0 of the passthrough reply is not read; elements 1 and 2 are the codes for
            // ports 1 and 2.
            DisplayTransmissionStatus(getPassThroughResult.QueryResults[1], getPassThroughResult.QueryResults[2]);
        }

        /// <summary>
        /// Same six queries and the same field mapping as LoadCloudDevInfo, but sent through
        /// SendSocketJsonATCmds with the same five-second timeout, so any change to the reply
        /// layout has to be made in both methods.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var cmd1 = ATCmdIndex.Get("get_uart1hmi", "plcnet510").ToCmd();
            var cmd2 = ATCmdIndex.Get("get_uart1", "plcnet510").ToCmd();
            var cmd3 = ATCmdIndex.Get("get_uart2", "plcnet510").ToCmd();
            var cmd4 = ATCmdIndex.Get("get_uartft1", "plcnet510").ToCmd();
            var cmd5 = ATCmdIndex.Get("get_uartft2", "plcnet510").ToCmd();
            var cmd6 = ATCmdIndex.Get("get_passthrough", "plcnet510").ToCmd();

            var result = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, cmds: new[] { cmd1, cmd2, cmd3, cmd4, cmd5, cmd6 }).ConfigureAwait(false).GetAwaiter().GetResult();
            var getUart1hmiResult = result.MatchResult(cmd1, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart1hmi"), "get uart1hmi");
            // Same device rule as the cloud path: 0 is PLC, 1 is HMI, other numbers change
            // nothing.
            int h1 = int.Parse(getUart1hmiResult.QueryResults[0]);
            if (h1 == 0)
            {
                this.Serial1_Device = "PLC";
            }
            else if (h1 == 1)
            {
                this.Serial1_Device = "HMI";
            }
            var getUart1Result = result.MatchResult(cmd2, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart1"), "get uart1");
            this.BaudRate1 = int.Parse(getUart1Result.QueryResults[0]);
            this.DataBits1 = int.Parse(getUart1Result.QueryResults[1]);
            this.Paritiy1 = getUart1Result.QueryResults[2];
            this.StopBits1 = int.Parse(getUart1Result.QueryResults[3]);
            this.SerialTypes1 = getUart1Result.QueryResults[4];
            var getUartft1Result = result.MatchResult(cmd4, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uartft1"), "get uartft1");
            this.Interval1 = getUartft1Result.QueryResults[0];
            this.Mtu1 = getUartft1Result.QueryResults[1];

            this.Serial2_Device = "PLC";
            var getUart2Result = result.MatchResult(cmd3, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uart2"), "get uart2");
            this.BaudRate2 = int.Parse(getUart2Result.QueryResults[0]);
            this.DataBits2 = int.Parse(getUart2Result.QueryResults[1]);
            this.Paritiy2 = getUart2Result.QueryResults[2];
            this.StopBits2 = int.Parse(getUart2Result.QueryResults[3]);
            this.SerialTypes2 = getUart2Result.QueryResults[4];
            var getUartft2Result = result.MatchResult(cmd5, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "uartft2"), "get uartft2");
            this.Interval2 = getUartft2Result.QueryResults[0];
            this.Mtu2 = getUartft2Result.QueryResults[1];

            var getPassThroughResult = result.MatchResult(cmd6, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            DisplayTransmissionStatus(getPassThroughResult.QueryResults[1], getPassThroughResult.QueryResults[2]);
        }

        /// <summary>
        /// Turns raw codes into display text: null gives dashes, exactly "1" gives the Common_Open
        /// resource, and anything else, including "0", gives Common_Close. For ("1", "0") port 1
        /// shows the open text and port 2 the closed text.
        /// </summary>
        private void DisplayTransmissionStatus(string transmissionStatusUart1, string transmissionStatusUart2)
        {
            if (transmissionStatusUart1 == null)
            {
                Serial1_Transmission = "------";
            }
            else
                if (transmissionStatusUart1.Equals("1"))
            {
                Serial1_Transmission = ((string)Application.Current.FindResourceSafe("Common_Open"));
            }
            else
            {
                Serial1_Transmission = ((string)Application.Current.FindResourceSafe("Common_Close"));
            }

            if (transmissionStatusUart2 == null)
            {
                Serial2_Transmission = "------";
            }
            else if (transmissionStatusUart2.Equals("1"))
            {
                Serial2_Transmission = ((string)Application.Current.FindResourceSafe("Common_Open"));
            }
            else
            {
                Serial2_Transmission = ((string)Application.Current.FindResourceSafe("Common_Close"));
            }

            // Stored after the text is set so OnChangeLang can repeat the same mapping later.
            transmissionstatus_stateUart1 = transmissionStatusUart1;
            transmissionstatus_stateUart2 = transmissionStatusUart2;
        }

        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            // Looks up the open/closed text again from the stored codes; the other fields hold
            // literal text or numbers and are left as they are.
            DisplayTransmissionStatus(transmissionstatus_stateUart1, transmissionstatus_stateUart2);
            base.OnChangeLang(e);
        }
    }
}
