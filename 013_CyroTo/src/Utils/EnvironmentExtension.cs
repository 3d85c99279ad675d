/*
 * Reports the machine's UUID and whether the OS is Windows 7 or 8. The UUID is read once, on first
 * use, by one lazy reader. On Windows it runs wmic and takes the first line after the header that
 * parses as a GUID. Elsewhere it tries the DMI and machine-id files in turn. Any failure yields
 * null, which GetMachineUUID turns into an exception and GetMachineUUIDSupported into false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace CyroTo.Utils
{
    public static class EnvironmentExtension
    {
        /// <summary>
        /// Lazy keeps the outcome, a null included, so wmic or the files are read at most once per
        /// process.
        /// </summary>
        private static readonly Lazy<Guid?> machineUUID = new Lazy<Guid?>(ReadMachineUUID);

        /// <summary>
        /// The machine's UUID: "wmic csproduct get UUID" on Windows, else the DMI product UUID or
        /// /etc/machine-id. Throws PlatformNotSupportedException when none can be read.
        /// </summary>
        public static Guid GetMachineUUID()
            => machineUUID.Value ?? throw new PlatformNotSupportedException("Machine UUID not available");

        public static bool GetMachineUUIDSupported() => machineUUID.Value.HasValue;

        public static bool IsWin7() => IsWindows(6, 1);

        /// <summary>
        /// Windows 8 and 8.1.
        /// </summary>
        public static bool IsWin8() => IsWindows(6, 2) || IsWindows(6, 3);

        private static bool IsWindows(int major, int minor)
            => Environment.OSVersion.Platform == PlatformID.Win32NT
               && Environment.OSVersion.Version.Major == major
               && Environment.OSVersion.Version.Minor == minor;

        private static Guid? ReadMachineUUID()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var psi = new ProcessStartInfo("wmic", "csproduct get UUID")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    };
                    using var p = Process.Start(psi);
                    var lines = p.StandardOutput.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    p.WaitForExit();
                    // Skips wmic's first line, the "UUID" column header.
                    foreach (var line in lines.Skip(1))
                    {
                        if (Guid.TryParse(line.Trim(), out var g)) return g;
                    }
                    return null;
                }
                foreach (var path in new[] { "/sys/class/dmi/id/product_uuid", "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    // A file that is missing or doesn't hold a GUID moves on to the next path. A
                    // null comes back only when all three paths fail.
                    if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var g)) return g;
                }
            }
            catch (Exception)
            {
                // not supported on this machine
            }
            return null;
        }
    }
}
