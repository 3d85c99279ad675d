/*
 * Checks that IVirtualPcapManager captures frames arriving at an adapter and injects frames onto
 * it. The constructor creates a veth pair inside a fresh NetNs and brings both ends up. The test
 * body runs inside that namespace: it builds the container with only the virtual management
 * registrations, starts capture on vboxnet0 with an address, listens on vpeer0 with SharpPcap,
 * sends an ARP frame in each direction, then stops capture twice.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using CyroTo.Configurations;
using CyroTo.DependencyInjection;
using CyroTo.VirtualPcap.Abstractions;
using CyroTo.VirtualPcap.VirtualPcap.VirtualPcapCapture;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using Tests.Shared;
using Xunit;

namespace CyroTo.Transmission.Tests
{
    /// <summary>
    /// The virtual adapter is one end (vboxnet0) of a veth pair inside a network namespace this test makes; the
    /// far end (vpeer0) plays the gateway's side. The test thread joins the namespace, so the machine's own
    /// interfaces are never touched.
    /// </summary>
    public class VirtualAdapterTests : IDisposable
    {
        private readonly NetNs ns = new NetNs();

        public VirtualAdapterTests()
        {
            // The test later finds both ends by name: vboxnet0 must receive the address, and
            // vpeer0 is opened for capture.
            ns.Exec("link add vboxnet0 type veth peer name vpeer0");
            ns.Exec("link set vboxnet0 up");
            ns.Exec("link set vpeer0 up");
        }

        public void Dispose() => ns.Dispose();

        [Fact]
        public void Adapter_frames_are_captured_and_gateway_frames_injected()
        {
            ns.Run(() =>
            {
                var manager = App.Build(null, h => VirtualPcap.VirtualPcap.AutofacContainerHostExtension.RegisterVirtualManagement(h))
                    .Resolve<IVirtualPcapManager>();
                Assert.True(manager.StartPcapCapture("SN-VA", "10.11.12.1", "255.255.255.0"));
                Assert.Contains(NetworkInterface.GetAllNetworkInterfaces().First(i => i.Name == "vboxnet0").GetIPProperties().UnicastAddresses,
                    a => a.Address.Equals(IPAddress.Parse("10.11.12.1")));

                var atAdapter = new BlockingCollection<byte[]>();
                // Hooks the manager's own capture device for SN-VA, reached through the static
                // Virtualpacps map.
                VirtualPcapCapture.Virtualpacps["SN-VA"].device.OnPacketArrival += (s, e) => atAdapter.Add(e.GetPacket().Data);
                var peer = LibPcapLiveDeviceList.New().First(d => d.Name == "vpeer0");
                var atPeer = new BlockingCollection<byte[]>();
                peer.OnPacketArrival += (s, e) => atPeer.Add(e.GetPacket().Data);
                // Promiscuous mode with a 1 ms read timeout lets the peer see frames that are not
                // addressed to it.
                peer.Open(DeviceModes.Promiscuous, 1);
                peer.StartCapture();
                try
                {
                    // A frame sent on vpeer0 crosses the veth pair and must reach the adapter's
                    // capture.
                    var fromGatewaySide = Arp("10.11.12.9", "10.11.12.1");
                    peer.SendPacket(fromGatewaySide);
                    Assert.True(WaitFor(atAdapter, fromGatewaySide));

                    var injected = Arp("10.11.12.8", "10.11.12.9");
                    // Five trailing bytes are appended while the length argument stays the frame
                    // length, so only the first injected.Length bytes may go out; the peer must
                    // receive exactly the original frame.
                    manager.SendCaptureData("SN-VA", injected.Concat(new byte[5]).ToArray(), injected.Length);
                    Assert.True(WaitFor(atPeer, injected));
                }
                finally
                {
                    peer.Close();
                }

                // Stopping removes the SN-VA entry from the map, so a second stop returns false.
                Assert.True(manager.StopPcapCapture("SN-VA"));
                Assert.False(VirtualPcapCapture.Virtualpacps.ContainsKey("SN-VA"));
                Assert.False(manager.StopPcapCapture("SN-VA"));
            });
        }

        /// <summary>
        /// Builds a broadcast Ethernet ARP request from a fixed locally administered MAC, asking
        /// for target on behalf of sender; WaitFor compares the resulting bytes exactly.
        /// </summary>
        private static byte[] Arp(string sender, string target)
        {
            var eth = new EthernetPacket(PhysicalAddress.Parse("02-00-00-00-00-09"), PhysicalAddress.Parse("FF-FF-FF-FF-FF-FF"), EthernetType.Arp)
            {
                PayloadPacket = new ArpPacket(ArpOperation.Request, PhysicalAddress.Parse("00-00-00-00-00-00"), IPAddress.Parse(target),
                    PhysicalAddress.Parse("02-00-00-00-00-09"), IPAddress.Parse(sender))
            };
            return eth.Bytes;
        }

        /// <summary>
        /// Skips unrelated frames until one equals expected. The method returns false only when no
        /// frame arrives within 5 seconds, and the timer restarts after each frame, so the total
        /// wait can exceed 5 s.
        /// </summary>
        private static bool WaitFor(BlockingCollection<byte[]> frames, byte[] expected)
        {
            while (frames.TryTake(out var f, 5000))
            {
                if (f.SequenceEqual(expected)) return true;
            }
            return false;
        }
    }
}
