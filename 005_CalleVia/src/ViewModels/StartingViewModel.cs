/*
 * Runs the splash window's startup sequence once the window loads. After a fixed delay it deletes
 * installers left by an earlier update and checks for a newer version, which it may download and
 * launch. It then checks required components, installing some of them when missing. Problems are
 * gathered into a numbered message, shown, and the window closes with DialogResult false;
 * otherwise it closes with true. The work runs on a thread-pool task, so window actions go through
 * Application.Current.Invoke. The "update" cache file connects runs: DownloadUpdate records the
 * installer path there and the next start deletes that installer.
 */
namespace CalleVia.ViewModels;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using CyroTo;
using CyroTo.Abstractions;
using CyroTo.AutoUpdate;
using CyroTo.AutoUpdate.Configurations;
using CyroTo.Configurations;
using CyroTo.Usbip.Utils;
using CyroTo.UI.Wpf;
using CyroTo.UI.Wpf.Domain;
using CyroTo.UI.Wpf.Mvvm;
using CyroTo.Utils;
using CyroTo.VirtualPcap.Utils;
using CyroTo.VirtualPort;
using CalleVia.Utils;

public class StartingViewModel : BaseViewModel
{
    private const string LOG_GROUP = "starting";

    private readonly UpdateServiceAPI updateServiceAPI;

    private readonly ISimpleLogger logger;

    private readonly ConfigHelper configHelper;

    private readonly CacheFilesHelper cacheFilesHelper;

    /// <summary>
    /// Shown until Loaded changes it.
    /// </summary>
    private string runningText = (string)Application.Current.FindResourceSafe("Starting_Window_Initializing");

    /// <summary>
    /// DownloadUpdate switches the bar to determinate for the FTP download.
    /// </summary>
    private bool progressIndeterminate = true;

    private double progressValue;

    public StartingViewModel(
        UpdateServiceAPI updateServiceAPI,
        ISimpleLogger logger,
        ConfigHelper configHelper,
        CacheFilesHelper cacheFilesHelper)
    {
        this.updateServiceAPI = updateServiceAPI ?? throw new ArgumentNullException(nameof(updateServiceAPI));
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
        this.cacheFilesHelper = cacheFilesHelper ?? throw new ArgumentNullException(nameof(cacheFilesHelper));
    }

    public string RunningText
    {
        get => this.runningText;
        set => this.SetProperty(ref this.runningText, value);
    }

    public double ProgressValue
    {
        get => this.progressValue;
        set => this.SetProperty(ref this.progressValue, value);
    }

    public bool ProgressIndeterminate
    {
        get => this.progressIndeterminate;
        set => this.SetProperty(ref this.progressIndeterminate, value);
    }

    public ICommand LoadedCommand => new AnotherCommandImplementation(this.Loaded);

    /// <summary>
    /// The argument must be RoutedEventArgs whose Source is the starting window, or the cast
    /// throws. The checks are started fire-and-forget, so Loaded returns right after scheduling
    /// them.
    /// </summary>
    private async void Loaded(object e)
    {
        var startingWindow = (Window)((RoutedEventArgs)e).Source;
        // Gives the splash window 3 seconds on screen before any checks start.
        await Task.Delay(3000);

        _ = Task.Run(async () =>
        {
            this.RunningText = (string)Application.Current.FindResourceSafe("Starting_Window_Checking_Update");
            // Each line is a downloaded installer path from an earlier run. A file that cannot be
            // deleted is logged and skipped, and the list itself is deleted afterwards.
            var tempFiles = this.cacheFilesHelper.ReadAllFileLine("update");
            foreach (var tempFile in tempFiles)
            {
                try
                {
                    File.Delete(tempFile);
                }
                catch (Exception ex)
                {
                    this.logger.Warning("Delete temp file failed " + tempFile, LOG_GROUP, ex);
                }
            }

            this.cacheFilesHelper.ClearFile("update");

            try
            {
                this.logger.Verbose("read update config", LOG_GROUP);
                // A missing update config counts as enabled, so the check runs by default with a
                // null ApiPath.
                var updateConfig = await this.configHelper.GetJsonFileConfigAsync<UpdateConfig>("update");
                this.logger.Verbose($"readed update config {updateConfig?.Enable ?? true}", LOG_GROUP);
                if (updateConfig?.Enable ?? true)
                {
                    var apiPath = updateConfig?.ApiPath;
                    var currentVersion = App.GetCurrentVersion();
                    this.logger.Verbose("check update " + currentVersion, LOG_GROUP);
                    // The current version is sent with a "v" prefix, so 1.2.3 sends "v1.2.3".
                    var checkResult = await this.updateServiceAPI.CheckUpdate(
                        apiPath,
                        "v" + currentVersion);
                    this.logger.Verbose("checked update " + checkResult.Version, LOG_GROUP);
                    if (UpdateServiceAPI.CheckVersionNewer(checkResult.VersionNum, currentVersion))
                    {
                        // If CheckIfDownload returns true, the download starts straight away.
                        // Otherwise a confirm dialog over the starting window asks first, and only
                        // OK downloads.
                        if (UpdateServiceAPI.CheckIfDownload(
                            checkResult.Advice,
                            checkResult.VersionNum,
                            currentVersion,
                            false))
                        {
                            await this.DownloadUpdate(checkResult);
                        }
                        else if (
                            Application.Current.ShowWindowsConfirm(
                            startingWindow,
                            string.Format((string)Application.Current.FindResourceSafe("Main_Update_Confirm"), checkResult.VersionNum),
                            string.Empty) == MessageBoxResult.OK)
                        {
                            await this.DownloadUpdate(checkResult);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in checking or downloading is logged, and startup continues to the
                // component checks.
                this.logger.Error($"update failed!", ex, LOG_GROUP);
            }

            this.RunningText = (string)Application.Current.FindResourceSafe("Starting_Window_Checking_Components");
            var sb = new StringBuilder();
            // Passed by ref through all four checks so numbering continues across them. For
            // example, two problems produce lines "1:…" and "2:…".
            var index = 0;
            try
            {
                // All four checks run, so the message lists every problem at once. An exception in
                // any of them skips the rest and shows that exception's message instead.
                CheckWMIC(sb, ref index);
                CheckVirtualPort(sb, ref index);
                CheckVirtualNetAdapter(sb, ref index);
                CheckUsbip(sb, ref index);
                if (sb.Length > 0)
                {
                    var s = sb.ToString();
                    // Wrapping the list in an Exception puts the text into the Fatal log entry.
                    this.logger.Fatal("Some components missing.", new Exception(Environment.NewLine + s), LOG_GROUP);
                    Application.Current.ShowMainWindowsMessageBox(s, string.Empty);
                    // DialogResult false makes ShowDialog on the starting window return false.
                    CloseWithResult(startingWindow, false);
                    return;
                }
            }
            catch (Exception ex)
            {
                this.logger.Fatal($"check components failed!", ex, LOG_GROUP);
                Application.Current.ShowMainWindowsMessageBox(ex.Message, string.Empty);
                CloseWithResult(startingWindow, false);
                return;
            }

            this.RunningText = (string)Application.Current.FindResourceSafe("Starting_Window_Finished");
            CloseWithResult(startingWindow, true);
        });
    }

    /// <summary>
    /// Both steps run on the UI thread because Loaded's task runs on a thread-pool thread. WPF only
    /// accepts setting DialogResult on a window shown with ShowDialog.
    /// </summary>
    private static void CloseWithResult(Window startingWindow, bool result)
    {
        Application.Current.Invoke(() =>
        {
            startingWindow.DialogResult = result;
            startingWindow.Close();
        });
    }

    /// <summary>
    /// Downloads the installer over FTP and records its path for cleanup on the next start. It then
    /// tries to close OPC and launches the installer. Whether or not the launch succeeds, the
    /// finally block shuts the app down with exit code 10005.
    /// </summary>
    private async Task DownloadUpdate(CheckUpdateApiResult checkResult)
    {
        this.RunningText = (string)Application.Current.FindResourceSafe("Starting_Window_Downloading_Update");
        this.ProgressIndeterminate = false;
        // The update config is read three times, once per field. A null config leaves all three
        // credentials null.
        var authModeUser = (await this.configHelper.GetJsonFileConfigAsync<UpdateConfig>("update"))?.Credential;
        var user = (await this.configHelper.GetJsonFileConfigAsync<UpdateConfig>("update"))?.FtpUser;
        var pwd = (await this.configHelper.GetJsonFileConfigAsync<UpdateConfig>("update"))?.FtpPwd;
        var tmpLoc = await UpdateServiceAPI.DownloadFileFtp(
            new Uri(checkResult.Path),
            null,
            authModeUser,
            user,
            pwd,
            p => App.Current.Invoke(() => this.ProgressValue = p));
        // Recorded before launching, so the file is deleted next time even if launching fails.
        this.cacheFilesHelper.AppendToFile("update", tmpLoc);
        try
        {
            // Errors from closing OPC are ignored so the installer still launches.
            OpcHelper.CloseOpcWithOutConnected();
        }
        catch
        {
        }

        try
        {
            FileExtension.OpenFile(tmpLoc, false);
        }
        catch (Exception)
        {
            throw;
        }
        finally
        {
            // createdNew is false when this named mutex already exists, and then the
            // "UpdateChecker" process is killed. SingleOrDefault throws if more than one process
            // has that name.
            using var mutex = new Mutex(false, @"{BD0BECBA-1B33-4DE4-B190-8F68080C9023}", out var createdNew);
            if (!createdNew)
            {
                var process = Process.GetProcessesByName("UpdateChecker").SingleOrDefault();
                process?.Kill();
            }

            // Runs on the UI thread. Exit code 10005 is used both after a successful launch and
            // after a failed one.
            Application.Current.Invoke(() => Application.Current.Shutdown(10005));
        }
    }

    private void CheckWMIC(StringBuilder sb, ref int index)
    {
        // Only reports the problem and installs nothing.
        if (!EnvironmentExtension.GetMachineUUIDSupported())
        {
            sb.AppendFormat("{0}:{1}", ++index, Application.Current.FindResourceSafe("Error_NotFound_WMIC"));
            sb.AppendLine();
        }
    }

    private void CheckVirtualPort(StringBuilder sb, ref int index)
    {
        // Installation is attempted only when VSport is missing, and the status text changes only
        // in that case.
        if (!VirtualTranHelper.CheckVSportInstalled())
        {
            this.RunningText = (string)Application.Current.FindResourceSafe("Starting_Installing_Vsport");

            // 安装虚拟端口
            var hresult = VirtualTranHelper.InstallVSport();
            // Every nonzero code is logged as fatal. -1 is reported as VSport not found, and any
            // other nonzero code as an install failure.
            if (hresult != 0)
            {
                this.logger.Fatal($"install vsport with error {hresult}", new Exception("install vsport"), LOG_GROUP);
            }

            if (hresult == 0)
            {
                this.logger.Verbose("install vsport", LOG_GROUP);
            }
            else if (hresult == -1)
            {
                sb.AppendFormat("{0}:{1}", ++index, Application.Current.FindResourceSafe("Error_NotFound_VSPort"));
                sb.AppendLine();
            }
            else
            {
                sb.AppendFormat("{0}:{1}", ++index, Application.Current.FindResourceSafe("Error_Install_VSPort_Failed"));
                sb.AppendLine();
            }
        }
    }

    /// <summary>
    /// The virtual net adapter is always checked. The pcap rule then depends on
    /// ALLOW_USE_NPCAP_TO_MAC_TRANS.
    /// </summary>
    private void CheckVirtualNetAdapter(StringBuilder sb, ref int index)
    {
        if (!VirtualPcapHelper.CheckVirtualNetAdapterInstalled(this.logger))
        {
            sb.AppendFormat("{0}:{1}", ++index, Application.Current.FindResourceSafe("Error_NotFound_VBoxNetAdp"));
            sb.AppendLine();
        }

        // Only the integer 1 takes the relaxed branch; "0", "true" or an unset variable takes the
        // else branch. The relaxed branch fails only when CheckNpcapNotInstalled is true and
        // WinPcap is also missing.
        if (int.TryParse(Environment.GetEnvironmentVariable("ALLOW_USE_NPCAP_TO_MAC_TRANS"), out var flag)
            && flag == 1)
        {
            this.logger.Information($"ALLOW_USE_NPCAP_TO_MAC_TRANS {flag}", LOG_GROUP);
            if (VirtualPcapHelper.CheckNpcapNotInstalled(this.logger) && !VirtualPcapHelper.CheckWinpcapInstalled(this.logger))
            {
                sb.AppendFormat("{0}:{1}", ++index, Application.Current.FindResourceSafe("Error_NotInstalled_Winpcap"));
                sb.AppendLine();
            }
        }
        else
        {
            // In the strict branch, CheckNpcapNotInstalled returning false and WinPcap missing are
            // reported as separate numbered lines.
            if (!VirtualPcapHelper.CheckNpcapNotInstalled(this.logger))
            {
                sb.AppendFormat("{0}:{1}", ++index, Application.Current.FindResourceSafe("Error_Installed_Npcap"));
                sb.AppendLine();
            }

            if (!VirtualPcapHelper.CheckWinpcapInstalled(this.logger))
            {
                sb.AppendFormat("{0}:{1}", ++index, Application.Current.FindResourceSafe("Error_NotInstalled_Winpcap"));
                sb.AppendLine();
            }
        }
    }

    private void CheckUsbip(StringBuilder sb, ref int index)
    {
        // Installation and the status text change happen only when the USBIP VHCI is missing.
        if (!UsbipHelper.CheckUsbipVHICInstalled())
        {
            this.RunningText = (string)Application.Current.FindResourceSafe("Starting_Installing_Usbip");

            var hresult = UsbipHelper.Install(out _, out var messages);
            if (hresult == 0)
            {
                this.logger.Verbose("install usbip", LOG_GROUP);
            }
            else
            {
                // Any nonzero result is logged together with the installer's messages. Unlike
                // CheckVirtualPort, it has no separate not-found case.
                this.logger.Fatal($"install usbip with error {hresult}", new Exception(messages), LOG_GROUP);
                sb.AppendFormat("{0}:{1}", ++index, Application.Current.FindResourceSafe("Error_Install_Usbip_Failed"));
                sb.AppendLine();
            }
        }
    }
}
