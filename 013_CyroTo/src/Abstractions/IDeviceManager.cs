/*
 * Contract for the device layer: loading device lists, adding a device to a project, discovering
 * devices and sending AT commands either over a local socket or through the cloud. It also covers
 * MQTT registration, topic subscription and publishing per device. Overloads marked obsolete stay
 * on the interface next to the members that take their place.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using CyroTo.Models;
using System.Text;
using CyroTo.Models.APIResult;

namespace CyroTo.Abstractions
{
    public interface IDeviceManager
    {
        Task<GetDevsResult> LoadDev();
        Task<GetAllDeviceList> LoadDevNew();
        Task<bool> AddDevice(string token, long projectId, long? templateId, string mac, string sn, long groupId,
            string name, bool funcCloud);

        [Obsolete("弃用")]
        Task<string> SendSocketATCmd(string devId, string cmd, TimeSpan timeout, Encoding encoding = default);

        [Obsolete("弃用")]
        Task<byte[]> SendSocketATCmd(string devId, ReadOnlyMemory<byte> raw, TimeSpan timeout);
      
        /// <summary>
        /// Commands are passed inline through the params array, so they must come after the
        /// optional encoding; when encoding is omitted it is null.
        /// </summary>
        Task<MqttA_ATResult[]> SendSocketJsonATCmds(string devId, TimeSpan timeout, Encoding encoding = default,
            params string[] cmds);

        /// <summary>
        /// Kept for existing callers in favour of the overload that also takes a keyword; the false
        /// flag makes its use a warning, not an error.
        /// </summary>
        [Obsolete("use Task StartSearch(CancellationToken token, Func<DiscoveredDevice, Task> func, string keyword)", false)]
        Task StartSearch(CancellationToken token, Func<DiscoveredDevice, Task> func);
        Task StartSearch(CancellationToken token, Func<DiscoveredDevice, Task> func, string keyword);
        void DeleteSocketDevice(DiscoveredDevice[] devices);
        void Clear();
        Task<string> SendCloudA_ATCmd(string devId, string cmd, TimeSpan timeout, Encoding encoding = default);


        Task<MqttA_ATResult[]> SendCloudA_ATCmds(string devId, TimeSpan timeout, Encoding encoding = default,
            params string[] cmds);
        Task RegisterDevices(string[] deviceIds);
        /// <summary>
        /// Unlike IMqttManager.SubscribeTopic, this returns void and the receive callback is a
        /// required argument.
        /// </summary>
        void SubscribeTopic(string key, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, Action<byte[]> func);
        void UnSubscribeTopic(string key, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection);
        Task<int> Publish(byte[] message, string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag = null);
    }
}
