/*
 * Drives the Windows usbip.exe tool. It queries a remote's exported devices and attaches one
 * device per bus id by starting a long-running attach child process, kept in a concurrent table
 * keyed by bus id. AttachDevice counts an attach as successful only if the process is still alive
 * after three seconds, then hooks its exit so a dropped process is started again. DetachDevice
 * removes the table entry before killing the process, which is what stops that restart. The tool
 * path comes from GetUsbipDir, chosen by Windows version and bitness.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CyroTo.Abstractions;
using CyroTo.Utils;

namespace CyroTo.Usbip.Internal
{
    public class UsbipCoordinator
    {
        private const string LOG_GROUP = "UsbipCoordinator";
        private readonly ISimpleLogger logger;
        /// <summary>
        /// Running attach processes keyed by bus id; AttachExited restarts a process only while it
        /// is still found here, so removing an entry ends its restart loop.
        /// </summary>
        private ConcurrentDictionary<string, Process> attachProcesses;

        public UsbipCoordinator(ISimpleLogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            attachProcesses = new ConcurrentDictionary<string, Process>();
        }

        /// <summary>
        /// Runs "list -r" against the remote and does a plain substring search of its output, so
        /// bus id "1-1" would also match a listed "1-1.2".
        /// </summary>
        public bool Has(string remote, string busId)
        {
            var output = ProcessExtensions.Output(GetUsbipDir().tool, $"list -r {QuoteArgument(remote)}", out var _, out var _);
            return output.IndexOf(busId) > -1;
        }

        public bool AttachDevice(string remote, string busId)
        {
            var toolDir = GetUsbipDir().tool;

            // useExited is false, so no restart handler is attached yet; a process that dies
            // during the three-second check below is not restarted.
            var process = RunAttachProcess(busId, toolDir, $"attach -r {QuoteArgument(remote)} -b {QuoteArgument(busId)}", false);
            // A process that exits within three seconds means the attach failed: its entry is
            // dropped and false returned.
            if (process.WaitForExit(3000))
            {
                attachProcesses.TryRemove(busId, out var _);
                process = null;
                return false;
            }

            process.Exited += AttachExited;

            return true;
        }

        public bool DetachDevice(string busId)
        {
            // Removing the entry first means AttachExited can no longer find this process, so
            // killing it does not start a new one. A bus id with no entry still returns true.
            if (attachProcesses.TryRemove(busId, out var _attachProcess))
            {
                _attachProcess.Exited -= AttachExited;
                // Only a process that is still running is killed and disposed here.
                if (!(_attachProcess?.HasExited ?? true))
                {
                    _attachProcess.Kill();
                    _attachProcess.Dispose();
                    _attachProcess = null;
                }
            }
            return true;
        }

        internal static (string dir, string tool) GetUsbipDir()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FENRINIX", "components", "usbip");
                string d;
                switch (Environment.OSVersion.Version.Major)
                {
                    case 6:
                        switch (Environment.OSVersion.Version.Minor)
                        {
                            case 1:
                                d = "win7";
                                break;
                            case 2:
                            case 3:
                                d = "win8";
                                break;
                            default:
                                throw ThrowNotSupported();
                        }
                        break;
                    case 10:
                        d = "win10";
                        break;
                    default:
                        throw ThrowNotSupported();
                }
                d += Environment.Is64BitOperatingSystem ? "x64" : "x86";
                return (Path.Combine(dir, d), Path.Combine(dir, d, "usbip.exe"));
            }
            else
            {
                throw ThrowNotSupported();
            }
        }

        /// <summary>
        /// Uses the same version table as GetUsbipDir but checks only the version numbers, not the
        /// platform.
        /// </summary>
        internal static bool IsPlatformSupported()
        {
            switch (Environment.OSVersion.Version.Major)
            {
                case 6:
                    switch (Environment.OSVersion.Version.Minor)
                    {
                        case 1:
                        case 2:
                        case 3:
                            return true;
                    }
                    return false;
                case 10:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers can write "throw
        /// ThrowNotSupported()" inside switch branches.
        /// </summary>
        internal static Exception ThrowNotSupported()
        {
            return new PlatformNotSupportedException("Only support windows win7,win8 and win10");
        }

        /// <summary>
        /// Strips inner double quotes and trailing backslashes, then wraps the value in quotes, so
        /// it stays one argument and a trailing backslash cannot escape the closing quote. For
        /// example, C:\dir\ becomes "C:\dir". Null or empty input is returned unchanged.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return "\"" + value.Replace("\"", string.Empty).TrimEnd('\\') + "\"";
        }

        /// <summary>
        /// Starts the attach child and stores it under the bus id; if an entry already exists, its
        /// process is killed (errors ignored) and replaced by the new one. Output lines are logged
        /// as verbose, and any non-null error line is logged as an attach failure. useExited
        /// decides whether the restart handler is hooked at start.
        /// </summary>
        private Process RunAttachProcess(string busId, string exe, string arguments, bool useExited)
        {
            var _attachProcess = attachProcesses.AddOrUpdate(busId, (k) =>
            {
                var state = false;
                return ProcessExtensions.RunChild(exe,
                    arguments,
                    ref state, null,
                    (s, e) =>
                    {
                        logger.Verbose(e.Data, LOG_GROUP);
                    }, (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            logger.Error("attach failed.", new Exception(e.Data), "DefaultError");
                        }
                    }, useExited ? AttachExited : (EventHandler)null);
            }, (k, v) =>
            {
                try { v.Kill(); } catch { }
                var state = false;
                return ProcessExtensions.RunChild(exe,
                    arguments,
                    ref state, null,
                    (s, e) =>
                    {
                        logger.Verbose(e.Data, LOG_GROUP);
                    }, (s, e) =>
                    {
                        if (e.Data != null)
                        {
                            logger.Error("attach failed.", new Exception(e.Data), "DefaultError");
                        }
                    }, useExited ? AttachExited : (EventHandler)null);
            });
            return _attachProcess;
        }

        /// <summary>
        /// Runs when a registered attach process exits and starts it again with the same executable
        /// and arguments, unless a detach removed it first.
        /// </summary>
        private void AttachExited(object sender, EventArgs e)
        {
            Process process = (Process)sender;
            process.Exited -= AttachExited;
            // Finds the bus id by process identity; a default pair with a null Value means the
            // process was detached or replaced, so nothing restarts.
            var _kvp = attachProcesses.FirstOrDefault(i => i.Value.Equals(process));
            if (_kvp.Value != null)
            {
                // An exit within 3 seconds, the time AttachDevice waits, is a failed attach: the
                // restart waits that long, so an unreachable remote is not retried in a tight loop.
                if ((process.ExitTime - process.StartTime).TotalMilliseconds < 3000)
                {
                    Thread.Sleep(3000);
                    // A detach or a fresh attach during the sleep leaves a different entry, or
                    // none, so this stale process must not be restarted.
                    if (!attachProcesses.TryGetValue(_kvp.Key, out var current) || current != process)
                        return;
                }
                // Passes useExited true, so each restarted process again restarts itself when it
                // exits.
                RunAttachProcess(_kvp.Key, process.StartInfo.FileName, process.StartInfo.Arguments, true);
            }
        }
    }
}
