/*
 * Detects the virtual serial port driver through devcon and COM registry entries, and runs its
 * bundled installer.
 */
using Microsoft.Win32;
using System;
using System.IO;

using CyroTo.Utils;

namespace CyroTo.VirtualPort
{
    public static class VirtualTranHelper
    {
        public static bool CheckVSportInstalled()
        {
            var r = ProcessExtensions.Output(ToolExternalsHelper.GetDevconExe(), "find VSBC9", out var exitCode, out var error);
            // Any devcon output containing this text counts as not installed. Other output,
            // including error text, passes on to the registry checks.
            if (r.Contains("No matching devices found"))
            {
                return false;
            }
            // A missing key short-circuits the ?. chain to null, and File.Exists(null) is false,
            // so an absent registration fails the check. On 64-bit systems the 32-bit registry
            // view must also be registered.
            var o_value = Registry.ClassesRoot.OpenSubKey("CLSID\\{E0947E75-CDA3-445F-A577-14A3D40EFCAB}\\InprocServer32")?.GetValue("").ToString();
            if(!File.Exists(o_value)) return false;
            if (Environment.Is64BitOperatingSystem)
            {
                var o64_value= Registry.ClassesRoot.OpenSubKey("WOW6432Node\\CLSID\\{E0947E75-CDA3-445F-A577-14A3D40EFCAB}\\InprocServer32")?.GetValue("").ToString();
                if(!File.Exists(o64_value)) return false;
            }
            return true;
        }

        public static int InstallVSport()
        {
            var comps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FENRINIX", "components", "vsport");
            var installerPath = Path.Combine(comps, "vsport_driver_installer.exe");
            // -1 means the installer file is missing; otherwise the installer's exit code is
            // returned.
            if (!File.Exists(installerPath)) return -1;

            ProcessExtensions.Output(installerPath, "install", out var exitCode, out var error,comps);

            return exitCode;
        }
    }
}
