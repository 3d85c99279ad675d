/*
 * Carries one received UDP datagram to OnReceived handlers: the sender's endpoint and the payload
 * bytes, both required non-null and exposed read-only.
 */
using System;
using System.Net;

namespace CyroTo.DevicesIO.Socket
{
    internal class UdpRecvEventArgs : EventArgs
    {
        private readonly EndPoint ipep;
        private readonly byte[] recvBuf;

        public UdpRecvEventArgs(EndPoint ipep, byte[] recvBuf)
        {
            this.ipep = ipep??throw new ArgumentNullException(nameof(ipep));
            this.recvBuf = recvBuf??throw new ArgumentNullException(nameof(recvBuf));
        }

        public EndPoint RemoteEP => ipep;

        public byte[] Recv => recvBuf;
    }
}
