// Stand-in: the one small MQTT 3.1.1 client (TCP) under the MQTTnet 3.x and M2Mqtt stand-ins.
// CONNECT (client id, credentials, clean session, keep-alive), SUBSCRIBE, UNSUBSCRIBE, PUBLISH and receiving
// QoS 0 (the only QoS the project uses), PINGREQ keep-alive, DISCONNECT; a dropped connection is reported through Closed.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs.MqttClient
{
    /// <summary>
    /// Only CONNACK, PUBLISH, SUBACK, UNSUBACK and PINGRESP are handled. Any other packet type,
    /// such as PUBACK, makes Handle throw, so ReadLoop drops the connection. The QoS bits of an
    /// incoming PUBLISH are never read. MQTTnet and M2Mqtt clients also carry out the QoS 1 and 2
    /// exchanges.
    /// </summary>
    public sealed class MiniMqttClient : IDisposable
    {
        private readonly object gate = new object();
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<ushort, TaskCompletionSource<byte[]>> pending = new ConcurrentDictionary<ushort, TaskCompletionSource<byte[]>>();
        private TcpClient tcp;
        private NetworkStream stream;
        private TaskCompletionSource<byte[]> connAck;
        private TaskCompletionSource<byte[]> pingResp;
        private Task dispatch = Task.CompletedTask;
        private volatile bool connected;
        private int packetId;
        private DateTime lastSent;
        private TimeSpan keepAlive;

        /// <summary>How long to wait for the broker's reply to a packet.</summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>An application message came in: topic, payload. Raised in arrival order, off the reading thread.</summary>
        public event Action<string, byte[]> MessageReceived;

        /// <summary>The connection (or a connect attempt) ended: whether it had been accepted, and the cause (null when asked for).</summary>
        public event Action<bool, Exception> Closed;

        public bool IsConnected => connected;

        public ushort NextPacketId()
        {
            ushort id;
            do { id = (ushort)Interlocked.Increment(ref packetId); } while (id == 0);
            return id;
        }

        /// <summary>Connects and returns the CONNACK return code (0 = accepted; otherwise the connection is closed).</summary>
        public async Task<byte> ConnectAsync(string host, int port, string clientId, string userName, string password,
            bool cleanSession, ushort keepAliveSeconds, CancellationToken cancellationToken = default)
        {
            if (connected)
            {
                throw new InvalidOperationException("The MQTT client is already connected.");
            }
            var client = new TcpClient();
            NetworkStream s = null;
            try
            {
                await Wait(client.ConnectAsync(host, port), cancellationToken).ConfigureAwait(false);
                s = client.GetStream();
            }
            catch (Exception ex)
            {
                client.Close();
                RaiseClosed(false, ex);
                throw;
            }
            var ack = NewTcs();
            lock (gate)
            {
                tcp = client;
                stream = s;
                connAck = ack;
            }
            keepAlive = TimeSpan.FromSeconds(keepAliveSeconds);
            _ = ReadLoop(s);
            try
            {
                byte flags = (byte)(cleanSession ? 0x02 : 0);
                var payload = Str(clientId ?? string.Empty);
                if (userName != null)
                {
                    flags |= 0x80;
                    payload = payload.Concat(Str(userName)).ToArray();
                    if (password != null)
                    {
                        flags |= 0x40;
                        payload = payload.Concat(Str(password)).ToArray();
                    }
                }
                await Send(s, Packet(0x10, Str("MQTT"), new byte[] { 4, flags }, U16(keepAliveSeconds), payload), cancellationToken).ConfigureAwait(false);
                await Wait(ack.Task, cancellationToken).ConfigureAwait(false);
                byte code = ack.Task.Result[1];
                if (code != 0)
                {
                    Drop(s, null);
                    return code;
                }
                connected = true;
                if (keepAliveSeconds > 0)
                {
                    _ = KeepAliveLoop(s);
                }
                return code;
            }
            catch (Exception ex)
            {
                Drop(s, ex);
                throw;
            }
        }

        /// <summary>Subscribes and returns the broker's return codes, one per topic (0x80 = refused).</summary>
        public Task<byte[]> SubscribeAsync(ushort id, string[] topics, byte[] qos, CancellationToken cancellationToken = default)
        {
            var s = Current();
            var filters = topics.SelectMany((t, i) => Str(t).Concat(new[] { qos[i] })).ToArray();
            return Request(s, id, Packet(0x82, U16(id), filters), cancellationToken, r => r.Skip(2).ToArray());
        }

        public Task UnsubscribeAsync(ushort id, string[] topics, CancellationToken cancellationToken = default)
        {
            var s = Current();
            return Request(s, id, Packet(0xA2, U16(id), topics.SelectMany(Str).ToArray()), cancellationToken, r => r);
        }

        /// <summary>Publishes with QoS 0: done once sent.</summary>
        public Task PublishAsync(string topic, byte[] payload, bool retain, CancellationToken cancellationToken = default)
        {
            return Send(Current(), Packet((byte)(0x30 | (retain ? 1 : 0)), Str(topic), payload), cancellationToken);
        }

        public Task PingAsync(CancellationToken cancellationToken = default)
        {
            return Ping(Current(), cancellationToken);
        }

        public async Task DisconnectAsync()
        {
            var s = stream;
            if (s == null)
            {
                return;
            }
            try
            {
                if (connected)
                {
                    await Send(s, new byte[] { 0xE0, 0 }, CancellationToken.None).ConfigureAwait(false);
                }
            }
            finally
            {
                Drop(s, null);
            }
        }

        public void Dispose()
        {
            Drop(stream, null);
        }

        private NetworkStream Current()
        {
            var s = stream;
            if (!connected || s == null)
            {
                throw new InvalidOperationException("The MQTT client is not connected.");
            }
            return s;
        }

        private async Task<byte[]> Request(NetworkStream s, ushort id, byte[] packet, CancellationToken cancellationToken, Func<byte[], byte[]> result)
        {
            var tcs = NewTcs();
            pending[id] = tcs;
            try
            {
                await Send(s, packet, cancellationToken).ConfigureAwait(false);
                await Wait(tcs.Task, cancellationToken).ConfigureAwait(false);
                return result(tcs.Task.Result);
            }
            finally
            {
                pending.TryRemove(id, out _);
            }
        }

        private async Task Ping(NetworkStream s, CancellationToken cancellationToken)
        {
            TaskCompletionSource<byte[]> tcs;
            lock (gate)
            {
                tcs = pingResp;
                if (tcs == null || tcs.Task.IsCompleted)
                {
                    pingResp = tcs = NewTcs();
                }
            }
            await Send(s, new byte[] { 0xC0, 0 }, cancellationToken).ConfigureAwait(false);
            await Wait(tcs.Task, cancellationToken).ConfigureAwait(false);
        }

        private async Task KeepAliveLoop(NetworkStream s)
        {
            try
            {
                while (stream == s)
                {
                    var wait = lastSent + keepAlive - DateTime.UtcNow;
                    if (wait > TimeSpan.Zero)
                    {
                        await Task.Delay(wait).ConfigureAwait(false);
                        continue;
                    }
                    await Ping(s, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Drop(s, ex);
            }
        }

        private async Task Send(NetworkStream s, byte[] packet, CancellationToken cancellationToken)
        {
            await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await s.WriteAsync(packet, 0, packet.Length, cancellationToken).ConfigureAwait(false);
                lastSent = DateTime.UtcNow;
            }
            finally
            {
                writeLock.Release();
            }
        }

        private async Task ReadLoop(NetworkStream s)
        {
            try
            {
                var one = new byte[1];
                while (true)
                {
                    await ReadExactly(s, one).ConfigureAwait(false);
                    byte header = one[0];
                    int length = 0, shift = 0;
                    do
                    {
                        if (shift > 21)
                        {
                            throw new InvalidDataException("Bad MQTT remaining length.");
                        }
                        await ReadExactly(s, one).ConfigureAwait(false);
                        length |= (one[0] & 0x7F) << shift;
                        shift += 7;
                    } while ((one[0] & 0x80) != 0);
                    var body = new byte[length];
                    await ReadExactly(s, body).ConfigureAwait(false);
                    Handle(header, body);
                }
            }
            catch (Exception ex)
            {
                Drop(s, ex);
            }
        }

        private void Handle(byte header, byte[] body)
        {
            switch (header >> 4)
            {
                case 2: // CONNACK
                    connAck?.TrySetResult(body);
                    break;
                case 3: // PUBLISH (QoS 0: no packet id)
                    int topicLength = body[0] << 8 | body[1];
                    var topic = Encoding.UTF8.GetString(body, 2, topicLength);
                    var payload = new byte[body.Length - 2 - topicLength];
                    Buffer.BlockCopy(body, 2 + topicLength, payload, 0, payload.Length);
                    var handler = MessageReceived;
                    if (handler != null)
                    {
                        dispatch = dispatch.ContinueWith(_ => handler(topic, payload), TaskScheduler.Default);
                    }
                    break;
                case 9: // SUBACK
                case 11: // UNSUBACK
                    if (pending.TryGetValue((ushort)(body[0] << 8 | body[1]), out var tcs))
                    {
                        tcs.TrySetResult(body);
                    }
                    break;
                case 13: // PINGRESP
                    pingResp?.TrySetResult(body);
                    break;
                default:
                    throw new InvalidDataException("Unexpected MQTT packet type " + (header >> 4) + ".");
            }
        }

        /// <summary>Ends the connection that uses <paramref name="s"/> (once) and reports it.</summary>
        private void Drop(NetworkStream s, Exception cause)
        {
            bool wasConnected;
            TcpClient client;
            lock (gate)
            {
                if (s == null || stream != s)
                {
                    return;
                }
                stream = null;
                client = tcp;
                tcp = null;
                wasConnected = connected;
                connected = false;
            }
            client?.Close();
            var error = new IOException("The MQTT connection was closed.", cause);
            connAck?.TrySetException(error);
            pingResp?.TrySetException(error);
            foreach (var tcs in pending.Values)
            {
                tcs.TrySetException(error);
            }
            RaiseClosed(wasConnected, cause);
        }

        private void RaiseClosed(bool wasConnected, Exception cause)
        {
            var handler = Closed;
            if (handler != null)
            {
                Task.Run(() => handler(wasConnected, cause));
            }
        }

        private async Task Wait(Task task, CancellationToken cancellationToken)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var done = await Task.WhenAny(task, Task.Delay(Timeout, cts.Token)).ConfigureAwait(false);
                cts.Cancel();
                if (done != task)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new TimeoutException("The MQTT broker did not answer in time.");
                }
                await task.ConfigureAwait(false);
            }
        }

        private static async Task ReadExactly(NetworkStream s, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = await s.ReadAsync(buffer, read, buffer.Length - read).ConfigureAwait(false);
                if (n == 0)
                {
                    throw new EndOfStreamException("The MQTT broker closed the connection.");
                }
                read += n;
            }
        }

        private static TaskCompletionSource<byte[]> NewTcs() => new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);

        private static byte[] Packet(byte header, params byte[][] parts)
        {
            var ms = new MemoryStream();
            ms.WriteByte(header);
            int length = parts.Sum(p => p.Length);
            do
            {
                byte digit = (byte)(length % 128);
                length /= 128;
                ms.WriteByte((byte)(length > 0 ? digit | 0x80 : digit));
            } while (length > 0);
            foreach (var part in parts)
            {
                ms.Write(part, 0, part.Length);
            }
            return ms.ToArray();
        }

        private static byte[] Str(string value) => U16(Encoding.UTF8.GetByteCount(value)).Concat(Encoding.UTF8.GetBytes(value)).ToArray();

        private static byte[] U16(int value) => new[] { (byte)(value >> 8), (byte)value };
    }
}
