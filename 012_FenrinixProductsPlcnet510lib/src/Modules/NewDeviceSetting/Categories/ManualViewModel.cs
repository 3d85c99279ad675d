/*
 * Backs the manual tab. It sends the user's typed AT command to the selected device and reports
 * the exchange to ManualPanel's log through InternalReadWriteLogEvent tagged with
 * ManualPanel.LogEventId. Send first checks the device selection, then logs the outgoing text and
 * picks the cloud or the local socket transport from the tree node type. Replies are classified
 * into normal or error entries, and each failure kind becomes a short log line plus a full logger
 * record. Both the button command and the Enter-key command lead into Send.
 */
namespace Fenrinix.Products.Plcnet510lib.Modules.NewDeviceSetting.Categories
{
    using AsyncAwaitBestPractices.MVVM;
    using Newtonsoft.Json;
    using Prism.Events;
    using System;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;
    using CyroTo.Abstractions;
    using CyroTo.Events;
    using CyroTo.Exceptions;
    using CyroTo.Models.ATCommands;
    using CyroTo.UI.Events.Logs;
    using CyroTo.UI.Wpf;
    using CyroTo.UI.Wpf.Mvvm;
    using CyroTo.UI.Wpf.Mvvm.Models;
    using CyroTo.Utils;
    using CyroTo.Utils.Extensions;
    using Fenrinix.Products.Plcnet510lib.Modules.Categories;
    using Fenrinix.Products.Plcnet510lib.Modules.DeviceSetting.Events;

    class ManualViewModel : BaseViewModel, ICategoryViewModel
    {
        /// <summary>
        /// Used for both cloud and local sends.
        /// </summary>
        private static readonly Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// Raw command text bound to the input box; Send appends CRLF itself.
        /// </summary>
        private string atCommandInput;
        private readonly ISimpleLogger logger;
        private readonly IDeviceManager deviceManager;
        public string AtCommandInput
        {
            get { return atCommandInput; }
            set { SetProperty(ref atCommandInput, value); }
        }


        /// <summary>
        /// Resolved once in the constructor; every log entry in this class goes through it.
        /// </summary>
        private readonly InternalReadWriteLogEvent logEvent;

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="eventAggregator"></param>
        /// <param name="deviceManager"></param>
        /// <param name="logger"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public ManualViewModel(IEventAggregator eventAggregator, IDeviceManager deviceManager, ISimpleLogger logger)
        {
            this.deviceManager = deviceManager ?? throw new ArgumentNullException(nameof(deviceManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.logEvent = eventAggregator.GetEvent<InternalReadWriteLogEvent>();
        }

        /// <summary>
        /// Each read of these properties builds a new AsyncCommand.
        /// </summary>
        public ICommand SendCommand => new AsyncCommand<object>(Send);
        public ICommand EnterSendCommand => new AsyncCommand<object>(EnterSend);

        /// <summary>
        /// Blocks the caller for half a second and loads nothing.
        /// </summary>
        void ICategoryViewModel.Load(bool noClean, bool showError, bool showProgress)
        {
            System.Threading.Tasks.Task.Delay(500).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Calls the completion callback at once; activation needs no work here.
        /// </summary>
        void ICategoryViewModel.Active(Action fin)
        {
            fin();
        }
        void ICategoryViewModel.Deactivate()
        {
        }

        /// <summary>
        /// The argument is never read. Every failure is turned into log entries rather than thrown
        /// to the caller.
        /// </summary>
        private async Task Send(object e)
        {
            // A missing or unconnectable selection is reported in the log, not by message box.
            if (!Application.Current.GetCurrentSelectedDeviceAndCanConnect(out string id, out string model, out DevTreeNodeType type, out object instance, out bool? isOnline))
            {
                PublishErrorLog(MessageDirection.Send, (string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"));
                return;
            }
            // An explicit false blocks the send; null, meaning unknown, is allowed through.
            if (isOnline.HasValue && !isOnline.Value)
            {
                PublishErrorLog(MessageDirection.Send, (string)Application.Current.FindResourceSafe("Msg_Device_Must_Online"));
                return;
            }
            // Only a missing model raises a message box.
            if (string.IsNullOrEmpty(model))
            {
                Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe("Msg_Not_Select_Device"), string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }


            // Empty input sends nothing and logs nothing.
            if (string.IsNullOrEmpty(this.atCommandInput)) return;
            // AT commands are sent with a trailing CRLF.
            string cmd = this.atCommandInput + "\r\n";

            try
            {
                //加入前端发送记录

                this.PublishSendLog(cmd);
                switch (type)
                {
                    // Cloud devices; replies have 10 seconds. A failed send rethrows its exception
                    // so the catch blocks below classify it.
                    case DevTreeNodeType.Device:
                        {
                            (bool p, ATCommandResult r, Exception ex) = await this.deviceManager.TrySendCloudATCmdParseRaw(model, cmd, TimeSpan.FromSeconds(10), encoding);

                            Thread.SpinWait(2);

                            if (p)
                            {
                                this.PublishRecvLog(cmd, r);
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                        break;
                    // Local devices go over the socket JSON path with the same 10-second limit and
                    // error handling.
                    case DevTreeNodeType.LocalDevice:
                        {
                            (bool p, ATCommandResult r, Exception ex) = await this.deviceManager.TrySendSocketJsonATCmdParseRaw(model, cmd, TimeSpan.FromSeconds(10), encoding);
                            Thread.SpinWait(2);
                            if (p)
                            {
                                this.PublishRecvLog(cmd, r);
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                        break;
                    // Other node types send nothing, though the send entry is already logged.
                    default:
                        return;
                }
            }
            catch (TaskCanceledException tex)
            {
                // Timeouts show as a bare "Timeout" receive error, with the escaped command kept
                // in the logger.
                this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, "Timeout", TraceType.Error));
                this.logger.Error($"Recvive AT command timeout! {cmd.ReplaceToEscapes()}", tex, nameof(ManualViewModel));
            }
            catch (AtResultNotMatchedException mex)
            {
                // Shows the device's raw, escaped reply, so the user sees what failed to match.
                this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, mex.RawResult.ReplaceToEscapes(), TraceType.Error));
                this.logger.Error($"AT command match failed! {cmd.ReplaceToEscapes()} recv:[{mex.RawResult.ReplaceToEscapes()}]", mex, nameof(ManualViewModel));
            }
            catch (JsonWriterException jex)
            {
                this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, "Cmd serialize failed!", TraceType.Error));
                this.logger.Error($"AT command json serialize failed! {cmd.ReplaceToEscapes()}", jex, nameof(ManualViewModel));
            }
            catch (FenrinixMqttMessageDeserializeException dex)
            {
                // A message starting "raw:" carries the reply; Substring(4) removes exactly that
                // prefix before display.
                if (dex.Message.StartsWith("raw:"))
                {
                    this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, $"Cmd deserialize failed![{dex.Message.Substring(4)}]", TraceType.Error));
                }
                else
                {
                    this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, $"Cmd deserialize failed!", TraceType.Error));
                }
                this.logger.Error($"AT command json deserialize failed! {cmd.ReplaceToEscapes()}", dex, nameof(ManualViewModel));
            }
            catch (FenrinixATCommandParseException ex)
            {
                this.PublishErrorLog(MessageDirection.Recv, ex.Message);
                this.logger.Error($"AT command json parse failed! {cmd.ReplaceToEscapes()}", ex, nameof(ManualViewModel));
            }
            catch (Exception ex)
            {
                // The fallback is logged on the send side, unlike the specific cases above.
                this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Send, ex.Message, TraceType.Error));
                this.logger.Error($"some error! {cmd.ReplaceToEscapes()}", ex, nameof(ManualViewModel));
            }
        }

        /// <summary>
        /// Sends only on Return and marks the key handled so the input box does not take it. Other
        /// keys finish at once.
        /// </summary>
        private Task EnterSend(object e)
        {
            if (((KeyEventArgs)e).Key == Key.Return)
            {
                ((KeyEventArgs)e).Handled = true;
                return this.Send(null);
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Despite the name, entries are logged at Warning level, not Error.
        /// </summary>
        private void PublishErrorLog(MessageDirection messageDirection, string error)
        {
            this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, messageDirection, error, TraceType.Warning));
        }

        private void PublishSendLog(string cmd)
        {
            this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Send, cmd, TraceType.Information));
        }
        /// <summary>
        /// Raw replies to standard commands are parsed again against all result types. Commands
        /// matched by IsNotStandardCommand stay raw. A Success-compatible or still-raw reply logs
        /// as information, anything else as an error.
        /// </summary>
        private void PublishRecvLog(string cmd, ATCommandResult atResult)
        {
            ATCommandResult result;
            if (atResult.Type == ATCommandResultType.Raw && !IsNotStandardCommand(cmd))
            {
                result = ATCommandResult.ParseATResult(cmd, atResult.Raw, ATCommandResultType.All);
            }
            else
            {
                result = atResult;
            }

            if (result.Type == ATCommandResultType.Raw)
            {
                this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, result.Raw, TraceType.Information));
            }
            else
            {
                // True when every flag set in result.Type is also part of Success.
                if (ATCommandResultType.Success.HasFlag(result.Type))
                {
                    this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, result.Raw, TraceType.Information));
                }
                else
                {
                    this.logEvent.Publish(new SimpleRecvSendedLogEventArgs(ManualPanel.LogEventId, MessageDirection.Recv, result.Raw, TraceType.Error));
                }
            }
        }

        /// <summary>
        /// Case-insensitive prefix test, so "AT+PINGSVR=1" matches. To add more such commands,
        /// extend the array.
        /// </summary>
        internal static bool IsNotStandardCommand(string cmd)
        {
            var s = new[]{"at+pingsvr="};
            bool flag = false;
            foreach (var k in s)
            {
                flag = flag || cmd.StartsWith(k, StringComparison.OrdinalIgnoreCase);
            }

            return flag;
        }
    }
}
