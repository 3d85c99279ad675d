using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using CyroTo.Abstractions;
using SharpPcap;

namespace CyroTo.VirtualPcap.Utils
{
    /// <summary>
    /// Start-up checks of what the virtual network adapter link needs: the host-only adapter (VirtualBox's,
    /// vboxnetN where VirtualBox names it so) and a pcap driver (WinPcap; Npcap is refused unless allowed).
    /// </summary>
    public static class VirtualPcapHelper
    {
        private const string LOG_GROUP = "VirtualPcap";

        /// <summary>
        /// True while the PLCNET-500 tool, which also drives the virtual adapter, is running.
        /// </summary>
        public static bool CheckPlcnet500()
        {
            return Process.GetProcessesByName("Plcnet500").Length > 0;
        }

        public static bool CheckVirtualNetAdapterInstalled(ISimpleLogger logger)
        {
            var found = NetworkInterface.GetAllNetworkInterfaces().Any(i => IsVirtualAdapter(i.Name, i.Description));
            logger.Information($"virtual net adapter found: {found}", LOG_GROUP);
            return found;
        }

        public static bool CheckNpcapNotInstalled(ISimpleLogger logger)
        {
            var installed = Directory.Exists(Path.Combine(Environment.SystemDirectory, "Npcap"));
            logger.Information($"npcap installed: {installed}", LOG_GROUP);
            return !installed;
        }

        /// <summary>
        /// True when the pcap library loads.
        /// </summary>
        public static bool CheckWinpcapInstalled(ISimpleLogger logger)
        {
            try
            {
                logger.Information(Pcap.Version, LOG_GROUP);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("pcap not loaded", ex, LOG_GROUP);
                return false;
            }
        }

        internal static bool IsVirtualAdapter(string name, string description)
        {
            return (description ?? string.Empty).Contains("VirtualBox Host-Only") || name.StartsWith("vboxnet");
        }
    }
}
