/*
 * Builds one JSON AT payload from the commands with MqttUtil.CreateJsonATCmd, encodes it with the
 * given encoding or UTF-8 when none is given, and publishes it down to devId under the AT
 * function, waiting for an array of per-command replies.
 */
using CyroTo.Abstractions;
using CyroTo.Models.APIResult;
using CyroTo.Mqtt;
using System;
using System.Text;
using System.Threading.Tasks;

namespace CyroTo.Utils.Extensions
{
    public static class MqttManagerExtension
    {
        public static Task<MqttA_ATResult[]> PublishA_ATCommand(
            this IMqttManager mqttManager,
            string devId,
            TimeSpan timeout,
            Encoding encoding = null,
            params string[] cmds)
        {
            var bytes = (encoding ?? Encoding.UTF8).GetBytes(MqttUtil.CreateJsonATCmd(cmds));
            // The task from PublishWait is returned unawaited, with repeatTimes 3 passed through,
            // so timeout and repeat handling belong to PublishWait.
            return mqttManager.PublishWait<MqttA_ATResult[]>(bytes,
                                                             devId,
                                                             mqttFunc: MqttFunc.AT,
                                                             mqttDirection: MqttDirection.Down,
                                                             timeout,
                                                             true,
                                                             repeatTimes: 3);
        }
    }
}
