/*
 * Entry point: it sets up process-wide TLS certificate checking and the embedded Chromium runtime,
 * then runs either a command-line runner or the WPF application, and the result becomes the exit
 * code. Setup always comes first, so both front ends start with Chromium already initialized. Any
 * exception is logged to error.log and turned into exit code 10004.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows;

using CefSharp;
using CefSharp.Wpf;

using McMaster.Extensions.CommandLineUtils;

using CyroTo.Utils;

using CalleVia.CLIApp;

namespace CalleVia;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) 
    {
        int exitCode = 0;

        try
        {
            SetCertificatePolicy();
            SettingCef();

            // Any argument at all selects the command-line runner; only an empty argument list
            // starts the windowed app.
            if (args.Length > 0)
                exitCode = CLIAppRunner.Run(args);
            else
            {
                var app = new App();
                app.InitializeComponent();
                exitCode = app.Run();
            }
        }
#pragma warning disable
        catch (System.Exception ex)
#pragma warning restore
        {
            // WriteAllText replaces error.log in the working directory, so only the latest failure
            // is kept, prefixed by a local timestamp with milliseconds and UTC offset.
            File.WriteAllText("error.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {ex}");
            exitCode = 10004;
        }

        CPUPatchTool();

        Environment.Exit(exitCode);

        // On a 32-bit Windows 7 or 8 system this kills the process, so Environment.Exit is never
        // reached there; every other system falls through to the normal exit.
        static void CPUPatchTool()
        {
            if (Environment.Is64BitOperatingSystem)
                return;

            if (!(EnvironmentExtension.IsWin7() || EnvironmentExtension.IsWin8()))
                return;

            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
    }

    private static void SettingCef()
    {
        var settings = new CefSettings();
        settings.CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            @"CalleVia\Cache"
        );
        settings.LogSeverity = LogSeverity.Disable;
        settings.CefCommandLineArgs.Add("enable-media-stream");
        settings.CefCommandLineArgs.Add("use-fake-ui-for-media-stream");
        settings.CefCommandLineArgs.Add("enable-usermedia-screen-capturing");//for enable screen sharing
        settings.SetOffScreenRenderingBestPerformanceArgs();
        Cef.Initialize(settings, performDependencyCheck: 
#pragma warning disable
            true, 
#pragma warning restore
            browserProcessHandler: null);
        Cef.EnableHighDPISupport();
    }

    private static void SetCertificatePolicy()
    {
        // The handler accepts a server certificate only when there are no policy errors; any error
        // is printed to the console and the certificate is refused.
        ServicePointManager.ServerCertificateValidationCallback +=
            new RemoteCertificateValidationCallback(
                delegate
#pragma warning disable
                    (
#pragma warning restore
                        object s, 
                        X509Certificate cert,
                        X509Chain chain,
                        SslPolicyErrors e)
                {
                    if (e == SslPolicyErrors.None)
                        return true;

                    Console.WriteLine($"Warning, certificate rejected: {e}");
                    return false;
                }
            );
    }
}
