/*
 * Contract for devices reached over a local socket: a connector is added or removed per discovered
 * device, and requests carry a message id, timeout and repeat count.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Models;
using CyroTo.Models.APIResult;

namespace CyroTo.Abstractions
{
    public interface ISocketDeviceManager
    {
        
        void AddNewConnector(DiscoveredDevice device);
        void DeleteConnector(DiscoveredDevice device);
        /// <summary>
        /// repeatTimes is a uint here, whereas IMqttManager's publish-and-wait methods take an int.
        /// </summary>
        Task<byte[]> SendWaitRecv(byte[] buf, int bufIndex, int bugLength, ushort messageId, string devId,
            TimeSpan timeout, uint repeatTimes);
        Task<MqttA_ATResult[]> SendSocketJsonATCmds(string devId, TimeSpan timeout, uint repeatTimes, Encoding encoding = default,
            params string[] cmds);
        void Clear();
    }
}
