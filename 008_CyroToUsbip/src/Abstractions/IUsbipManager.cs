/*
 * Contract for listing, attaching and detaching remote USB devices by bus id.
 */
namespace CyroTo.Usbip.Abstractions
{
    public interface IUsbipManager
    {
        string[] List(string remote, string budId);
        bool AttachDevice(string remote, string busId);
        bool DetachDevice(string busId);
    }
}
