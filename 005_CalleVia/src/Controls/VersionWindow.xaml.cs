/*
 * Shows the running version and drives an update check and install through the integer state: 0
 * checking, 1 no update, 2 newer version offered, 3 updating. Loading schedules CheckUpdate, which
 * asks UpdateManager, updates the status text and button, and calls InstallFile for an accepted or
 * mandatory update. InstallFile downloads the file while ProgressAction moves the bar, then opens
 * the file and shuts the application down. OnClosing reads state to block closing while checking
 * or updating.
 */
using MahApps.Metro.Controls;
using Serilog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CyroTo.Abstractions;
using CyroTo.UI;
using CyroTo.UI.Wpf;
using CyroTo.Utils;
using CalleVia.Utils;

namespace CalleVia.Controls
{
    /// <summary>
    /// 版本信息
    /// </summary> 
    public partial class VersionWindow : MetroWindow
    {
        // 0 检索中 1未找到可用更新 2找到新版 3更新中

        private const string LOG_GROUP = "About";
        private readonly UpdateManager updateManager;
        private readonly ISimpleLogger logger;
        private readonly CacheFilesHelper cacheFilesHelper;
        /// <summary>
        /// Read by btn_Check_Click and OnClosing, and written from CheckUpdate, which can run off
        /// the UI thread.
        /// </summary>
        private int state;
        /// <summary>
        /// Set to true only once installing starts; ProgressAction drops reports while it is false.
        /// </summary>
        private bool showProgress;

        /// <summary>
        /// 版本信息
        /// </summary> 
        public VersionWindow(UpdateManager updateManager, ISimpleLogger logger, CacheFilesHelper cacheFilesHelper)
        {
            InitializeComponent();
            this.updateManager = updateManager ?? throw new ArgumentNullException(nameof(updateManager));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.cacheFilesHelper = cacheFilesHelper ?? throw new ArgumentNullException(nameof(cacheFilesHelper));

            state = 0;
            btn_Check.IsEnabled = false;
            txt_CheckedStatus.SetResourceReference(TextBlock.TextProperty, "Version_Version_Check_Update_Checking");
        }

        private void ThisWindow_Loaded(object sender, RoutedEventArgs e)
        {
            txt_Versaion.Text = App.GetCurrentVersion();
            // After one second the check runs in a task continuation, not in the Loaded handler,
            // so CheckUpdate reaches controls through Application.Current.Invoke.
            Task.Delay(1000).ContinueWith(async t => await CheckUpdate());
        }

        private void btn_Check_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while a check or an install is in progress.
            if (state == 0 ||
                state == 3)
                return;

            if (state == 1 ||
                state == 2)
            {
                pb_Progress.Visibility = Visibility.Hidden;
                state = 0;
                btn_Check.IsEnabled = false;
                txt_CheckedStatus.SetResourceReference(TextBlock.TextProperty, "Version_Version_Check_Update_Checking");
                // Not awaited; CheckUpdate catches its own exceptions and falls back to state 1.
                CheckUpdate();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing is allowed only in states 1 and 2. In states 0 and 3 it is cancelled until
            // the check ends or the install shuts the application down.
            if (state == 1 ||
                state == 2)
                base.OnClosing(e);
            else
                e.Cancel = true;
        }

        private async Task CheckUpdate()
        {
            try
            {
                var result = await updateManager.CheckUpdate();
                switch (result.result)
                {
                    case UpdateResult.No:
                    // Any result not matched below takes the no-update path.
                    default:
                        state = 1;
                        Application.Current.Invoke(() =>
                        {
                            btn_Check.IsEnabled = true;
                            txt_CheckedStatus.SetResourceReference(TextBlock.TextProperty, "Version_Version_Check_Update_Newest");
                        });
                        break;
                    case UpdateResult.NoWithNew:

                        state = 2;
                        Application.Current.Invoke(() =>
                        {
                            btn_Check.IsEnabled = true;
                            txt_CheckedStatus.Text = result.version;
                        });

                        // Any answer other than OK leaves state at 2, so the user can close the
                        // window or check again.
                        if (Application.Current.ShowWindowsConfirm(this, string.Format((string)Application.Current.FindResourceSafe("Main_Update_Confirm"), result.version), "") == MessageBoxResult.OK)
                        {
                            if (!GlobalHelper.Default.CanMainFormClose())
                            {
                                Application.Current.ShowWindowsMessageBox(this, (string)Application.Current.FindResourceSafe("Main_Can_Not_Upgrade_Because_Transmission"), "");
                                break;
                            }

                            state = 3;
                            showProgress = true;
                            Application.Current.Invoke(() =>
                            {
                                pb_Progress.Visibility = Visibility.Visible;
                                btn_Check.IsEnabled = false;
                            });

                            // ConfigureAwait(false) keeps the install off the UI thread, so later
                            // control access goes through Invoke.
                            await Task.Delay(100).ConfigureAwait(false);
                            await InstallFile().ConfigureAwait(false);
                        }
                        break;

                    case UpdateResult.Yes:

                        // A Yes result installs without asking. State 3 is set first, so closing
                        // is blocked during the main-form check.
                        state = 3;
                        Application.Current.Invoke(() =>
                        {
                            btn_Check.IsEnabled = true;
                            txt_CheckedStatus.Text = result.version;
                        });

                        if (!GlobalHelper.Default.CanMainFormClose())
                        {
                            Application.Current.ShowWindowsMessageBox(this, (string)Application.Current.FindResourceSafe("Main_Can_Not_Upgrade_Because_Transmission"), "");
                            // Back to 1 so the window can close after the refusal message.
                            state = 1;
                            break;
                        }

                        showProgress = true;
                        Application.Current.Invoke(() =>
                        {
                            btn_Check.IsEnabled = false;
                            pb_Progress.Visibility = Visibility.Visible;
                        });

                        await Task.Delay(100).ConfigureAwait(false);
                        await InstallFile().ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure in checking, downloading or opening the file lands here, re-enabling
                // the button and closing.
                state = 1;
                showProgress = false;
                Application.Current.Invoke(() =>
                {
                    pb_Progress.Visibility = Visibility.Hidden;
                    btn_Check.IsEnabled = true;
                    txt_CheckedStatus.SetResourceReference(TextBlock.TextProperty, "Version_Version_Check_Update_Newest");
                });
                logger.Error("Check updates error!", ex, LOG_GROUP);
            }
        }

        private async Task InstallFile()
        {
            var path = await updateManager.DownloadFile(ProgressAction);
            cacheFilesHelper.AppendToFile("update", path);

            try
            {
                // A failure to close OPC is only logged; the install continues.
                OpcHelper.CloseOpc();
            }
            catch (Exception ex)
            {
                logger.Warning("Update to close opc failed!", LOG_GROUP, ex);
            }

            try
            {
                // If opening the file throws, the finally block still runs and shuts the
                // application down before the rethrow reaches CheckUpdate.
                path.OpenFile();
            }
            catch
            {
                throw;
            }
            finally
            {
                // 创建系统互斥锁
                var mutex = new Mutex(false, "{BD0BECBA-1B33-4DE4-B190-8F68080C9023}", out var createdNew);
                try
                {
                    // createdNew is false when the named mutex already exists; then a single
                    // process named UpdateChecker, if found, is killed.
                    if (!createdNew)
                    {
                        Process.GetProcessesByName("UpdateChecker").SingleOrDefault()?.Kill();
                    }

                    // Shutdown runs through Application.Current.Invoke with exit code 10005.
                    Application.Current.Invoke(() => Application.Current.Shutdown(10005));//退出当前程序
                }
                finally
                {
                    mutex?.Dispose();
                }
            }
        }

        private async void ProgressAction(long p)
        {
            await Task.Run(() =>
            {
                // Reports from the download are dropped until showProgress is set, so the bar
                // moves only once it is visible.
                if (showProgress)
                {
                    Application.Current.Invoke(() => pb_Progress.Value = p);
                }
            });
        }
    }
}
