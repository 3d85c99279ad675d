using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;
using CyroTo.VirtualPcap.Models.APIResult;

namespace CyroTo.VirtualPcap.Utils
{
    /// <summary>
    /// The gateway's virtual network adapter requests, sent as UTF-8 JSON {"type","req"} on the MAC topic like the
    /// USB requests of CyroTo.Usbip.
    /// </summary>
    public static class MqttManagerExtension
    {
        /// <summary>
        /// Asks for the "M" broker; returns the reply's E code with the broker (0: use it, 1: failed).
        /// </summary>
        public static async Task<(long, MqttA_MaddrResult)> PublishA_MaddrCommand(this IMqttManager mqttManager, string sn, TimeSpan timeout)
        {
            var ret = await mqttManager.PublishWaitRaw(Encode("maddr", new { appTag = mqttManager.AppTag }), sn,
                MqttFunc.MAC, MqttDirection.Down, timeout, true).ConfigureAwait(false);
            return (ret.E, ret.C?.ToObject<MqttA_MaddrResult>());
        }

        /// <summary>
        /// Opens the gateway's side of the adapter link (option 0); option goes out as a1..a3 and timeout, as in
        /// CyroTo.Usbip's mac command. Returns null when the gateway answers with an error.
        /// </summary>
        public static async Task<MqttA_MacResult> PublishA_MacCommand(this IMqttManager mqttManager, string sn, TimeSpan timeout, (int, string, string, int) option)
        {
            try
            {
                return await mqttManager.PublishWait<MqttA_MacResult>(Encode("mac", new
                {
                    option = 0,
                    appTag = mqttManager.AppTag,
                    a1 = option.Item1,
                    a2 = option.Item2,
                    a3 = option.Item3,
                    timeout = option.Item4
                }), sn, MqttFunc.MAC, MqttDirection.Down, timeout, true).ConfigureAwait(false);
            }
            catch (FenrinixMqttErrorException)
            {
                return null;
            }
        }

        /// <summary>
        /// Extends the link by period seconds (option 1).
        /// </summary>
        public static Task<bool> PublishA_MacRenewalCommand(this IMqttManager mqttManager, string sn, TimeSpan timeout, int period)
        {
            return mqttManager.PublishWaitStatus(Encode("mac", new { option = 1, appTag = mqttManager.AppTag, timeout = period }), sn,
                MqttFunc.MAC, MqttDirection.Down, timeout, true);
        }

        /// <summary>
        /// Closes the gateway's side of the link (option 2).
        /// </summary>
        public static Task<object> PublishA_MacCloseCommand(this IMqttManager mqttManager, string sn, TimeSpan timeout)
        {
            return mqttManager.PublishWait<object>(Encode("mac", new { option = 2, appTag = mqttManager.AppTag }), sn,
                MqttFunc.MAC, MqttDirection.Down, timeout, true);
        }

        private static byte[] Encode(string type, object req)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { type, req }));
        }
    }
}
