/*
 * Wraps one UDP socket aimed at a single device address. Send writes datagrams to that IP on port
 * 48899. A receive loop started by the constructor polls the socket every 100 ms and raises
 * OnReceived with each datagram's sender and a copy of its bytes. Disposing cancels the loop and
 * closes the socket.
 */
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Abstractions;

namespace CyroTo.DevicesIO.Socket
{
    internal class Connector : IDisposable
    {
        private const string LOG_GROUP = "LocalDevice_UDP";

            private readonly ISimpleLogger logger;
                    /// <summary>
                    /// 接收事件
                    /// </summary>
                    internal event UdpRecvEventHandler OnReceived;
            
                    public delegate void UdpRecvEventHandler(object sender, UdpRecvEventArgs e);
            private const int DEFAULT_DEVICE_PORT = 48899;
            private readonly IPAddress ip;
            private CancellationTokenSource cts;
            private Task recvTask;
            private System.Net.Sockets.Socket socket;

        private bool disposedValue;
        internal Connector(ISimpleLogger logger, IPAddress ip)
        {
            this.logger = logger??throw new ArgumentNullException(nameof(logger));
            this.ip = ip ?? throw new ArgumentNullException(nameof(ip));
            socket = new System.Net.Sockets.Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            cts = new CancellationTokenSource();
            // The loop starts at construction and runs until cts is cancelled in Dispose.
            recvTask = RecvLoop();
        }

        private async Task RecvLoop()
        {
            // ReceiveFrom replaces this with the sender's endpoint, which is what handlers see as
            // RemoteEP.
            EndPoint ipep = new IPEndPoint(IPAddress.Any, 0);
            while (!cts.Token.IsCancellationRequested)
            {
                try
                {
                    // An unbound socket has nothing to read, and the first SendTo binds it. The
                    // inner loop drains all queued datagrams before the next delay.
                    while (socket.IsBound && socket.Available > 0)
                    {
                        // Available is the byte count queued and the rented array may be larger,
                        // so only the first recv bytes are copied out.
                        var recvBuf = ArrayPool<byte>.Shared.Rent(socket.Available);
                        var recv = socket.ReceiveFrom(recvBuf, ref ipep);
                        try
                        {
                            // The payload is copied because the pooled buffer goes back to the
                            // pool in the finally block.
                            this.OnReceived?.Invoke(this, new UdpRecvEventArgs(ipep, recvBuf.AsSpan().Slice(0,recv).ToArray()));
                        }
                        catch (Exception ex)
                        {
                            // A throwing handler is logged and does not stop the loop.
                            this.logger.Error($"fire UdpRecvEvent failed!", ex, LOG_GROUP);
                        }
                        finally
                        {
                            ArrayPool<byte>.Shared.Return(recvBuf);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After cancellation, errors such as those from the closed socket end the loop
                    // instead of being logged.
                    if (cts.IsCancellationRequested)
                        break;
                    this.logger.Error($"udp receive failed!", ex, LOG_GROUP);
                }
                await Task.Delay(100);
            }
        }

        public void Send(byte[] send, int bufIndex, int bugLength)
        {
            socket.SendTo(send, bufIndex, bugLength, SocketFlags.None, new IPEndPoint(ip, DEFAULT_DEVICE_PORT));
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Each cleanup step has its own guard so one failure does not skip the rest.
                    try
                    {
                        cts.Cancel();
                    }
                    catch {}
                    
                    try
                    {
                        cts.Dispose();
                    }
                    catch {}
                    
                    try
                    {
                        socket.Close();
                    }
                    catch {}
                }

                disposedValue = true;
            }
        }
        void IDisposable.Dispose()
        {
            // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
            Dispose(disposing: true);
        }
    }
}
