/*
 * Builds JSON request bodies, encodes them as UTF-8 and publishes them down to a device through
 * IMqttManager, awaiting the device's reply. All four requests go out on MqttFunc.MAC. The mac
 * request uses option 10, while the usb requests differ only by req.option: 0 lists, 1 binds and 2
 * unbinds a bus id. Every body carries the manager's AppTag so the reply can be matched.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Exceptions;
using CyroTo.Models.APIResult;
using CyroTo.Usbip.Models.APIResult;
using CyroTo.VirtualPcap.Models.APIResult;

namespace CyroTo.Usbip.Utils
{
    public static class MqttManagerExtension
    {
        /// <summary>
        /// The tuple fields go out as a1, a2 and a3, and timeoutOutter becomes the timeout inside
        /// the body, separate from the wait timeout. An MQTT error reply yields null; other
        /// exceptions propagate.
        /// </summary>
        public static async Task<MqttU_MacResult> PublishU_MacCommand(this IMqttManager mqttManager, string devId, TimeSpan timeout, (int option, string macDevice, string disDevice, int timeoutOutter) option)
        {
            var pub = new
            {
                type = "mac",
                req = new
                {
                    option = 10,
                    appTag = mqttManager.AppTag,
                    a1 = option.option,
                    a2 = option.macDevice,
                    a3 = option.disDevice,
                    timeout = option.timeoutOutter
                }
            };

            byte[] sendbuf = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pub));

            try
            {
                var ret = await mqttManager.PublishWait<MqttU_MacResult>(sendbuf, devId,
                    MqttFunc.MAC, MqttDirection.Down, timeout, true).ConfigureAwait(false);
                return ret;
            }
            catch (FenrinixMqttErrorException)
            {
                return null;
            }

        }

        /// <summary>
        /// Returns the PublishWait task without awaiting it, so any failure, including an MQTT
        /// error reply, reaches the caller instead of becoming null.
        /// </summary>
        public static Task<MqttU_UsbResult> PublishU_ListCommand(this IMqttManager mqttManager, string devId, TimeSpan timeout)
        {
            var pub = new
            {
                type = "usb",
                req = new
                {
                    option = 0,
                    appTag = mqttManager.AppTag
                }
            };

            byte[] sendbuf = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pub));

            var ret = mqttManager.PublishWait<MqttU_UsbResult>(sendbuf, devId,
                MqttFunc.MAC, MqttDirection.Down, timeout, true);
            return ret;
        }

        /// <summary>
        /// Waits for the raw reply and returns only its E value instead of a parsed body.
        /// </summary>
        public static async Task<long> PublishU_BindCommand(this IMqttManager mqttManager, string devId, string busid, TimeSpan timeout)
        {
            var pub = new
            {
                type = "usb",
                req = new
                {
                    option = 1,
                    appTag = mqttManager.AppTag,
                    busid = busid
                }
            };

            byte[] sendbuf = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pub));

            var ret = await mqttManager.PublishWaitRaw(sendbuf, devId,
                MqttFunc.MAC, MqttDirection.Down, timeout, true);
            return ret.E;
        }

        /// <summary>
        /// Same as bind but with option 2; the raw reply's E value is returned as is.
        /// </summary>
        public static async Task<long> PublishU_UnbindCommand(this IMqttManager mqttManager, string devId, string busid, TimeSpan timeout)
        {
            var pub = new
            {
                type = "usb",
                req = new
                {
                    option = 2,
                    appTag = mqttManager.AppTag,
                    busid = busid
                }
            };

            byte[] sendbuf = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(pub));

            var ret = await mqttManager.PublishWaitRaw(sendbuf, devId,
                MqttFunc.MAC, MqttDirection.Down, timeout, true);
            return ret.E;
        }
    }
}
