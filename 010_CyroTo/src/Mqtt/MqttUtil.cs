/*
 * Builds the topic strings and tags used on the broker, and filters incoming messages by topic.
 * Device topics take the form /function-letter/device/tag/direction and app topics
 * /app/kind/user[/wildcard]/direction. CreateAppTag* produce the six-character tag,
 * CreateMqttOnRecvHandler wraps a payload callback in a MatchTopic filter, and CreateJsonATCmd
 * builds command payloads.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;
using System;
using System.Linq;
using System.Text;
using CyroTo.Models.APIResult;
using CyroTo.Utils;

namespace CyroTo.Mqtt;

public static class MqttUtil
{
    //Qos 消息质量 级别 
    //QoS 级别 : 0 
    //QoS0 代表代表顶多分发一次消息到客户端，如果没有分发成功，也不会再尝试发送
    //QoS 级别 : 1
    //代表至少接收到一次消息,如果客户端接收消息失败，会自动重试，直到客户端发送确认消息
    //QoS 级别 : 2
    //确保消息精确一次到达客户端(在 QoS0 和 QoS1 的支持下实现了这种级别),此级别确保消息端对端的精准确认

    public static MqttQualityOfServiceLevel DEFAULT_QOS;

    /// <summary>
    /// Draws six characters from 61 letters and digits without '0'. The generator is seeded from
    /// the low 32 bits of the current ticks, so calls within the same tick give the same tag.
    /// </summary>
    public static string CreateAppTagRandom()
    {
        const string chars = "123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        var stringChars = new char[6];
        var random = new Random((int)DateTime.Now.Ticks);

        for (int i = 0; i < stringChars.Length; i++)
        {
            stringChars[i] = chars[random.Next(chars.Length)];
        }

        return new string(stringChars);
    }

    /// <summary>
    /// Derives the tag from the encrypted app name: the output bytes are cut into six consecutive
    /// slices, and each slice's byte sum modulo the alphabet size picks a character. Only the first
    /// character excludes '0'. Example: a 32-byte result gives slice lengths 5, 6, 5, 6, 5 and a
    /// last slice of 5.
    /// </summary>
    public static string CreateAppTagUUID(string appName, Guid uuid)
    {
        const string headChars = "123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        const string otherChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        var stringChars = new char[6];

        var app = System.Text.Encoding.UTF8.GetBytes(appName);
        var enc = SecurityExtension.AESEncrypt(app, uuid.ToByteArray()).AsSpan();

        var len = new int[6];
        for (int i = 0; i < 5; i++)
        {
            if (i % 2 == 0)
                len[i] = (int)(Math.Floor(enc.Length / (double)6));
            else
                len[i] = (int)(Math.Ceiling(enc.Length / (double)6));
        }
        // len[5] is still 0 here, so it receives whatever the first five slices left.
        len[5] = enc.Length - len.Sum();

        var range = enc.Slice(0, len[0]);
        int mod = 0;
        foreach (var d in range)
        {
            mod += d;
        }
        stringChars[0] = headChars[mod % headChars.Length];

        var start = len[0];
        for (int i = 1; i < len.Length; i++)
        {
            range = enc.Slice(start, len[i]);
            mod = 0;
            foreach (var d in range)
            {
                mod += d;
            }
            stringChars[i] = otherChars[mod % otherChars.Length];
            start += len[i];
        }
        return new string(stringChars);
    }


    /// <summary>
    /// Example: Heart, device D1, tag Ab3xYz and Up give /h/D1/Ab3xYz/u; an unhandled enum value
    /// throws NotSupportedException.
    /// </summary>
    public static string CreateTopic(string devId, MqttFunc mqttFunc, MqttDirection mqttDirection, string appTag)
    {
        var sb = new StringBuilder();
        sb.Append('/');
        switch (mqttFunc)
        {
            case MqttFunc.Transmission: sb.Append('t'); break;
            case MqttFunc.Heart: sb.Append('h'); break;
            case MqttFunc.Edge: sb.Append('e'); break;
            case MqttFunc.MAC: sb.Append('m'); break;
            case MqttFunc.AT: sb.Append('a'); break;
            case MqttFunc.Position: sb.Append('p'); break;
            case MqttFunc.Device: sb.Append('d'); break;
            default:
                throw new NotSupportedException(mqttFunc.ToString());
        }
        sb.Append('/');
        sb.Append(devId);
        sb.Append('/');
        sb.Append(appTag);
        sb.Append('/');
        switch (mqttDirection)
        {
            case MqttDirection.Up: sb.Append("u"); break;
            case MqttDirection.Down: sb.Append("d"); break;
            default:
                throw new NotSupportedException(mqttDirection.ToString());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Example: Data, user u1, wildcard + and Down give /app/data/u1/+/d; a null or empty wildcard
    /// omits that segment.
    /// </summary>
    public static string CreateAppTopic(string username, MqttAppFunc mqttFunc, MqttDirection mqttDirection, string? wildcard = null)
    {
        var sb = new StringBuilder("/app");
        sb.Append('/');
        switch (mqttFunc)
        {
            case MqttAppFunc.Status: sb.Append("status"); break;
            case MqttAppFunc.Data: sb.Append("data"); break;
            default:
                throw new NotSupportedException(mqttFunc.ToString());
        }
        sb.Append('/');
        sb.Append(username);
        if (!String.IsNullOrEmpty(wildcard))
        {
            sb.Append('/');
            sb.Append(wildcard);
        }
        sb.Append('/');
        switch (mqttDirection)
        {
            case MqttDirection.Up: sb.Append('u'); break;
            case MqttDirection.Down: sb.Append('d'); break;
            default:
                throw new NotSupportedException(mqttDirection.ToString());
        }
        return sb.ToString();
    }

    /// <summary>
    /// 创建mqtt客户端 接收数据的处理事件
    /// </summary>
    /// <param name="action"></param>
    /// <param name="topic"></param>
    /// <returns></returns>
    public static EventHandler<MqttApplicationMessageReceivedEventArgs> CreateMqttOnRecvHandler(Action<byte[]> action, string topic)
    {
        // The returned handler fits OnReceived's signature and forwards the raw payload only when
        // MatchTopic accepts the incoming topic against the given one.
        return (s, e) =>
        {
            if (MatchTopic(e.ApplicationMessage.Topic, topic))
            {
                action(e.ApplicationMessage.Payload);
            }
        };
    }

    /// <summary>
    /// 匹配subscribe的通配符
    /// </summary>
    /// <param name="topic1"></param>
    /// <param name="topic2"></param>
    /// <returns></returns>
    public static bool MatchTopic(string topic1, string topic2)
    {
        // Equal length is required first. Then index 1, the function letter in CreateTopic's form,
        // and each character before topic1's last '/' must agree, so the final segment is ignored
        // and no character acts as a wildcard. Example: /t/D1/Ab3xYz/u matches /t/D1/Ab3xYz/d.
        // Both strings need at least two characters.
        if (topic1.Length != topic2.Length) return false;

        ReadOnlySpan<char> s1 = topic1.AsSpan();
        ReadOnlySpan<char> s2 = topic2.AsSpan();

        if (s1[1] != s2[1]) return false;
        for (int i = 0; i < s1.LastIndexOf('/'); i++)
        {
            if (s1[i] != s2[i]) return false;
        }
        return true;
    }

    /// <summary>
    /// 创建json格式的指令，{"at":["AT"]}
    /// </summary>
    /// <param name="cmds"></param>
    /// <returns></returns>
    public static string CreateJsonATCmd(params string[] cmds)
    {
        // Example: CreateJsonATCmd("AT") serializes to {"at":["AT"]} before
        // TextUtil.ReplaceEscapes processes the text.
        return TextUtil.ReplaceEscapes(Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            at = cmds
        }));
    }

}
