/*
 * Contract for an asynchronous linker that starts and closes a session, lists, attaches and
 * detaches USB buses, and exposes its local bus list, attached bus ids and remote.
 */
using System.Threading.Tasks;
using CyroTo.Usbip.Models.APIResult;

namespace CyroTo.Usbip.Abstractions
{
    public interface IVULinker
    {
        Task Start();
        Task Close(bool fast, bool throwError);

        Task<MqttU_UsbResult.UsbBus[]> List();
        Task Attach(string busId);
        Task Detach(string busId, bool throwError);

        MqttU_UsbResult.UsbBus[] LocalList { get; }
        string[] AttachedBusIds { get; }
        string Remote { get; }
    }
}
