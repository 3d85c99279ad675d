/*
 * Drives captures on the VirtualBox host-only adapter, one per gateway serial number. A start
 * picks the first pcap device that matches that adapter and sets the gateway-assigned address with
 * netsh or ip. It then opens the device promiscuous, starts capturing and stores it in the shared
 * static table under the serial number. Stop, resume and send look the serial number up there. For
 * an unknown one, stop and resume return false and send does nothing.
 */
using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Utils;
using CyroTo.VirtualPcap.Abstractions;
using CyroTo.VirtualPcap.Utils;
using CyroTo.VirtualPcap.VirtualPcap.VirtualPcapCapture;
using SharpPcap;
using SharpPcap.LibPcap;

namespace CyroTo.VirtualPcap.VirtualPcap
{
    /// <summary>
    /// Gives the virtual adapter the address the gateway assigned, captures its frames and sends frames out of it.
    /// </summary>
    class VirtualPcapManager : IVirtualPcapManager
    {
        private const string LOG_GROUP = "VirtualPcap";
        /// <summary>
        /// A 1 ms read timeout hands captured packets to handlers almost at once instead of holding
        /// them in the buffer.
        /// </summary>
        private const int READ_TIMEOUT_MS = 1;
        private readonly ISimpleLogger logger;

        public VirtualPcapManager(ISimpleLogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Loads the pcap device list ahead of the first start.
        /// </summary>
        public void Preheat()
        {
            // Runs in the background so the caller isn't held while libpcap enumerates devices;
            // failures are only logged.
            Task.Run(() =>
            {
                try
                {
                    _ = LibPcapLiveDeviceList.Instance;
                }
                catch (Exception ex)
                {
                    logger.Error("pcap preheat failed!", ex, LOG_GROUP);
                }
            });
        }

        public bool StartPcapCapture(string sn, string ip, string netmask)
        {
            // New builds a fresh device list rather than reusing the cached Instance, so adapters
            // added since preheat are seen.
            var device = LibPcapLiveDeviceList.New().FirstOrDefault(d => VirtualPcapHelper.IsVirtualAdapter(d.Name, d.Description));
            if (device == null)
            {
                logger.Warning("virtual net adapter not found", LOG_GROUP);
                return false;
            }
            // The address is set before Open; if netsh or ip fails, this throws and nothing is
            // stored under sn.
            SetAddress(device, ip, netmask);
            device.Open(DeviceModes.Promiscuous, READ_TIMEOUT_MS);
            // SharpPcap starts a capture only with a handler; callers hook theirs after the start.
            device.OnPacketArrival += Discard;
            device.StartCapture();
            VirtualPcapCapture.VirtualPcapCapture.Virtualpacps[sn] = new VirtualPcapCapture.VirtualPcap(device);
            logger.Information($"capture {device.Name} for {sn} {ip}/{netmask}", LOG_GROUP);
            return true;
        }

        private static void Discard(object sender, PacketCapture e)
        {
        }

        public bool StopPcapCapture(string sn)
        {
            // The entry is removed before the device is closed, so a later resume or send for this
            // sn finds nothing.
            if (!VirtualPcapCapture.VirtualPcapCapture.Virtualpacps.TryRemove(sn, out var pcap))
            {
                return false;
            }
            pcap.device.Close();
            return true;
        }

        /// <summary>
        /// Opens the same device again after its capture stopped, so the handlers hooked on it stay valid.
        /// </summary>
        public bool ResumePcapCapture(string sn, string ip, string netmask)
        {
            if (!VirtualPcapCapture.VirtualPcapCapture.Virtualpacps.TryGetValue(sn, out var pcap))
            {
                return false;
            }
            var device = (LibPcapLiveDevice)pcap.device;
            device.Close();
            SetAddress(device, ip, netmask);
            device.Open(DeviceModes.Promiscuous, READ_TIMEOUT_MS);
            device.StartCapture();
            return true;
        }

        public void SendCaptureData(string sn, byte[] data, int length)
        {
            if (VirtualPcapCapture.VirtualPcapCapture.Virtualpacps.TryGetValue(sn, out var pcap))
            {
                // Only the first length bytes of data go out, as one frame.
                pcap.device.SendPacket(new ReadOnlySpan<byte>(data, 0, length));
            }
        }

        /// <summary>
        /// netsh on Windows, ip elsewhere.
        /// </summary>
        private void SetAddress(LibPcapLiveDevice device, string ip, string netmask)
        {
            string output;
            int exitCode;
            string error;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                output = ProcessExtensions.Output("netsh", $"interface ip set address name=\"{device.Interface.FriendlyName}\" static {ip} {netmask}", out exitCode, out error);
            }
            else
            {
                var prefix = IPAddress.Parse(netmask).GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1'));
                // replace adds the address, or updates it if it is already present, so a repeated
                // start doesn't fail on a duplicate.
                output = ProcessExtensions.Output("ip", $"addr replace {ip}/{prefix} dev {device.Name}", out exitCode, out error);
            }
            // The output and error text are joined into the message so the tool's own reason is
            // kept.
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"set address of {device.Name} failed: {output}{error}");
            }
        }
    }
}
