/*
 * Shows the settings of two serial ports on the selected device, read with one batch of AT query
 * commands. Load and Active first check that a device is selected and can connect, then call
 * LoadPanel. LoadPanel clears the bound properties, stops if the device is known to be offline,
 * and picks the cloud or local-socket path by node type. Both paths send the same six queries and
 * map the answers onto the same properties. The raw pass-through codes are kept in fields so that
 * a language change can re-render the open/closed text.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using CyroTo.UI.Wpf.Mvvm;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.Abstractions;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf;
using CyroTo.Utils.Extensions;
using CyroTo.Models.APIResult;
using CyroTo.Models;
using CyroTo.UI.Wpf.Mvvm.Models;
using System.Runtime.CompilerServices;
using CyroTo.UI.Events;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// ICategoryViewModel is implemented explicitly, so Load, Active and Deactivate can only be
    /// reached through that interface.
    /// </summary>
    internal class SerialViewModel : BaseViewModel, ICategoryViewModel
    {
        /// <summary>
        /// Sends the AT command batches. It is required, so the constructor rejects null with
        /// ArgumentNullException.
        /// </summary>
        private readonly IDeviceManager deviceManager;

        public SerialViewModel(IDeviceManager deviceManager)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }

        /// <summary>
        /// Each string property starts at the "------" placeholder until a load sets it. Baud rates
        /// start at 9600 and the other numbers at 0. Setters go through SetProperty so the view is
        /// notified.
        /// </summary>
        private string serial1_Transmission = "------";
        public string Serial1_Transmission
        {
            get => serial1_Transmission;
            set => SetProperty(ref serial1_Transmission, value, nameof(Serial1_Transmission));
        }

        /// <summary>
        /// The raw pass-through code last shown for port 1, kept for OnChangeLang. It starts as
        /// "0", so a language change before any load shows the closed text instead of the
        /// placeholder.
        /// </summary>
        private string transmissionstatus_stateUart1 = "0";

        private string serial1_Device = "------";
        public string Serial1_Device
        {
            get => serial1_Device;
            set => SetProperty(ref serial1_Device, value, nameof(Serial1_Device));
        }

        private int baudRate1 = 9600;
        public int BaudRate1
        {
            get => baudRate1;
            set => SetProperty(ref baudRate1, value, nameof(BaudRate1));
        }

        private string paritiy1 = "------";
        public string Paritiy1
        {
            get => paritiy1;
            set => SetProperty(ref paritiy1, value, nameof(Paritiy1));
        }

        private int dataBits1 = 0;
        public int DataBits1
        {
            get => dataBits1;
            set => SetProperty(ref dataBits1, value, nameof(DataBits1));
        }

        private int stopBits1 = 0;
        public int StopBits1
        {
            get => stopBits1;
            set => SetProperty(ref stopBits1, value, nameof(StopBits1));
        }

        private string serialTypes1 = "------";
        public string SerialTypes1
        {
            get => serialTypes1;
            set => SetProperty(ref serialTypes1, value, nameof(SerialTypes1));
        }

        private string mtu1 = "------";
        public string Mtu1
        {
            get => mtu1;
            set => SetProperty(ref mtu1, value, nameof(Mtu1));
        }

        private string interval1 = "------";
        public string Interval1
        {
            get => interval1;
            set => SetProperty(ref interval1, value, nameof(Interval1));
        }

        private string serial2_Transmission = "------";
        public string Serial2_Transmission
        {
            get => serial2_Transmission;
            set => SetProperty(ref serial2_Transmission, value, nameof(Serial2_Transmission));
        }

        /// <summary>
        /// The raw pass-through code for port 2, with the same role and "0" start value as the port
        /// 1 code.
        /// </summary>
        private string transmissionstatus_stateUart2 = "0";

        private string serial2_Device = "------";
        public string Serial2_Device
        {
            get => serial2_Device;
            set => SetProperty(ref serial2_Device, value, nameof(Serial2_Device));
        }

        private int baudRate2 = 9600;
        public int BaudRate2
        {
            get => baudRate2;
            set => SetProperty(ref baudRate2, value, nameof(BaudRate2));
        }

        private string paritiy2 = "------";
        public string Paritiy2
        {
            get => paritiy2;
            set => SetProperty(ref paritiy2, value, nameof(Paritiy2));
        }

        private int dataBits2 = 0;
        public int DataBits2
        {
            get => dataBits2;
            set => SetProperty(ref dataBits2, value, nameof(DataBits2));
        }

        private int stopBits2 = 0;
        public int StopBits2
        {
            get => stopBits2;
            set => SetProperty(ref stopBits2, value, nameof(StopBits2));
        }

        private string serialTypes2 = "------";
        public string SerialTypes2
        {
            get => serialTypes2;
            set => SetProperty(ref serialTypes2, value, nameof(SerialTypes2));
        }

        private string mtu2 = "------";
        public string Mtu2
        {
            get => mtu2;
            set => SetProperty(ref mtu2, value, nameof(Mtu2));
        }

        private string interval2 = "------";
        public string Interval2
        {
            get => interval2;
            set => SetProperty(ref interval2, value, nameof(Interval2));
        }

        /// <summary>
        /// Runs synchronously: the load is wrapped by ShowProgressDialogTask and the caller blocks
        /// on its result. Nothing happens when no device is selected or it cannot connect. With
        /// noClean true the panel is not cleared, so earlier values stay until new ones overwrite
        /// them.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out DevTreeNodeType devType, out var tag, out var isOnline))
            {
                Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(noClean, _sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, showError: showError, showProgress: showProgress).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }
        /// <summary>
        /// Runs on a thread-pool task that waits one second and then loads with clearing, wrapped
        /// by ShowWhenThrowError. ContinueWith runs whether that task succeeds or faults, so fin is
        /// always invoked, marshalled through Application.Current.Invoke.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            Task.Run(() =>
            {
                Task.Delay(1000).Wait();
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out var _sn, out DevTreeNodeType devType, out var tag, out var isOnline))
                {
                    Application.Current.ShowWhenThrowError(() =>
                    {
                        LoadPanel(false, _sn, devType, tag, isOnline);
                    });
                }
            }).ContinueWith(t => Application.Current.Invoke(fin));
        }
        /// <summary>
        /// Nothing needs stopping here: the shown code starts no timers or subscriptions that
        /// outlive a load.
        /// </summary>
        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// A null isOnline means the state is unknown, and loading still goes ahead. Only an
        /// explicit false returns early, after the optional clear. An offline device therefore
        /// shows placeholders, or stale values when noClean is true. Node types other than Device
        /// and LocalDevice load nothing.
        /// </summary>
        private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            if (!noClean)
            {
                ClearPanel();
            }
            if (isOnline != null)
            {
                if (!isOnline.Value)
                {
                    return;
                }
            }

            // tag carries the model object for the node type. Each cast throws
            // InvalidCastException if the object does not match the type.
            if (devType == DevTreeNodeType.Device)
            {
                Dev d = (Dev)tag;
                LoadCloudDevInfo(d.OnlineStatus == 1, _sn, d.Mac);
            }
            else if (devType == DevTreeNodeType.LocalDevice)
            {
                var d = (DiscoveredDevice)tag;
                LoadLocalDevInfo(d.Ver, _sn, d.MAC);
            }
        }

        private void ClearPanel()
        {
            // Passing null for both ports shows "------" and also stores null as the remembered
            // codes.
            DisplayTransmissionStatus(null, null);

            Serial1_Device = "------";
            // Baud rates are reset to 0 here, not to the 9600 start value.
            BaudRate1 = 0;
            Paritiy1 = "------";
            DataBits1 = 0;
            StopBits1 = 0;
            SerialTypes1 = "------";
            Mtu1 = "------";
            Interval1 = "------";

            Serial2_Device = "------";
            BaudRate2 = 0;
            Paritiy2 = "------";
            DataBits2 = 0;
            StopBits2 = 0;
            SerialTypes2 = "------";
            Mtu2 = "------";
            Interval2 = "------";
        }

        /// <summary>
        /// Sends six queries in one batch with a 5 second timeout and blocks until the reply
        /// arrives. Each answer is looked up with MatchResult, which is given a localized not-found
        /// message and a label, and its QueryResults are read by fixed position. Properties are set
        /// in order. If a lookup, an int.Parse or an index fails partway, the exception leaves the
        /// earlier properties updated and the rest unchanged.
        /// </summary>
        private void LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {
            var serialUart1Device = ATCmdIndex.Get("get_uart1hmi", "plcnet210").ToCmd();
            var serialBaudRate1 = ATCmdIndex.Get("get_uart1", "plcnet210").ToCmd();
            var serialBaudRate2 = ATCmdIndex.Get("get_uart2", "plcnet210").ToCmd();
            var serialMtu1 = ATCmdIndex.Get("get_uartft1", "plcnet210").ToCmd();
            var serialMtu2 = ATCmdIndex.Get("get_uartft2", "plcnet210").ToCmd();
            var serialTransmission = ATCmdIndex.Get("get_passthrough", "plcnet210").ToCmd();
            var results = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), (Encoding)null
                , serialUart1Device, serialBaudRate1, serialBaudRate2, serialMtu1, serialMtu2
                , serialTransmission).ConfigureAwait(false).GetAwaiter().GetResult();
            // A uart1hmi value of 0 shows "PLC" and 1 shows "HMI". Any other number leaves
            // Serial1_Device unchanged, and a non-numeric answer makes int.Parse throw
            // FormatException.
            int serialPort1Device = int.Parse(results.MatchResult(serialUart1Device, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uart1hmi"), "get uart1hmi").QueryResults[0]);
            if (serialPort1Device == 0)
                Serial1_Device = "PLC";
            else if (serialPort1Device == 1)
                Serial1_Device = "HMI";

            // The uart1 answer comes in this order: baud rate, data bits, parity, stop bits, port
            // type. Parity and type are shown as the device's text, while the other three are
            // parsed as integers.
            var serial1Attrs = results.MatchResult(serialBaudRate1, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uart1"), "get uart1");
            BaudRate1 = int.Parse(serial1Attrs.QueryResults[0]);
            DataBits1 = int.Parse(serial1Attrs.QueryResults[1]);
            Paritiy1 = serial1Attrs.QueryResults[2];
            StopBits1 = int.Parse(serial1Attrs.QueryResults[3]);
            SerialTypes1 = serial1Attrs.QueryResults[4];

            // A uartft answer holds the interval at position 0 and the MTU at position 1, and both
            // are shown as raw text.
            var mtu1 = results.MatchResult(serialMtu1, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uartft1"), "get uartft1");
            Interval1 = mtu1.QueryResults[0];
            Mtu1 = mtu1.QueryResults[1];

            // Port 2 has no device query, so it is always shown as PLC.
            Serial2_Device = "PLC";

            var serial2Attrs = results.MatchResult(serialBaudRate2, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uart2"), "get uart2");
            BaudRate2 = int.Parse(serial2Attrs.QueryResults[0]);
            DataBits2 = int.Parse(serial2Attrs.QueryResults[1]);
            Paritiy2 = serial2Attrs.QueryResults[2];
            StopBits2 = int.Parse(serial2Attrs.QueryResults[3]);
            SerialTypes2 = serial2Attrs.QueryResults[4];

            var mtu2 = results.MatchResult(serialMtu2, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uartft2"), "get uartft2");
            Interval2 = mtu2.QueryResults[0];
            Mtu2 = mtu2.QueryResults[1];

            // The passthrough answer carries the port 1 state at position 1 and the port 2 state
            // at position 2. Position 0 is not read here.
            var transmissionResult = results.MatchResult(serialTransmission, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            DisplayTransmissionStatus(transmissionResult.QueryResults[1], transmissionResult.QueryResults[2]);
        }

        /// <summary>
        /// Uses the same queries, order, positions and failure behaviour as LoadCloudDevInfo, but
        /// the batch goes through SendSocketJsonATCmds for a LocalDevice node.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            var serialUart1Device = ATCmdIndex.Get("get_uart1hmi", "plcnet210").ToCmd();
            var serialBaudRate1 = ATCmdIndex.Get("get_uart1", "plcnet210").ToCmd();
            var serialBaudRate2 = ATCmdIndex.Get("get_uart2", "plcnet210").ToCmd();
            var serialMtu1 = ATCmdIndex.Get("get_uartft1", "plcnet210").ToCmd();
            var serialMtu2 = ATCmdIndex.Get("get_uartft2", "plcnet210").ToCmd();
            var serialTransmission = ATCmdIndex.Get("get_passthrough", "plcnet210").ToCmd();
            var results = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), (Encoding)null, serialUart1Device
                , serialBaudRate1, serialBaudRate2, serialMtu1, serialMtu2, serialTransmission).ConfigureAwait(false).GetAwaiter().GetResult();
            int serialPort1Device = int.Parse(results.MatchResult(serialUart1Device, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uart1hmi"), "get uart1hmi").QueryResults[0]);
            if (serialPort1Device == 0)
                Serial1_Device = "PLC";
            else if (serialPort1Device == 1)
                Serial1_Device = "HMI";

            var serial1Attrs = results.MatchResult(serialBaudRate1, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uart1"), "get uart1");
            BaudRate1 = int.Parse(serial1Attrs.QueryResults[0]);
            DataBits1 = int.Parse(serial1Attrs.QueryResults[1]);
            Paritiy1 = serial1Attrs.QueryResults[2];
            StopBits1 = int.Parse(serial1Attrs.QueryResults[3]);
            SerialTypes1 = serial1Attrs.QueryResults[4];

            var mtu1 = results.MatchResult(serialMtu1, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uartft1"), "get uartft1");
            Interval1 = mtu1.QueryResults[0];
            Mtu1 = mtu1.QueryResults[1];

            Serial2_Device = "PLC";

            var serial2Attrs = results.MatchResult(serialBaudRate2, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uart2"), "get uart2");
            BaudRate2 = int.Parse(serial2Attrs.QueryResults[0]);
            DataBits2 = int.Parse(serial2Attrs.QueryResults[1]);
            Paritiy2 = serial2Attrs.QueryResults[2];
            StopBits2 = int.Parse(serial2Attrs.QueryResults[3]);
            SerialTypes2 = serial2Attrs.QueryResults[4];

            var mtu2 = results.MatchResult(serialMtu2, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "uartft2"), "get uartft2");
            Interval2 = mtu2.QueryResults[0];
            Mtu2 = mtu2.QueryResults[1];

            var transmissionResult = results.MatchResult(serialTransmission, string.Format(Application.Current.FindResourceSafe<string>("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            DisplayTransmissionStatus(transmissionResult.QueryResults[1], transmissionResult.QueryResults[2]);
        }

        /// <summary>
        /// Maps a raw code to display text. Null shows "------", exactly "1" shows the Common_Open
        /// resource, and any other value shows Common_Close, so "0" and "2" both read as closed.
        /// The codes are stored after rendering so that OnChangeLang can repeat the lookup.
        /// </summary>
        private void DisplayTransmissionStatus(string transmissionStatusUart1, string transmissionStatusUart2)
        {
            if (transmissionStatusUart1 == null)
            {
                Serial1_Transmission = "------";
            }
            else if (transmissionStatusUart1.Equals("1"))
            {
                Serial1_Transmission = Application.Current.FindResourceSafe<string>("Common_Open");
            }
            else
            {
                Serial1_Transmission = Application.Current.FindResourceSafe<string>("Common_Close");
            }
            if (transmissionStatusUart2 == null)
            {
                Serial2_Transmission = "------";
            }
            else if (transmissionStatusUart2.Equals("1"))
            {
                Serial2_Transmission = Application.Current.FindResourceSafe<string>("Common_Open");
            }
            else
            {
                Serial2_Transmission = Application.Current.FindResourceSafe<string>("Common_Close");
            }
            transmissionstatus_stateUart1 = transmissionStatusUart1;
            transmissionstatus_stateUart2 = transmissionStatusUart2;
        }

        /// <summary>
        /// Re-renders the pass-through text from the stored codes so it picks up the new language's
        /// Common_Open and Common_Close strings. The other properties hold device text, numbers or
        /// fixed labels, so they are not re-rendered.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            DisplayTransmissionStatus(transmissionstatus_stateUart1, transmissionstatus_stateUart2);
            base.OnChangeLang(e);
        }
    }
}
