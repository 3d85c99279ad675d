/*
 * Shows a device's network parameters (passthrough state, WAN mode, WAN and LAN addresses, DHCP)
 * as bindable string properties, filled by sending AT query commands to the selected device and
 * reading their results. Load and Active both look up the currently selected device and call
 * LoadPanel. LoadPanel may first reset every field to dashes, then takes the cloud path for tree
 * nodes of type Device or the local socket-JSON path for LocalDevice. Each path first queries WAN
 * mode and passthrough together, then issues more queries chosen by whether the mode is "wan" or
 * "lan". The two paths differ only in which deviceManager send methods they call. Failures are
 * thrown as exceptions for the progress dialog or error wrapper to report, and the raw passthrough
 * value is kept so a language change can re-translate its label.
 */
using Prism.Events;
using System;
using System.Windows.Controls;
using CyroTo.Configurations;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Controls;
using System.Threading.Tasks;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Models.APIResult;
using System.Windows;
using CyroTo.Utils.Extensions;
using CyroTo.Abstractions;
using CyroTo.Models;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Events;
using System.Text;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceStatus.Categories
{
    /// <summary>
    /// 网络参数 面板
    /// </summary>
    internal class NetViewModel : BaseViewModel, ICategoryViewModel
    {
        /// <summary>
        /// Sends every AT query in both load paths, over cloud or local socket depending on the
        /// device type.
        /// </summary>
        private readonly IDeviceManager deviceManager;
        /// <summary>
        /// No code in this class assigns a value other than null, so the delay stays empty and its
        /// row stays collapsed through DelayVisibility.
        /// </summary>
        private int? delay;//通讯延时 目前为空
        private string net_Transmission = "------";//透传状态
        /// <summary>
        /// Raw passthrough value last shown, kept so OnChangeLang can rebuild the localized label.
        /// It starts as "0", so a language change before any load shows the "Common_Close" text
        /// instead of dashes.
        /// </summary>
        private string transmissionstatus_stateNet = "0";
        /// <summary>
        /// Stays Collapsed here: ClearPanel sets it back to Collapsed and nothing in this class
        /// makes it visible.
        /// </summary>
        private Visibility delayVisibility = Visibility.Collapsed;//不支持
        private string wan_Mode = "------";//WAN口模式
        private string wan_ip = "------";//IP
        private string wan_mask = "------";//掩码
        private string wan_gw = "------";//网关
        private string wan_dhcp = "------";//DHCP

        private string lan_ip = "------";//IP
        private string lan_mask = "------";//掩码
        private string lan_gw = "------";//网关
        /// <summary>
        /// Marked obsolete as an error, so any new code that references it fails to compile, and
        /// ClearPanel does not reset it.
        /// </summary>
        [Obsolete("", true)]
        private string lan_dhcp = "------";//DHCP

        public NetViewModel(IDeviceManager deviceManager)
        {
            // A null manager is rejected at construction so the later send calls never run without
            // one.
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
        }


        /// <summary>
        /// 透传
        /// </summary>
        public string Net_Transmission
        {
            get => net_Transmission;
            set => SetProperty(ref net_Transmission, value);
        }

        /// <summary>
        /// 延时状态
        /// </summary>
        public Visibility DelayVisibility
        {
            get => delayVisibility;
            set => SetProperty(ref delayVisibility, value);
        }

        /// <summary>
        /// 通讯延时
        /// </summary>
        public int? Delay
        {
            get => delay;
            set => SetProperty(ref delay, value);
        }

        /// <summary>
        /// WAN 模式
        /// </summary>
        public string WAN_Mode
        {
            get => wan_Mode;
            set => SetProperty(ref wan_Mode, value);
        }

        /// <summary>
        /// WAN IP
        /// </summary>
        public string WAN_IP
        {
            get => wan_ip;
            set => SetProperty(ref wan_ip, value);
        }

        /// <summary>
        /// WAN Mask
        /// </summary>
        public string WAN_Mask
        {
            get => wan_mask;
            set => SetProperty(ref wan_mask, value);
        }

        /// <summary>
        /// WAN GW
        /// </summary>
        public string WAN_GW
        {
            get => wan_gw;
            set => SetProperty(ref wan_gw, value);
        }

        /// <summary>
        /// WAN DHCP
        /// </summary>
        public string WAN_DHCP
        {
            get => wan_dhcp;
            set => SetProperty(ref wan_dhcp, value);
        }


        /// <summary>
        /// LAN IP
        /// </summary>
        public string LAN_IP
        {
            get => lan_ip;
            set => SetProperty(ref lan_ip, value);
        }

        /// <summary>
        /// LAN Mask
        /// </summary>
        public string LAN_Mask
        {
            get => lan_mask;
            set => SetProperty(value: value, storage: ref lan_mask);
        }

        /// <summary>
        /// LAN GW
        /// </summary>
        public string LAN_GW
        {
            get => lan_gw;
            set => SetProperty(ref lan_gw, value);
        }

        /// <summary>
        /// LAN DHCP
        /// </summary>
        [Obsolete("", true)]
        public string LAN_DHCP
        {
            get => lan_dhcp;
            set => SetProperty(ref lan_dhcp, value);
        }

        /// <summary>
        /// Does nothing when no selected device can be connected. Otherwise it blocks the caller
        /// until the progress-dialog task finishes, so all fields are filled (or the error is
        /// shown) before Load returns.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            //从当前应用下查找选中的SN 及 类型
            if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
            {
                // LoadPanel runs synchronously inside the delegate, and the delegate returns an
                // already completed task. The showError and showProgress flags decide whether a
                // failure is reported and whether a progress dialog appears.
                Application.Current.ShowProgressDialogTask(() =>
                {
                    LoadPanel(noClean, _sn, devType, tag, isOnline);
                    return Task.CompletedTask;
                }, null, null, null, showError, showProgress).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Clears the fields unless noClean is true, then stops if the device is known to be
        /// offline. A null isOnline counts as possibly online and continues to the queries.
        /// </summary>
        private void LoadPanel(bool noClean, string _sn, DevTreeNodeType devType, object tag, bool? isOnline)
        {
            // With noClean true, the values from the previous load stay visible until the new
            // queries overwrite them.
            if (!noClean)
            {
                ClearPanel();
            }
            //是否在线
            if (isOnline != null && !isOnline.Value)
            {
                //不在线就不要继续校验了
                return;
            }
            // Cloud tree node: tag must be a Dev, otherwise the cast throws. The send methods
            // address the device by its serial number.
            if (devType == DevTreeNodeType.Device)
            {
                Dev dev = (Dev)tag;
                LoadCloudDevInfo(dev.OnlineStatus == 1, _sn, dev.Mac);
                return;
            }
            // Locally discovered device: tag must be a DiscoveredDevice. Any other node type
            // leaves the panel cleared or as it was.
            if (devType == DevTreeNodeType.LocalDevice)
            {
                DiscoveredDevice dev = (DiscoveredDevice)tag;
                LoadLocalDevInfo(dev.Ver, _sn, dev.MAC);
                return;
            }
        }



        /// <summary>
        /// Re-reads the parameters whenever the tab becomes active, so changes made from another
        /// panel show up. The work runs on a thread-pool thread and the method returns at once.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            _ = Task.Run(() =>
            {
                // Waits one second before the device lookup and the queries begin.
                Task.Delay(1000).Wait();
                if (Application.Current.GetCurrentSelectedDeviceAndCanConnect(out _, out string _sn, out DevTreeNodeType devType, out object tag, out bool? isOnline))
                {
                    // Passes noClean false, so the fields go back to dashes before the queries.
                    // Exceptions are reported by ShowWhenThrowError and do not escape the task.
                    Application.Current.ShowWhenThrowError(() =>
                    {
                        LoadPanel(false, _sn, devType, tag, isOnline);//让参数界面重新获取参数，以防其他界面修改了此处的设置
                    }, null, null, null);

                }
            }).ContinueWith(t =>
            {
                // ContinueWith runs whether the task succeeded or faulted, so fin is always
                // called, through Application.Current.Invoke.
                Application.Current.Invoke(fin);
            });
        }

        void ICategoryViewModel.Deactivate()
        {

        }

        /// <summary>
        /// Puts every displayed field back to its placeholder. Passing null to
        /// DisplayTransmissionStatus also clears the stored raw passthrough value.
        /// </summary>
        private void ClearPanel()
        {
            DisplayTransmissionStatus(null);
            DelayVisibility = Visibility.Collapsed;
            Delay = null;
            WAN_Mode = "------";
            WAN_IP = "------";
            WAN_Mask = "------";
            WAN_GW = "------";
            WAN_DHCP = "------";
            LAN_IP = "------";
            LAN_Mask = "------";
            LAN_GW = "------";
        }

        /// <summary>
        /// One UTF-8 encoding shared by every instance, used for both single-command calls on the
        /// cloud and socket paths.
        /// </summary>
        static Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// Cloud load: one batched request for WAN mode and passthrough, then either the WAN or the
        /// LAN subqueries. Every response is awaited synchronously with a 5 s timeout, so this
        /// blocks the calling thread.
        /// </summary>
        private void LoadCloudDevInfo(bool onlineStatus, string sn, string mac)
        {

            // Reads the WAN DHCP flag, then fetches the address set that matches it. A failed send
            // throws with the inner exception kept.
            void LoadWanWanMode()
            {
                string wandhcpCmd = ATCmdIndex.Get("get_wandhcp", "plcnet210").ToCmd(Array.Empty<object>());//DHCP 获取 
                (bool success, ATCommandResult result, Exception exception) dhcpRet = deviceManager.TrySendCloudATCmdParse(
                                  sn,
                                  wandhcpCmd,
                                  TimeSpan.FromSeconds(5),
                                  encoding,
                                  ATCommandResultType.Success).ConfigureAwait(false).GetAwaiter().GetResult();
                if (dhcpRet.success)
                {
                    // int.Parse throws if the first result is not an integer. Values other than 0
                    // or 1 leave WAN_DHCP and the WAN address fields unchanged.
                    int dhcpVal = int.Parse(dhcpRet.result.QueryResults[0]);
                    // For example, a reply of "0" shows the "Btn_Disable" text and loads the
                    // static settings through get_wanns, while "1" shows "Btn_Enable" and loads
                    // the DHCP-assigned ones through get_wannd.
                    if (dhcpVal == 0)
                    {
                        WAN_DHCP = (string)Application.Current.FindResourceSafe("Btn_Disable");
                        LoadDhcpDisable();
                    }
                    else if (dhcpVal == 1)
                    {
                        WAN_DHCP = (string)Application.Current.FindResourceSafe("Btn_Enable");
                        LoadDhcpEnable();
                    }
                }
                else
                {
                    throw new Exception($"get wandhcp {dhcpRet.exception.Message}", dhcpRet.exception);
                }
            }

            // Three LAN queries go in one batch. MatchResult pairs each result with its command
            // and, going by its arguments, carries a localized "not found" message for a missing
            // result.
            void LoadLanMode()
            {
                string dhcpenCmd = ATCmdIndex.Get("get_dhcpen", "plcnet210").ToCmd(Array.Empty<object>());
                string lanipCmd = ATCmdIndex.Get("get_lanip", "plcnet210").ToCmd(Array.Empty<object>());
                string lanmaskCmd = ATCmdIndex.Get("get_lanmask", "plcnet210").ToCmd(Array.Empty<object>());
                MqttA_ATResult[] rets = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, dhcpenCmd, lanipCmd, lanmaskCmd).ConfigureAwait(false).GetAwaiter().GetResult();
                //参数1 校验
                ATCommandResult dhcpenResult = rets.MatchResult(dhcpenCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dhcpen"), "get dhcpen");
                // The dhcpen result is written into WAN_DHCP, and only "0" and "1" change the
                // field.
                if (dhcpenResult.QueryResults[0] == "0")
                {
                    WAN_DHCP = (string)Application.Current.FindResourceSafe("Btn_Disable");
                }
                else if (dhcpenResult.QueryResults[0] == "1")
                {
                    WAN_DHCP = (string)Application.Current.FindResourceSafe("Btn_Enable");
                }
                //参数2 校验
                ATCommandResult lanipResult = rets.MatchResult(lanipCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanip"), "get lanip");
                LAN_IP = lanipResult.QueryResults[0];
                //参数3 校验
                ATCommandResult lanmaskResult = rets.MatchResult(lanmaskCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanmask"), "get lanmask");
                LAN_Mask = lanmaskResult.QueryResults[0];
                // The gateway row shows the LAN IP value rather than a separately queried gateway.
                LAN_GW = LAN_IP;
            }

            // The reply is read by position: index 0 is the IP, 1 the mask, 2 the gateway. Fewer
            // than three results throws an index exception.
            void LoadDhcpEnable()
            {
                string wannd = ATCmdIndex.Get("get_wannd", "plcnet210").ToCmd(Array.Empty<object>());//dhcp 开启后参数 ip mask gw
                //读取内容
                (bool success, ATCommandResult result, Exception exception) retValue = deviceManager.TrySendCloudATCmdParse(
                                   sn,
                                   wannd,
                                   TimeSpan.FromSeconds(5),
                                   encoding,
                                   ATCommandResultType.Success).ConfigureAwait(false).GetAwaiter().GetResult();
                if (retValue.success)
                {
                    WAN_IP = retValue.result.QueryResults[0];
                    WAN_Mask = retValue.result.QueryResults[1];
                    WAN_GW = retValue.result.QueryResults[2];
                }
                else
                {
                    throw new Exception($"get wannd {retValue.exception.Message}", retValue.exception);
                }

            }

            // Same positional layout as LoadDhcpEnable, but for the static settings returned by
            // get_wanns.
            void LoadDhcpDisable()
            {
                string wanns = ATCmdIndex.Get("get_wanns", "plcnet210").ToCmd(Array.Empty<object>());//dhcp 关闭后参数 ip mask gw
                (bool success, ATCommandResult result, Exception exception) retValue = deviceManager.TrySendCloudATCmdParse(
                                   sn,
                                   wanns,
                                   TimeSpan.FromSeconds(5),
                                   encoding,
                                   ATCommandResultType.Success).ConfigureAwait(false).GetAwaiter().GetResult();//dhcp 关闭后参数 ip mask gw
                if (retValue.success)
                {
                    WAN_IP = retValue.result.QueryResults[0];
                    WAN_Mask = retValue.result.QueryResults[1];
                    WAN_GW = retValue.result.QueryResults[2];
                }
                else
                {
                    throw new Exception($"get wanns {retValue.exception.Message}", retValue.exception);
                }

            }

            string passthroughCmd = ATCmdIndex.Get("get_passthrough", "plcnet210").ToCmd(Array.Empty<object>());//透传
            string wanmodeCmd = ATCmdIndex.Get("get_wanmode", "plcnet210").ToCmd(Array.Empty<object>());//WAN模式
            // The mode command is listed first in the batch, but each result is looked up by its
            // command, so the order of the commands does not matter to the reading code.
            MqttA_ATResult[] rets = deviceManager.SendCloudA_ATCmds(sn, TimeSpan.FromSeconds(5), null, wanmodeCmd, passthroughCmd).ConfigureAwait(false).GetAwaiter().GetResult();
            //参数1 校验
            ATCommandResult passthroughResult = rets.MatchResult(passthroughCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            //透传
            DisplayTransmissionStatus(passthroughResult.QueryResults[0]);
            //参数2 校验
            ATCommandResult wanmodeResult = rets.MatchResult(wanmodeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wanmode"), "get wanmode");
            WAN_Mode = wanmodeResult.QueryResults[0];
            // Compares the backing field just set through WAN_Mode, with an exact, case-sensitive
            // match. Any other mode string shows only passthrough and mode.
            if (wan_Mode.Equals("wan"))
            {
                LoadWanWanMode();
            }
            else if (wan_Mode.Equals("lan"))
            {
                LoadLanMode();
            }
        }

        /// <summary>
        /// Local twin of LoadCloudDevInfo. It has the same commands, parsing and field updates, but
        /// sends through the socket-JSON methods of deviceManager instead of the cloud ones.
        /// </summary>
        private void LoadLocalDevInfo(string ver, string sn, string mac)
        {
            void LoadWanWanMode()
            {
                string wandhcpCmd = ATCmdIndex.Get("get_wandhcp", "plcnet210").ToCmd(Array.Empty<object>());//DHCP 获取 
                (bool success, ATCommandResult result, Exception exception) dhcpRet = deviceManager.TrySendSocketJsonATCmdParse(
                                  sn,
                                  wandhcpCmd,
                                  TimeSpan.FromSeconds(5),
                                  encoding,
                                  ATCommandResultType.Success).ConfigureAwait(false).GetAwaiter().GetResult();
                if (dhcpRet.success)
                {
                    // As on the cloud path, a non-integer reply throws, and a value other than 0
                    // or 1 fetches no WAN addresses.
                    int dhcpVal = int.Parse(dhcpRet.result.QueryResults[0]);
                    if (dhcpVal == 0)
                    {
                        WAN_DHCP = (string)Application.Current.FindResourceSafe("Btn_Disable");
                        LoadDhcpDisable();
                    }
                    else if (dhcpVal == 1)
                    {
                        WAN_DHCP = (string)Application.Current.FindResourceSafe("Btn_Enable");
                        LoadDhcpEnable();
                    }
                }
                else
                {
                    throw new Exception($"get wandhcp {dhcpRet.exception.Message}", dhcpRet.exception);
                }
            }

            void LoadLanMode()
            {
                string dhcpenCmd = ATCmdIndex.Get("get_dhcpen", "plcnet210").ToCmd(Array.Empty<object>());
                string lanipCmd = ATCmdIndex.Get("get_lanip", "plcnet210").ToCmd(Array.Empty<object>());
                string lanmaskCmd = ATCmdIndex.Get("get_lanmask", "plcnet210").ToCmd(Array.Empty<object>());
                MqttA_ATResult[] rets = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, dhcpenCmd, lanipCmd, lanmaskCmd).ConfigureAwait(false).GetAwaiter().GetResult();
                //参数1 校验
                ATCommandResult dhcpenResult = rets.MatchResult(dhcpenCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "dhcpen"), "get dhcpen");
                // As on the cloud path, the dhcpen result goes into WAN_DHCP, and LAN_GW is later
                // copied from LAN_IP.
                if (dhcpenResult.QueryResults[0] == "0")
                {
                    WAN_DHCP = (string)Application.Current.FindResourceSafe("Btn_Disable");
                }
                else if (dhcpenResult.QueryResults[0] == "1")
                {
                    WAN_DHCP = (string)Application.Current.FindResourceSafe("Btn_Enable");
                }
                //参数2 校验
                ATCommandResult lanipResult = rets.MatchResult(lanipCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanip"), "get lanip");
                LAN_IP = lanipResult.QueryResults[0];
                //参数3 校验
                ATCommandResult lanmaskResult = rets.MatchResult(lanmaskCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "lanmask"), "get lanmask");
                LAN_Mask = lanmaskResult.QueryResults[0];
                LAN_GW = LAN_IP;
            }

            void LoadDhcpEnable()
            {
                string wannd = ATCmdIndex.Get("get_wannd", "plcnet210").ToCmd(Array.Empty<object>());//dhcp 开启后参数 ip mask gw
                //读取内容
                (bool success, ATCommandResult result, Exception exception) retValue = deviceManager.TrySendSocketJsonATCmdParse(
                                   sn,
                                   wannd,
                                   TimeSpan.FromSeconds(5),
                                   encoding,
                                   ATCommandResultType.Success).ConfigureAwait(false).GetAwaiter().GetResult();
                // Results are read by position: IP, mask, gateway.
                if (retValue.success)
                {
                    WAN_IP = retValue.result.QueryResults[0];
                    WAN_Mask = retValue.result.QueryResults[1];
                    WAN_GW = retValue.result.QueryResults[2];
                }
                else
                {
                    throw new Exception($"get wannd {retValue.exception.Message}", retValue.exception);
                }

            }

            void LoadDhcpDisable()
            {
                string wanns = ATCmdIndex.Get("get_wanns", "plcnet210").ToCmd(Array.Empty<object>());//dhcp 关闭后参数 ip mask gw
                (bool success, ATCommandResult result, Exception exception) retValue = deviceManager.TrySendSocketJsonATCmdParse(
                                   sn,
                                   wanns,
                                   TimeSpan.FromSeconds(5),
                                   encoding,
                                   ATCommandResultType.Success).ConfigureAwait(false).GetAwaiter().GetResult();//dhcp 关闭后参数 ip mask gw
                if (retValue.success)
                {
                    WAN_IP = retValue.result.QueryResults[0];
                    WAN_Mask = retValue.result.QueryResults[1];
                    WAN_GW = retValue.result.QueryResults[2];
                }
                else
                {
                    throw new Exception($"get wanns {retValue.exception.Message}", retValue.exception);
                }

            }

            string passthroughCmd = ATCmdIndex.Get("get_passthrough", "plcnet210").ToCmd(Array.Empty<object>());//透传
            string wanmodeCmd = ATCmdIndex.Get("get_wanmode", "plcnet210").ToCmd(Array.Empty<object>());//WAN模式
            // The same two queries as the cloud path, sent through the socket-JSON batch method.
            MqttA_ATResult[] rets = deviceManager.SendSocketJsonATCmds(sn, TimeSpan.FromSeconds(5), null, wanmodeCmd, passthroughCmd).ConfigureAwait(false).GetAwaiter().GetResult();
            //参数1 校验
            ATCommandResult passthroughResult = rets.MatchResult(passthroughCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "passthrough"), "get passthrough");
            //透传
            DisplayTransmissionStatus(passthroughResult.QueryResults[0]);
            //参数2 校验
            ATCommandResult wanmodeResult = rets.MatchResult(wanmodeCmd, string.Format((string)Application.Current.FindResourceSafe("Msg_AT_Command_Not_Found_Result"), "wanmode"), "get wanmode");
            WAN_Mode = wanmodeResult.QueryResults[0];
            // Exact, case-sensitive match on "wan" or "lan". Other modes stop after passthrough
            // and mode.
            if (wan_Mode.Equals("wan"))
            {
                LoadWanWanMode();
            }
            else if (wan_Mode.Equals("lan"))
            {
                LoadLanMode();
            }
        }

        /// <summary>
        /// Turns the raw passthrough value into display text: null gives dashes, "1" gives the
        /// "Common_Open" resource, and any other string gives "Common_Close".
        /// </summary>
        private void DisplayTransmissionStatus(string transmissionStatusNet)
        {
            if (transmissionStatusNet == null)
            {
                Net_Transmission = "------";
            }
            else
            {
                Net_Transmission = transmissionStatusNet.Equals("1") ? (string)Application.Current.FindResourceSafe("Common_Open") : (string)Application.Current.FindResourceSafe("Common_Close");
            }
            // The raw value, not the translated text, is stored so the label can be rebuilt in a
            // new language.
            this.transmissionstatus_stateNet = transmissionStatusNet;
        }

        /// <summary>
        /// Re-applies the stored raw passthrough value first, so its label uses the newly loaded
        /// resource strings before the base handling runs.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            DisplayTransmissionStatus(this.transmissionstatus_stateNet);
            base.OnChangeLang(e);
        }
    }
}
