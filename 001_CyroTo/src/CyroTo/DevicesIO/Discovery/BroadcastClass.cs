/*
 * Discovers devices on one network adapter over UDP broadcast. The constructor binds a
 * broadcast-enabled socket, then starts two background tasks on it: one sends the keyword once to
 * the broadcast address and port, the other polls for replies until the token is cancelled.
 * Replies with exactly five comma-separated fields whose fifth field matches a plugin are turned
 * into DiscoveredDevice values and passed to the callback. Stop waits for both tasks and releases
 * the socket, so cancellation must be requested before it can finish.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;
using CyroTo.MEF.Abstractions;
using CyroTo.Models;
using CyroTo.Utils;


namespace CyroTo.DevicesIO.Discovery
{
    internal class BroadcastClass
    {
        private System.Net.Sockets.Socket socket;
        private Task SendTask;
        private Task ReceiveTask;
        private IPluginIndex pluginIndex;

        readonly string adapterName;
        readonly int broadcastPort;
        readonly IPAddress bindAddress;
        readonly string keyword;
        readonly CancellationToken token;
        readonly Func<DiscoveredDevice, Task> func;
        readonly ISimpleLogger logger;
        readonly Encoding encoding;

        public BroadcastClass(string adapterName, int broadcastPort, IPAddress bindAddress, int bindPort, string keyword, CancellationToken token, Func<DiscoveredDevice, Task> func, ISimpleLogger logger, IPluginIndex pluginIndex, Encoding encoding = null)
        {
            // A null or empty keyword falls back to a fixed default payload.
            if (string.IsNullOrEmpty(keyword))
            {
                this.keyword = "www.device-vendor.example";
            }
            else
            {
                this.keyword = keyword;
            }
            this.bindAddress = bindAddress;
            this.token = token;
            this.func = func ?? throw new ArgumentNullException(nameof(func));
            this.logger = logger;
            this.pluginIndex = pluginIndex;

            this.adapterName = adapterName;
            this.broadcastPort = broadcastPort;


            // The same bound socket both sends the broadcast and receives replies, so devices must
            // answer to bindAddress and bindPort.
            this.socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            this.socket.Bind(new IPEndPoint(bindAddress, bindPort));

            if (encoding == null)
            {
                this.encoding = Encoding.UTF8;
            }
            else
            {
                this.encoding = encoding;
            }
            logger.Debug($"start broadcast[{adapterName}]{broadcastPort} {this.bindAddress} {bindPort}", "DefaultDebug");
            // Both tasks start only after the socket is bound and the encoding is set, since each
            // uses them at once.
            this.ReceiveTask = Task.Run(this.Receive);
            this.SendTask = Task.Run(this.BroadcastMessage);
        }

        /// <summary>
        /// Receive loops until the token is cancelled, so awaiting it here blocks until
        /// cancellation; calling Stop twice throws because the tasks and socket are nulled.
        /// </summary>
        public async Task Stop()
        {

            await this.SendTask;
            await this.ReceiveTask;
            this.socket.Close();
            // Task.Dispose requires a completed task, which the awaits above guarantee.
            this.SendTask.Dispose();
            this.ReceiveTask.Dispose();
            this.SendTask = null;
            this.ReceiveTask = null;
            this.socket.Dispose();
            this.socket = null;
        }




        private async Task Receive()
        {
            // The buffer matches the socket's receive buffer size, and each datagram reuses it.
            byte[] recvBuffer = new byte[this.socket.ReceiveBufferSize];
            while (!this.token.IsCancellationRequested)
            {
                // Polling Available avoids blocking in ReceiveFrom, so the loop can notice
                // cancellation within about one sleep interval.
                if (this.socket.Available > 0)
                {
                    EndPoint remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);
                    int recvlen = this.socket.ReceiveFrom(recvBuffer, ref remoteEndpoint);

                    var ret = this.encoding.GetString(recvBuffer, 0, recvlen);
                    logger.Debug($"recv broadcast[{this.adapterName}] {recvlen} {ret}{Environment.NewLine}{ByteArrayUtil.ToHexString(recvBuffer, 0, recvlen)}", "DefaultDebug");
                    // A reply such as "a,b,c,d,e" splits into five fields; fewer or more are
                    // ignored, and the first field is never used.
                    var list = ret.Split(',');
                    if (list.Length != 5)
                    {
                        continue;
                    }
                    var deviceType = list[4];
                    string appname = null;
                    // The fifth field is the device type; replies with no matching plugin are
                    // dropped.
                    var plugin = pluginIndex.MatchPlugin(deviceType, out appname);
                    if (plugin == null)
                    {
                        continue;
                    }
                    logger.Debug($"find device[{this.adapterName}][{appname}]", "DefaultDebug");
                    // Fields map as address from the sender, then fields 1, 4, 2 and 3 in that
                    // order; the callback is awaited before the next datagram is read.
                    await this.func(new DiscoveredDevice(
                       ((IPEndPoint)remoteEndpoint).Address,
                       list[1],
                       list[4],
                       list[2],
                       list[3]
                       ));
                }
                // Runs after every pass, including after a handled datagram.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Sends the keyword once to the limited broadcast address on broadcastPort; it does not
        /// repeat.
        /// </summary>
        void BroadcastMessage()
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, broadcastPort);
            var data = this.encoding.GetBytes(this.keyword);
            this.socket.SendTo(data, ep);
            this.logger.Debug($"send broadcast[{this.adapterName}] {ep}", "DefaultDebug");
        }
    }
}
