/*
 * Drives a WPF panel that starts and stops an external EltaTia process and shows whether it is
 * running. On its first load, Loaded uses a named mutex to check whether the process is already
 * running, and if so attaches to it. The toggle command then kills the attached process or
 * launches a new one with the current user's credentials. Each path that changes the run state
 * ends in SewitchUIState, which sets the started flag, clears StartOpcClassic and swaps the
 * button's label and brush resources. The process's Exited event also routes there, so an outside
 * exit resets the panel too.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using CyroTo.Abstractions;
using CyroTo.UI.Wpf;
using CalleVia.Utils;

namespace CalleVia.Modules.OPCServer
{
    public class OPCServerPanelViewModel : CyroTo.UI.Wpf.Mvvm.BaseViewModel
    {

        private readonly CyroTo.Abstractions.IUserManager userManager;
        /// <summary>
        /// Process being watched. Loaded or StartClassic sets it and StopClassic clears it, and its
        /// Exited event resets the panel when it ends on its own.
        /// </summary>
        private Process? opcClassicProcess = null;
        private bool isStartedNet = false;
        /// <summary>
        /// Makes Loaded do its detection only on the first load of this instance, so reloading the
        /// view does not subscribe to Exited a second time.
        /// </summary>
        private bool first = true;
        private bool startOpcClassic = false;
        /// <summary>
        /// The starting label and brush equal what SewitchUIState(false) sets, so the panel opens
        /// in the stopped state.
        /// </summary>
        private string enableOpcClassicBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
        private SolidColorBrush enableOpcClassicBtnColor = (SolidColorBrush)Application.Current.FindResourceSafe("PrimaryHueMidBrush");

        public OPCServerPanelViewModel(IUserManager userManager)
        {
            this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
        }
        public ICommand LoadedCommand { get { return new CyroTo.UI.Wpf.Domain.AnotherCommandImplementation(Loaded); } }

        public bool IsStartedNet { get => isStartedNet; set => SetProperty(ref isStartedNet, value); }

        public ICommand SwitchOpcClassicCommand { get { return new CyroTo.UI.Wpf.Domain.AnotherCommandImplementation(SwitchOpcClassic); } }

        /// <summary>
        /// SwitchOpcClassic sets this true when a toggle begins and SewitchUIState sets it false,
        /// so it is true while a switch is in progress.
        /// </summary>
        public bool StartOpcClassic { get => startOpcClassic; set => SetProperty(ref startOpcClassic, value); }
        public string EnableOpcClassicBtnContent { get => enableOpcClassicBtnContent; set => SetProperty(ref enableOpcClassicBtnContent, value); }
        public SolidColorBrush EnableOpcClassicBtnColor { get => enableOpcClassicBtnColor; set => SetProperty(ref enableOpcClassicBtnColor, value); }

        private void Loaded(object obj)
        {
            if(first)
            {               
                if(CheckIsOpcClassicRun())
                {
                    SewitchUIState(true);
                    // Single expects exactly one process named EltaTia and throws if there are
                    // none or several.
                    opcClassicProcess = System.Diagnostics.Process.GetProcessesByName("EltaTia").Single();
                    // Exited is raised only when EnableRaisingEvents is true.
                    opcClassicProcess.EnableRaisingEvents = true;
                    opcClassicProcess.Exited += OpcClassicProcess_Exited;
                }
                else
                {
                    SewitchUIState(false);
                }

                first = false;
            }
        }

        #region ClassicOpcButton
        private async void SwitchOpcClassic(object sender)
        {
            StartOpcClassic = true;
            // The direction follows isStartedNet: a running process is stopped, otherwise one is
            // started, and the panel changes only when the step reports success.
            if(isStartedNet)
            {
                bool result = await StopClassic();
                if(result)
                    SewitchUIState(false);
            }
            else
            {
                bool result = await StartClassic();
                if(result)
                    SewitchUIState(true);

            }
        }
        /// <summary>
        /// Runs synchronously and returns a completed task, so the await in SwitchOpcClassic
        /// resumes at once. Any exception becomes false, and its message is shown after the
        /// progress dialog closes.
        /// </summary>
        private Task<bool> StartClassic()
        {
            CyroTo.UI.Wpf.Controls.Dialogs.ProgressDialog? progressDialog = null;
            string? ex = null;
            try
            {
                progressDialog = Application.Current.ShowProgressDialog();
                if(CheckIsOpcClassicRun())
                {
                    // When something already holds the mutex, this attaches to the running process
                    // instead of starting a second one.
                    opcClassicProcess = System.Diagnostics.Process.GetProcessesByName("EltaTia").Single();
                }
                else
                {
                    // Cloud configuration logins pass the password as the secret, and every other
                    // login type passes UToken.
                    string token = userManager.CurrentUser.LoggedType switch
                    {
                        LoggedType.CloudConfiguration =>
                                   userManager.CurrentUser.Password,
                        _ =>
                                   userManager.CurrentUser.UToken,

                    };

                    // The arguments are the login type as an integer and the account. For example,
                    // they read "2 acme" when the cast yields 2 and Account is acme. The secret
                    // goes through standard input.
                    opcClassicProcess = OpcHelper.StartOpcClassic(Path.Combine("opcserver86", "EltaTia.exe"), $"{(int)userManager.CurrentUser.LoggedType} {userManager.CurrentUser.Account}", token);
                }
                opcClassicProcess.EnableRaisingEvents = true;
                opcClassicProcess.Exited += OpcClassicProcess_Exited;
                return Task.FromResult(true);
            }
            catch(Exception e)
            {
                ex = e.Message;
                return Task.FromResult(false);
            }
            finally
            {
                Application.Current.CloseDialog(progressDialog);
                if(!string.IsNullOrEmpty(ex))
                    Application.Current.ShowMainWindowsMessageBox(ex);
            }
        }
        /// <summary>
        /// Expects opcClassicProcess to be set. If it is null, the resulting exception is caught,
        /// its message is shown and false is returned, so the panel stays unchanged.
        /// </summary>
        private Task<bool> StopClassic()
        {
            CyroTo.UI.Wpf.Controls.Dialogs.ProgressDialog? progressDialog = null;
            string? ex = null;
            try
            {
                progressDialog = Application.Current.ShowProgressDialog();
                // Close after Kill frees the Process object's resources. Clearing the field means
                // the next start must find or launch a process.
                this.opcClassicProcess!.Kill();
                this.opcClassicProcess!.Close();
                this.opcClassicProcess = null;
                return Task.FromResult(true);
            }
            catch(Exception e)
            {
                ex = e.Message;
                return Task.FromResult(false);
            }
            finally
            {
                Application.Current.CloseDialog(progressDialog);
                if(!string.IsNullOrEmpty(ex))
                    Application.Current.ShowMainWindowsMessageBox(ex);
            }
        }
        /// <summary>
        /// Raised when the watched process ends, whether it was killed here or exited by itself.
        /// </summary>
        private void OpcClassicProcess_Exited(object sender, System.EventArgs e)
        {
            SewitchUIState(false);
        }
        private void SewitchUIState(bool start)
        {
            if(start)
            {
                IsStartedNet = true;
                StartOpcClassic = false;
                EnableOpcClassicBtnColor = (SolidColorBrush)Application.Current.FindResourceSafe("SecondaryAccentBrush");
                EnableOpcClassicBtnContent = (string)Application.Current.FindResourceSafe("Btn_Disable");
            }
            else
            {
                IsStartedNet = false;
                StartOpcClassic = false;
                EnableOpcClassicBtnColor = (SolidColorBrush)Application.Current.FindResourceSafe("PrimaryHueMidBrush");
                EnableOpcClassicBtnContent = (string)Application.Current.FindResourceSafe("Btn_Enable");
            }
        }
        /// <summary>
        /// Creating a mutex named EltaTia reports in newMutex whether it already existed. An
        /// existing one means some process holds that name, which is taken here as EltaTia running.
        /// The mutex is disposed at once.
        /// </summary>
        private static bool CheckIsOpcClassicRun()
        {
            using Mutex mutex = new(true, "EltaTia", out bool newMutex);
            return !newMutex;
        }


        #endregion ClassicOpcButton

    }
}
