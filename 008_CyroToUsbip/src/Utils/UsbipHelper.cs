/*
 * Checks for and installs the usbip virtual host controller driver by running devcon on the
 * Windows versions the coordinator supports.
 */
using System;
using CyroTo.Usbip.Internal;
using CyroTo.Utils;

namespace CyroTo.Usbip.Utils
{
    public static class UsbipHelper
    {
        /// <summary>
        /// Returns false on unsupported versions; otherwise it returns true unless devcon's find
        /// output contains "No matching devices found".
        /// </summary>
        public static bool CheckUsbipVHICInstalled()
        {
            if (!UsbipCoordinator.IsPlatformSupported())
            {
                return false;
            }

            var res = ProcessExtensions.Output(ToolExternalsHelper.GetDevconExe(), "find root\\usbip_vhci", out var _, out var _);
            if (res.Contains("No matching devices found"))
            {
                return false;
            }

            return true;
        }

        public static int Install(out string output, out string error)
        {
            if (!UsbipCoordinator.IsPlatformSupported())
            {
                throw UsbipCoordinator.ThrowNotSupported();
            }

            var devconExe = ToolExternalsHelper.GetDevconExe();
            var (dir, _) = UsbipCoordinator.GetUsbipDir();
            // Runs devcon in the usbip tool folder so the relative inf file name resolves there;
            // the exit code is returned, with output and error passed back through the out values.
            output = ProcessExtensions.Output(devconExe, "install usbip_vhci.inf root\\usbip_vhci", out var exitCode, out error, dir);
            return exitCode;
        }
    }
}
