/*
 * Sends a user-typed AT command to the device selected in the application and reports the exchange
 * to ManualPanel. Every send, reply and failure is published as an InternalReadWriteLogEvent
 * tagged with ManualPanel.LogEventId, and failures are also written to the logger. Send picks the
 * cloud path or the local socket path from the selected node type. Each failure kind is mapped to
 * a short log line in its own catch block. Load only waits 500 ms, and Active calls its callback
 * at once.
 */
using Fenrinix.Products.Plcnet210lib.Modules.DeviceSetting.Events;
using CyroTo.Abstractions;
using CyroTo.Events;
using CyroTo.Exceptions;
using CyroTo.Models.ATCommands;
using CyroTo.UI.Events.Logs;
using CyroTo.UI.Wpf.Mvvm.Models;
using CyroTo.Utils;
using CyroTo.Utils.Extensions;
using Newtonsoft.Json;
using Prism.Events;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.UI.Wpf.Mvvm.ViewModels;
using Fenrinix.Products.Plcnet210lib.Modules.Categories;
using Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories;
using AsyncAwaitBestPractices.MVVM;

namespace Fenrinix.Products.Plcnet210lib.Modules.NewDeviceSetting.Categories
{
    /// <summary>
    /// View model behind ManualPanel; its commands are triggered from the panel's input, and it
    /// talks to the panel only through published log events.
    /// </summary>
    internal class ManualViewModel : BaseViewModel, ICategoryViewModel
    {
        public ManualViewModel(IEventAggregator eventAggregator, IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            logEvent = eventAggregator.GetEvent<InternalReadWriteLogEvent>();
        }


        #region 日志事件
        private readonly InternalReadWriteLogEvent logEvent;

        /// <summary>
        /// Error-level entry in either direction, used for local problems such as no usable device.
        /// </summary>
        private void PublishErrorLog(MessageDirection messageDirection, string error)
        {
            logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, messageDirection, error, TraceType.Error));
        }

        private void PublishSendLog(string cmd)
        {
            logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Send, cmd, TraceType.Debug));
        }

        private void PublishRecvLog(string cmd, ATCommandResult atResult)
        {
            // Returns true when v starts, ignoring case, with any listed prefix; currently the
            // only prefix is "at+pingsvr=". Replies to such commands are kept raw instead of being
            // re-parsed.
            bool InRawList(string v)
            {
                string[] rawSendStarts = new string[] { "at+pingsvr=" };
                bool failed = false;
                foreach (var item in rawSendStarts)
                {
                    failed = failed || v.StartsWith(item, StringComparison.OrdinalIgnoreCase);
                }
                return failed;
            }


            ATCommandResult result;
            // A raw reply to any other command is parsed again against the sent command with the
            // All result type, so that a structured result is logged in place of the bare text.
            if (atResult.Type == ATCommandResultType.Raw && !InRawList(cmd))  //透传因为不包含预期结果，这里做个自动解析
            {
                result = ATCommandResult.ParseATResult(cmd, atResult.Raw, ATCommandResultType.All);
            }
            else
            {
                result = atResult;
            }

            // Replies that are still raw after that step are logged at Debug level.
            if (result.Type == ATCommandResultType.Raw) //透传
            {
                logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, result.Raw, TraceType.Debug));
                return;
            }
            // True when every flag in result.Type is also part of ERR, so error replies are logged
            // at Debug level instead of Information.
            if (ATCommandResultType.ERR.HasFlag(result.Type))
            {
                logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, result.Raw, TraceType.Debug));
                return;
            }

            logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, result.Raw, TraceType.Information));
        }
        #endregion

        private string atCommandInput;
        /// <summary>
        /// UTF-8 is used to encode every command sent by this view model.
        /// </summary>
        private readonly static Encoding encoding = Encoding.UTF8;
        private ISimpleLogger logger;

        private readonly IDeviceManager deviceManager;

        public string AtCommandInput
        {
            get { return atCommandInput; }
            set { SetProperty(ref atCommandInput, value); }
        }

        /// <summary>
        /// A new AsyncCommand is created on each read of the property, so the command instance is
        /// not shared between bindings.
        /// </summary>
        public ICommand SendCommand
        {
            get
            {
                return new AsyncCommand<object>(Send);
            }
        }

        public ICommand EnterSendCommand
        {
            get
            {
                return new AsyncCommand<object>(EnterSend);
            }
        }

        /// <summary>
        /// Loading has no data to fetch; it just blocks the calling thread for 500 ms.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            Task.Delay(500).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        void ICategoryViewModel.Active(Action fin)
        {
            fin();
        }

        void ICategoryViewModel.Deactivate()
        {

        }


        private async Task Send(object e)
        {
            // Fails unless a current device is selected; the out values supply the MAC address,
            // node type and whether it can connect.
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string deviceId, out string macAddress, out DevTreeNodeType nodeType, out object deviceOrService, out bool? canConnect))
            {
                PublishErrorLog(MessageDirection.Send, (string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"));
                return;
            }
            // A null canConnect is treated as allowed; only an explicit false stops the send.
            if (canConnect.HasValue && !canConnect.Value)
            {
                PublishErrorLog(MessageDirection.Send, (string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"));
                return;
            }

            if (string.IsNullOrEmpty(macAddress))
            {
                Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Not_Select_Device"), "");
                return;
            }
            // Empty input is ignored silently, with no log entry.
            if (string.IsNullOrEmpty(atCommandInput))
            {
                return;
            }
            // Appends CRLF as the command terminator, e.g. "AT+VER" becomes "AT+VER\r\n", and this
            // full string is both logged and sent.
            var revIp = atCommandInput + "\r\n";

            try
            {
                // The send is logged before the device call, so it appears even when the call then
                // fails or times out.
                PublishSendLog(revIp);
                (bool, ATCommandResult, Exception)? tpResult = default;
                // Device nodes go through the cloud and LocalDevice nodes over the local socket,
                // each with a 10-second timeout. Any other node type returns after the send log is
                // shown, with no reply logged.
                switch (nodeType)
                {
                    case DevTreeNodeType.Device:
                         tpResult = await deviceManager.TrySendCloudATCmdParseRaw(macAddress, revIp, TimeSpan.FromSeconds(10), encoding);
                        break;
                    case DevTreeNodeType.LocalDevice:
                        tpResult = await deviceManager.TrySendSocketJsonATCmdParseRaw(macAddress, revIp, TimeSpan.FromSeconds(10), encoding);
                        break;
                    default:
                        return;
                }
                Thread.SpinWait(2); //limit

                // Item1 reports success. On failure, the exception in Item3 is rethrown so that
                // the catch blocks below turn it into a log line.
                if (tpResult.Value.Item1)
                {
                    PublishRecvLog(revIp, tpResult.Value.Item2);
                }
                else
                {
                    throw tpResult.Value.Item3;
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException tcex)
            {
                logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, "Timeout", TraceType.Information));

                logger.Error($"Recvive AT command timeout! {revIp.ReplaceToEscapes()}", tcex, nameof(ManualViewModel));
            }
            catch (AtResultNotMatchedException atex)
            {
                // The reply did not match the expected result, so the raw reply with escapes made
                // visible is shown as the received line.
                logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, atex.RawResult.ReplaceToEscapes(), TraceType.Information));
                logger.Error($"AT command match failed! {revIp.ReplaceToEscapes()} recv:[{atex.RawResult.ReplaceToEscapes()}]", atex, nameof(ManualViewModel));
            }
            catch (JsonWriterException jex)
            {
                logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, "Cmd serialize failed!", TraceType.Information));
                logger.Error($"AT command json serialize failed! {revIp.ReplaceToEscapes()}", jex, nameof(ManualViewModel));
            }
            catch (FenrinixMqttMessageDeserializeException jex)
            {
                // A message beginning with "raw:" carries the raw payload after that 4-character
                // prefix, e.g. "raw:abc" is shown as "Cmd deserialize failed![abc]".
                if (jex.Message.StartsWith("raw:"))
                {
                    logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, $"Cmd deserialize failed![{jex.Message.Substring(4)}]", TraceType.Information));
                }
                else
                {
                    logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, "Cmd deserialize failed!", TraceType.Information));
                }
                logger.Error($"AT command json deserialize failed! {revIp.ReplaceToEscapes()}", jex, nameof(ManualViewModel));
            }
            catch (FenrinixATCommandParseException ex)
            {
                PublishErrorLog(MessageDirection.Recv, ex.Message); //本地消息
                logger.Error($"AT command json parse failed! {revIp.ReplaceToEscapes()}", ex, nameof(ManualViewModel));
            }
            catch (Exception ex)
            {
                // Any other exception is shown in the Send direction with its message, and is
                // logged.
                logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Send, ex.Message, TraceType.Information)); //本地消息
                logger.Error($"some error! {revIp.ReplaceToEscapes()}", ex, nameof(ManualViewModel));
            }
        }

        private Task EnterSend(object e)
        {
            // Expects the command parameter to be the KeyEventArgs from the input box. Return
            // marks the key handled and sends; any other key does nothing.
            if (((KeyEventArgs)e).Key == Key.Return)
            {
                ((KeyEventArgs)e).Handled = true;
                return Send(null);
            }
            return Task.CompletedTask;
        }
    }
}
