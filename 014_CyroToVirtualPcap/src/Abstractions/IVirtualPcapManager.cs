using System.Threading.Tasks;

namespace CyroTo.VirtualPcap.Abstractions
{
    /// <summary>
    /// One capture on the virtual network adapter per gateway serial number; the capture is found in
    /// VirtualPcapCapture.Virtualpacps under that serial number.
    /// </summary>
    public interface IVirtualPcapManager
    {
        void Preheat();
        bool StartPcapCapture(string sn, string ip, string netmask);
        bool StopPcapCapture(string sn);
        bool ResumePcapCapture(string sn, string ip, string netmask);
        void SendCaptureData(string sn, byte[] data, int length);
    }

    /// <summary>
    /// A link between the virtual network adapter and one gateway.
    /// </summary>
    public interface IVALinker
    {
        Task Start();
        Task Close(bool fast, bool throwError);
    }
}
