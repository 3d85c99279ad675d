/*
 * Drives a toggle button that starts or stops an external OPC server process and shows its state.
 * On first load it checks whether the server is already running. If so, it attaches to the single
 * matching process and connects to its named pipe in the background. The toggle command then
 * starts the server, by attaching to or launching the process, enabling auto start and connecting
 * the pipe, or stops it, by sending a two-byte close command over the pipe, killing the process
 * and disabling auto start. The isStartedNet flag, set only through SewitchUIState, decides which
 * way the toggle goes and drives the button's style and text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyroTo.Abstractions;
using CyroTo.Configurations;
using CyroTo.UI.Events;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Controls.Dialogs;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.Utils;
using CalleVia.Configurations;
using CalleVia.Utils;

namespace CalleVia.Modules.LeftUnder
{
    public class LeftUnderPanelViewModel : BaseViewModel
    {
        /// <summary>
        /// Fallback process name, used when the custom config gives no OpcServerExe.
        /// </summary>
        const string OPC_EXE_NAME_DEFAULT = "EltaTia";
        const string LOG_GROUP = "LeftUnderPanel";
        /// <summary>
        /// Pipe connect timeout in milliseconds: 60000 means a connect attempt can block for up to
        /// 60 seconds.
        /// </summary>
        const int OPC_PIPE_CONNECT_TIMEOUT = 60000;
        /// <summary>
        /// Name without the ".exe" extension. It is used both for GetProcessesByName and to build
        /// the launch path under opcserver86.
        /// </summary>
        private string OPC_EXE_NAME = OPC_EXE_NAME_DEFAULT;
        private readonly IUserManager userManager;
        private readonly ISimpleLogger logger;
        private readonly IMqttManager mqttManager;
        private readonly ConfigHelper configHelper;

        /// <summary>
        /// Makes Loaded do its work only on the first call; it is cleared in Loaded's finally
        /// block.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// Process being tracked, whether launched here or attached to. It is set to null after a
        /// kill.
        /// </summary>
        private Process opcClassicProcess;
        /// <summary>
        /// True while the UI shows the server as running. SwitchOpcClassic reads it to choose
        /// between start and stop.
        /// </summary>
        private bool isStartedNet = false;
        /// <summary>
        /// Re-entrancy flag for SwitchOpcClassic: 1 while a toggle is in progress, 0 otherwise.
        /// </summary>
        private int calling_SwitchOpc = 0;

        /// <summary>
        /// Starts in the stopped look: dark style and "OPC " followed by the Enable resource text.
        /// </summary>
        private string enableOpcClassicBtnContent = OpcBtnContentFormat((string)Application.Current.FindResourceSafe(Strings.Btn_Enable));
        private Style enableOpcClassicBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
        /// <summary>
        /// Pipe to the server, assigned by ConnectToOpcServerPipe and closed and nulled when the
        /// process exits.
        /// </summary>
        private NamedPipeClientStream clientStream;
        /// <summary>
        /// Background pipe connection started by Loaded. StopClassic and CloseOpc wait on it before
        /// writing to clientStream.
        /// </summary>
        private Task connectOpcWhenLoad;
        /// <summary>
        /// Two-byte reply buffer, compared with OpcHelper.CloseCmdRecv after sending the close
        /// command.
        /// </summary>
        private byte[] recvBuf = new byte[2];

        public LeftUnderPanelViewModel(IUserManager userManager, ISimpleLogger logger, IMqttManager mqttManager, ConfigHelper configHelper)
        {
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.mqttManager = mqttManager ?? throw new ArgumentNullException(nameof(mqttManager));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));

            // Blocks synchronously on the async config read. If the config is null or its
            // OpcServerExe is empty, the default name is kept.
            var temp = configHelper.GetJsonFileConfigAsync<CustomConfig>("custom").GetAwaiter().GetResult()?.OpcServerExe;
            if (!string.IsNullOrEmpty(temp))
            {
                OPC_EXE_NAME = temp;
            }
            else
            {
                OPC_EXE_NAME = OPC_EXE_NAME_DEFAULT;
            }
        }

        /// <summary>
        /// Each get returns a new command instance wrapping the handler.
        /// </summary>
        public ICommand LoadedCommand
        {
            get
            {
                return new AnotherCommandImplementation(Loaded);
            }
        }

        public ICommand SwitchOpcClassicCommand
        {
            get
            {
                return new AnotherCommandImplementation(SwitchOpcClassic);
            }
        }

        public string EnableOpcClassicBtnContent
        {
            get => enableOpcClassicBtnContent;
            // The setter adds the "OPC " prefix, so callers pass only the resource text; for
            // example, assigning "Disable" stores "OPC Disable".
            set => SetProperty(ref enableOpcClassicBtnContent, OpcBtnContentFormat(value));
        }

        public Style EnableOpcClassicBtnStyle { get => enableOpcClassicBtnStyle; set => SetProperty(ref enableOpcClassicBtnStyle, value); }
        public ICommand OpenCommand
        {
            get
            {
                return new AnotherCommandImplementation(Open);
            }
        }

        /// <summary>
        /// Runs once per view-model. A running server must map to exactly one process named
        /// OPC_EXE_NAME; anything else ends in the stopped UI state and a message box.
        /// </summary>
        private void Loaded(object obj)
        {
            if (first)
            {
                string showError = null;
                try
                {
                    if (OpcHelper.CheckIsOpcClassicRun())
                    {
                        // Zero matches and more than one match both lead to the same error.
                        if (Process.GetProcessesByName(OPC_EXE_NAME).Count() != 1)
                        {
                            throw new Exception((string)Application.Current.FindResourceSafe(Strings.Opc_Opend_Muti_Error));
                        }
                        else
                        {
                            // The UI is marked as started before the pipe connects, because the
                            // connection finishes later on a background task.
                            SewitchUIState(true);
                            opcClassicProcess = Process.GetProcessesByName(OPC_EXE_NAME).Single();
                            opcClassicProcess.EnableRaisingEvents = true;
                            opcClassicProcess.Exited += OpcClassicProcess_Exited;

                            // Connecting off the UI thread avoids a freeze of up to 60 seconds.
                            // The task's bool result is not checked here.
                            connectOpcWhenLoad = Task.Run(() =>
                            {
                                return ConnectToOpcServerPipe();
                            });
                        }
                    }
                    else
                    {
                        SewitchUIState(false);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("load opc server failed!", ex, LOG_GROUP);

                    showError = ex.Message;

                    SewitchUIState(false);
                }
                finally
                {
                    // Cleared even when loading fails, so a later Loaded call does not retry.
                    first = false;

                    if (!string.IsNullOrEmpty(showError))
                    {
                        Application.Current.ShowMainWindowsMessageBox(showError);
                    }
                }
            }
        }

        /// <summary>
        /// Interlocked.Exchange returns the previous value. If it was already 1, a toggle is still
        /// running and this click is ignored.
        /// </summary>
        private void SwitchOpcClassic(object sender)
        {
            if (Interlocked.Exchange(ref calling_SwitchOpc, 1) != 0)
            {
                return;
            }

            // Runs on the thread pool. StartClassic and StopClassic do their work synchronously
            // and return already completed tasks.
            Task.Run(async () =>
            {
                try
                {
                    if (!isStartedNet)
                    {
                        if (await StartClassic())
                        {
                            SewitchUIState(true);
                        }
                    }
                    else
                    {
                        if (await StopClassic())
                        {
                            SewitchUIState(false);
                        }
                    }
                }
                finally
                {
                    // Reset in finally, so an exception inside the toggle still allows later
                    // clicks.
                    Interlocked.Exchange(ref calling_SwitchOpc, 0);
                }
            });
        }

        /// <summary>
        /// Opens a fixed web page in the default browser.
        /// </summary>
        private void Open(object obj)
        {
            BrowserExtension.OpenBrowser(@"https://account.example/mp_scada");
        }

        /// <summary>
        /// Needs a live MQTT connection. Without one it shows a message and returns false before
        /// any progress dialog opens.
        /// </summary>
        private Task<bool> StartClassic()
        {
            if (!mqttManager.CheckIsConnected())
            {
                Application.Current.ShowMainWindowsMessageBox((string)Application.Current.FindResourceSafe(Strings.Main_Left_Under_OPC_Net_Error));
                return Task.FromResult(false);
            }

            ProgressDialog process = null;
            string showError = null;

            try
            {
                process = Application.Current.ShowProgressDialog();

                // If a server is already running, it attaches to that process instead of launching
                // a second one.
                if (OpcHelper.CheckIsOpcClassicRun())
                {
                    if (Process.GetProcessesByName(OPC_EXE_NAME).Count() != 1)
                    {
                        throw new Exception((string)Application.Current.FindResourceSafe(Strings.Opc_Opend_Muti_Error));
                    }
                    else
                    {
                        opcClassicProcess = Process.GetProcessesByName(OPC_EXE_NAME).Single();
                        logger.Verbose("Found opc server opened.", "DefaultVerbose");
                    }
                }
                else
                {
                    // A CloudConfiguration login passes the raw password as the token argument;
                    // any other login type passes UToken.
                    var tokenArg = userManager.CurrentUser.LoggedType == LoggedType.CloudConfiguration ? userManager.CurrentUser.RawPassword :
                                            userManager.CurrentUser.UToken;

                    // Auto start is turned on before launching. A failure here is only logged, and
                    // the launch still happens.
                    SetAutoStart(@"opcserver86", true);

                    // Passes the numeric LoggedType and the account as arguments. The executable
                    // path is opcserver86 combined with the configured name plus ".exe".
                    opcClassicProcess = OpcHelper.StartOpcClassic(Path.Combine("opcserver86", $"{OPC_EXE_NAME}.exe"), $"{(int)userManager.CurrentUser.LoggedType} {userManager.CurrentUser.Account}", tokenArg);
                }

                // Subscribing to Exited ensures that if the server process ends, the pipe is
                // closed and the button returns to its stopped look.
                opcClassicProcess.EnableRaisingEvents = true;
                opcClassicProcess.Exited += OpcClassicProcess_Exited;

                // A failed pipe connection becomes an exception, so this method returns false and
                // shows the Opc_Start_Failed text.
                if (!ConnectToOpcServerPipe())
                {
                    throw new Exception((string)Application.Current.FindResourceSafe(Strings.Opc_Start_Failed));
                }

                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                showError = e.Message;

                logger.Error("Start opc server failed!", exception: e, group: LOG_GROUP);
                return Task.FromResult(false);
            }
            finally
            {
                // The progress dialog is closed on every path; any error message is shown only
                // after it closes.
                Application.Current.CloseDialog(process);

                if (!string.IsNullOrEmpty(showError))
                {
                    Application.Current.ShowMainWindowsMessageBox(showError);
                }
            }
        }

        private Task<bool> StopClassic()
        {
            ProgressDialog process = null;

            string showError = null;

            try
            {
                process = Application.Current.ShowProgressDialog();

                // Waits with no time limit for the load-time connection so clientStream is
                // assigned before use. The task is then cleared so later stops skip this wait.
                if (connectOpcWhenLoad != null)
                {
                    logger.Verbose("stop opc server,waiting connectOpcWhenLoad", LOG_GROUP);
                    connectOpcWhenLoad.GetAwaiter().GetResult();
                    connectOpcWhenLoad = null;
                    logger.Verbose("stop opc server,connectOpcWhenLoad connected", LOG_GROUP);
                }

                try
                {
                    logger.Verbose("stop opc server,send close cmd.", LOG_GROUP);
                    // Sends two bytes of CloseCmd and reads up to two reply bytes. The process is
                    // killed here only if the reply matches CloseCmdRecv.
                    clientStream.Write(OpcHelper.CloseCmd, 0, 2);
                    clientStream.Read(recvBuf, 0, recvBuf.Length);

                    // SequenceCompareTo returns 0 only when both spans have the same length and
                    // the same bytes.
                    if (recvBuf.AsSpan().SequenceCompareTo(OpcHelper.CloseCmdRecv.AsSpan()) == 0)
                    {
                        logger.Verbose("stop opc server,recvd close result.", LOG_GROUP);

                        MethodExtensions.TryDo(() =>
                        {
                            opcClassicProcess.Kill();
                            opcClassicProcess.Close();
                            opcClassicProcess = null;
                        });
                    }
                }
                catch (Exception e)
                {
                    logger.Warning("close opcserver cmd failed!", exception: e, group: LOG_GROUP);
                    MethodExtensions.TryDo(() =>
                    {
                        opcClassicProcess.Kill();
                        opcClassicProcess.Close();
                        opcClassicProcess = null;
                    });
                }
                finally
                {
                    // Auto start is turned off whether or not the close exchange succeeded.
                    SetAutoStart(@"opcserver86", false);
                }

                // Returns true once the close sequence has run, even if the reply did not match
                // and no kill happened.
                return Task.FromResult(true);
            }
            catch (Exception e)
            {
                logger.Error("close opcserver failed!", exception: e, group: LOG_GROUP);

                showError = e.Message;

                return Task.FromResult(false);
            }
            finally
            {
                Application.Current.CloseDialog(process);

                if (!string.IsNullOrEmpty(showError))
                {
                    Application.Current.ShowMainWindowsMessageBox(showError);
                }
            }
        }

        /// <summary>
        /// Connects to the local pipe "OpcOperationPipe" with impersonation allowed, blocking up to
        /// OPC_PIPE_CONNECT_TIMEOUT. On timeout or any error it logs and returns false instead of
        /// throwing; clientStream is replaced only on success.
        /// </summary>
        private bool ConnectToOpcServerPipe()
        {
            try
            {
                logger.Verbose("connecting OpcServer", LOG_GROUP);

                var namedPipeClientStream = new NamedPipeClientStream(".", "OpcOperationPipe", PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Impersonation);
                namedPipeClientStream.Connect(OPC_PIPE_CONNECT_TIMEOUT);

                clientStream = namedPipeClientStream;

                logger.Verbose("Connected to OpcServer", LOG_GROUP);
                return true;
            }
            catch (Exception e)
            {
                logger.Warning("ConnectToOpcServerPipe failed!", group: LOG_GROUP, exception: e);
                return false;
            }
        }

        /// <summary>
        /// Process.Exited is raised on a thread-pool thread. It closes the pipe, if there is one,
        /// and switches the UI to stopped.
        /// </summary>
        private void OpcClassicProcess_Exited(object sender, EventArgs e)
        {
            logger.Verbose("opc server process exited.", LOG_GROUP);

            if (clientStream != null)
            {
                clientStream.Close();
                clientStream = null;
            }

            SewitchUIState(false);
        }

        /// <summary>
        /// The single place where isStartedNet changes. Started shows the accent style with Disable
        /// text; stopped shows the dark style with Enable text.
        /// </summary>
        private void SewitchUIState(bool start)
        {
            if (start)
            {
                isStartedNet = true;
                EnableOpcClassicBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedAccentButton");
                EnableOpcClassicBtnContent = (string)Application.Current.FindResourceSafe(Strings.Btn_Disable);
            }
            else
            {
                isStartedNet = false;
                EnableOpcClassicBtnStyle = (Style)Application.Current.FindResourceSafe("MaterialDesignRaisedDarkButton");
                EnableOpcClassicBtnContent = (string)Application.Current.FindResourceSafe(Strings.Btn_Enable);
            }
        }

        /// <summary>
        /// Failures are logged as warnings and swallowed, so start and stop continue either way.
        /// </summary>
        private void SetAutoStart(string path, bool auto)
        {
            try
            {
                logger.Verbose("set opc auto start", group: LOG_GROUP);

                OpcHelper.SetAutoStartNew(path, auto);
            }
            catch (Exception e)
            {
                logger.Warning("set opc auto start failed!", group: LOG_GROUP, exception: e);
            }
        }

        /// <summary>
        /// Runs the same close exchange as StopClassic but without dialogs or UI updates. It waits
        /// at most 5 seconds for the load-time connection instead of indefinitely.
        /// </summary>
        internal void CloseOpc()
        {
            if (connectOpcWhenLoad != null)
            {
                Task.WaitAny(new[] { connectOpcWhenLoad }, 5000);
            }

            try
            {
                logger.Verbose("stop opc server,send close cmd.", LOG_GROUP);
                clientStream.Write(OpcHelper.CloseCmd, 0, 2);
                clientStream.Read(recvBuf, 0, recvBuf.Length);

                if (recvBuf.AsSpan().SequenceCompareTo(OpcHelper.CloseCmdRecv.AsSpan()) == 0)
                {
                    logger.Verbose("stop opc server,recvd close result.", LOG_GROUP);

                    MethodExtensions.TryDo(() =>
                    {
                        opcClassicProcess.Kill();
                        opcClassicProcess.Close();
                        opcClassicProcess = null;
                    });
                }
            }
            catch (Exception e)
            {
                logger.Warning("close opcserver failed!", exception: e, group: LOG_GROUP);
                MethodExtensions.TryDo(() =>
                {
                    opcClassicProcess.Kill();
                    opcClassicProcess.Close();
                    opcClassicProcess = null;
                });
            }
            finally
            {
                SetAutoStart(@"opcserver86", false);
            }
        }

        /// <summary>
        /// Reloads the button text in the new language for the current state; the setter adds the
        /// "OPC " prefix again.
        /// </summary>
        protected override void OnChangeLang(SettingChangedEventArgs e)
        {
            if (isStartedNet)
            {
                EnableOpcClassicBtnContent = (string)Application.Current.FindResourceSafe(Strings.Btn_Disable);
            }
            else
            {
                EnableOpcClassicBtnContent = (string)Application.Current.FindResourceSafe(Strings.Btn_Enable);
            }
        }

        /// <summary>
        /// Example: "Enable" becomes "OPC Enable".
        /// </summary>
        static string OpcBtnContentFormat(string enable)
        {
            return string.Format("OPC {0}", enable);
        }
    }
}
