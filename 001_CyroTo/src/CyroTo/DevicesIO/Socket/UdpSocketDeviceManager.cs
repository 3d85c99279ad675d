/*
 * Keeps one Connector per device serial number and runs request/reply exchanges over UDP. Each
 * request starts with a two-byte big-endian message id. SendCore hooks a handler on the connector
 * that completes a TaskCompletionSource when a reply with the same id arrives, and SendWaitRecv
 * wraps that with a timeout and retries. SendSocketJsonATCmds builds the JSON AT frame, sends it,
 * and turns the reply into AT results or an exception.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyroTo.Abstractions;
using CyroTo.DevicesIO.Internals;
using CyroTo.Exceptions;
using CyroTo.Models;
using CyroTo.Models.APIResult;
using CyroTo.Mqtt;
using CyroTo.Utils;

namespace CyroTo.DevicesIO.Socket
{
    /// <summary>
    /// UdpSocket设备管理器
    /// </summary>
    internal class UdpSocketDeviceManager : ISocketDeviceManager
    {
        private const string LOG_GROUP = "LocalDevice_UDP";
        
        // messageId计数器
        private static MessageIdCreater udpMessageIdCreater = new MessageIdCreater();
        
        /// <summary>
        /// 日志记录器
        /// </summary>
        private readonly ISimpleLogger logger;

        /// <summary>
        /// 编码方式
        /// </summary>
        Encoding encoding = Encoding.UTF8;

        /// <summary>
        /// 链接管理器
        /// </summary>
        ConcurrentDictionary<string, Connector> connectors = new ConcurrentDictionary<string, Connector>();

        public UdpSocketDeviceManager(ISimpleLogger simpleLogger)
        {
            this.logger = simpleLogger??throw new ArgumentNullException(nameof(simpleLogger));
        }

        public void AddNewConnector(DiscoveredDevice device)
        {
            // Connectors are keyed by Sn, so the devId given to SendWaitRecv must be that serial
            // number.
            this.connectors.AddOrUpdate(device.Sn, new Connector(this.logger, device.IP),
                (k, v) =>
                {
                    ((IDisposable)v).Dispose();
                    // A rediscovered device gets its old connector disposed and a new socket in
                    // its place.
                    return new Connector(this.logger, device.IP);
                });
        }

        public void DeleteConnector(DiscoveredDevice device)
        {
            if (this.connectors.TryRemove(device.Sn, out var item))
            {
                ((IDisposable)item)?.Dispose();
            }
        }

        /// <summary>
        /// repeatTimes is the total number of attempts, counted only for timeouts. With 3, tries 1
        /// and 2 time out and retry, and the third rethrows; 0 or 1 means one attempt.
        /// </summary>
        public async Task<byte[]> SendWaitRecv(byte[] buf, int bufIndex, int bugLength, ushort messageId, string devId,
            TimeSpan timeout, uint repeatTimes)
        {
            var tryTimes = 0;
            while (true)
            {
                tryTimes++;
                try
                {
                    var tcs = new TaskCompletionSource<byte[]>();
                    // 这种会在超时时，引发CancelEvent
                    if (!timeout.Equals(TimeSpan.Zero))
                    {
                        var cts = new CancellationTokenSource(timeout);
                        CancellationToken ct = cts.Token;
                        // Expiry cancels the task, which surfaces as TaskCanceledException at the
                        // await and drives the retry branch.
                        ct.Register((state) =>
                        {
                            ((TaskCompletionSource<byte[]>)state).TrySetCanceled();
                        }, tcs, false);
                    }
                        
                    // An unknown devId throws KeyNotFoundException here, which falls to the
                    // general catch and is not retried.
                    this.SendCore(buf, bufIndex, bugLength, messageId, devId, tcs);
                    return await tcs.Task.ConfigureAwait(false);
                }
                catch (TaskCanceledException ex)
                {
                    this.logger.Error($"{nameof(SendWaitRecv)} {devId} timeout {tryTimes}/{repeatTimes}! [{ByteArrayUtil.ToHexString(buf, bufIndex, bugLength)}]",ex,LOG_GROUP);
                    if (repeatTimes>0 && tryTimes<repeatTimes)
                    {
                        continue;
                    }
                    throw;
                }
                catch (Exception ex)
                {
                    this.logger.Error($"{nameof(SendWaitRecv)} {devId} failed! "+ByteArrayUtil.ToHexString(buf, bufIndex, bugLength), ex, LOG_GROUP);
                    throw;
                }
            }
        }

        public async Task<MqttA_ATResult[]> SendSocketJsonATCmds(string devId, TimeSpan timeout, uint repeatTimes, Encoding encoding = null, params string[] cmds)
        {
            var messageJson = MqttUtil.CreateJsonATCmd(cmds);
            var payloadLengtg = (encoding ?? Encoding.UTF8).GetByteCount(messageJson);

            // The rented block may be larger than the payload plus two bytes; only that many bytes
            // are sent, via the slice below.
            var sends = MemoryPool<byte>.Shared.Rent(payloadLengtg+2);
            var messageJsonBuf = (encoding ?? Encoding.UTF8).GetBytes(messageJson);
            messageJsonBuf.CopyTo(sends.Memory.Slice(2));
            
            // The id creator is static, so ids advance across all instances. The same id goes to
            // SendWaitRecv so the reply filter can match it.
            var newMessageId = udpMessageIdCreater.GetNewIndex();
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(sends.Memory.Span, newMessageId);
            var sndBuff = sends.Memory.Slice(0, payloadLengtg+2);
            var ret = (await this.SendWaitRecv(
                sndBuff.ToArray(),
                0, payloadLengtg + 2, newMessageId, devId, timeout, repeatTimes).ConfigureAwait(false)).AsMemory();

            var data = (encoding ?? Encoding.UTF8).GetString(ret.ToArray());
            MqttMessage ret2;
            try
            {
                // A reply that is not valid JSON becomes a deserialize exception carrying the raw
                // text.
                ret2 = JsonConvert.DeserializeObject<MqttMessage>(data);
            }
            catch (JsonReaderException e)
            {
                throw new FenrinixMqttMessageDeserializeException("raw:"+data,e);
            }
            // A nonzero E is thrown as an error together with I.
            if (ret2.E != 0)
            {
                throw new FenrinixMqttErrorException(ret2.E, ret2.I);
            }
            return ((JToken)ret2.C).ToObject<MqttA_ATResult[]>();
        }

        private Task SendCore(byte[] buf, int bufIndex, int bugLength, ushort messageId, string devId, TaskCompletionSource<byte[]> waitTCS = null)
        {
            if (!connectors.TryGetValue(devId, out var connector))
            {
                throw new KeyNotFoundException(devId);
            }
            if (waitTCS != null)
            {
                // The handler is attached before sending so a fast reply is not missed.
                connector.OnReceived += fx;
                void fx(object sender, UdpRecvEventArgs e)
                {
                    // Datagrams shorter than the id plus one payload byte are ignored.
                    if (e.Recv.Length <3)
                    {
                        return;
                    }
                    var rMessageId = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(e.Recv.AsSpan());
                    // Replies for other ids are skipped, so concurrent requests to one device each
                    // wait for their own reply.
                    if (messageId != rMessageId)
                    {
                        return;
                    }
                    // The two id bytes are stripped; TrySetResult ignores duplicates or a reply
                    // that arrives after the timeout.
                    waitTCS.TrySetResult(e.Recv.AsSpan().Slice(2).ToArray());
                }
                // The handler is removed whether the task completes, is cancelled or faults.
                waitTCS.Task.ContinueWith(t =>
                {
                    connector.OnReceived -= fx;
                });
            }
            connector.Send(buf, bufIndex, bugLength);
            // The send is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// 清理连接器
        /// </summary>
        public void Clear()
        {
            foreach (var item in connectors)
            {
                ((IDisposable)item.Value)?.Dispose();
            }
            this.connectors.Clear();
        }
    }
}
