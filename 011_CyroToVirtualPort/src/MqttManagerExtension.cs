/*
 * Builds JSON command bodies for the device's exclusive serial mode and publishes them through
 * IMqttManager. Each method serialises an anonymous object with Newtonsoft.Json, encodes it as
 * UTF-8 and calls PublishWaitStatus. Every call uses the same transmission function, downward
 * direction and fixed trailing arguments, so the returned task carries that call's boolean result.
 */
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.Models.APIResult;

namespace CyroTo.VirtualPort
{
    public static class MqttManagerExtension
    {
        public static Task<bool> PublishA_TChangeMode(this IMqttManager mqttManager , string devId, TimeSpan timeout)
        {
            // This serialises as {"t":{"c":1,"m":2,"tag":AppTag,"overtime":600}}. The overtime is
            // fixed at 600 here, while renewal takes it from the caller.
            var param = new
            {
                t = new
                {
                    c = 1,//命令
                    m = 2, //模式=串口独占
                    tag = mqttManager.AppTag,
                    overtime = 600
                }
            };
            var cmdByte = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(param));

            return mqttManager.PublishWaitStatus(cmdByte, devId, MqttFunc.Transmission, MqttDirection.Down, timeout, true, 3);
        }

        public static Task<bool> PublishA_SerialCommand(this IMqttManager mqttManager, string devId, TimeSpan timeout, object[] serialParams)
        {
            // The parameters become a JSON array in the order given, so serialParams {9600, 8}
            // becomes {"serial":[9600,8]}.
            var param = new
            {
                serial = serialParams
            };

            var cmdByte = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(param));

            return mqttManager.PublishWaitStatus(cmdByte, devId, MqttFunc.Transmission, MqttDirection.Down, timeout, true, 3);

        }

        public static Task<bool> PublishA_TRenewal(this IMqttManager mqttManager, string devId, TimeSpan timeout,int time)
        {
            // This has the change-mode shape without m, with overtime taken from time; time 300
            // gives {"t":{"c":2,"tag":AppTag,"overtime":300}}.
            var param = new
            {
                t = new
                {
                    c = 2,//命令
                    tag = mqttManager.AppTag,
                    overtime = time
                }
            };

            var cmdByte = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(param));

            return mqttManager.PublishWaitStatus(cmdByte, devId, MqttFunc.Transmission, MqttDirection.Down, timeout, true, 3);
        }

        public static Task<bool> PublishA_TExitExclusiveMode(this IMqttManager mqttManager, string devId, TimeSpan timeout)
        {
            var param = new
            {
                t = new
                {
                    c = 3,//命令:退出串口独占状态
                    tag = mqttManager.AppTag,
                }
            };
            var cmdByte = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(param));

            return mqttManager.PublishWaitStatus(cmdByte, devId, MqttFunc.Transmission, MqttDirection.Down, timeout, true, 3);
        }
    }
}
