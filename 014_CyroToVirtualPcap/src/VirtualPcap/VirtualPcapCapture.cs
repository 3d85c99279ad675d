using System.Collections.Concurrent;
using SharpPcap;

namespace CyroTo.VirtualPcap.VirtualPcap.VirtualPcapCapture
{
    /// <summary>
    /// The open captures, by gateway serial number.
    /// </summary>
    public class VirtualPcapCapture
    {
        public static readonly ConcurrentDictionary<string, VirtualPcap> Virtualpacps = new ConcurrentDictionary<string, VirtualPcap>();
    }

    /// <summary>
    /// One capture on the virtual adapter; callers hook device.OnPacketArrival / OnCaptureStopped.
    /// </summary>
    public class VirtualPcap
    {
        public readonly ILiveDevice device;

        public VirtualPcap(ILiveDevice device)
        {
            this.device = device;
        }
    }
}
