/*
 * Stand-in for the Rug.Osc library (not served by any registry): OSC over UDP. OscReceiver listens
 * on a port and Receive blocks until the next packet it can parse; OscSender sends packets to a
 * remote address and port. Close ends a blocked Receive with an exception.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Rug.Osc
{
    public enum OscSocketState
    {
        NotConnected,
        Listening,
        Closing,
        Closed
    }

    public class OscReceiver
    {
        private readonly int _Port;
        private UdpClient _Client;

        public OscSocketState State { get; private set; } = OscSocketState.NotConnected;

        public OscReceiver(int port) { _Port = port; }

        public void Connect()
        {
            _Client = new UdpClient(new IPEndPoint(IPAddress.Any, _Port));
            State = OscSocketState.Listening;
        }

        public OscPacket Receive()
        {
            if (State != OscSocketState.Listening) throw new InvalidOperationException("The receiver is not listening");
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                byte[] data = _Client.Receive(ref from);
                try { return OscPacket.Parse(data); }
                catch (Exception) { } // a datagram that does not parse is skipped
            }
        }

        public void Close()
        {
            State = OscSocketState.Closing;
            _Client?.Close();
            State = OscSocketState.Closed;
        }
    }

    public class OscSender
    {
        private readonly IPEndPoint _Local, _Remote;
        private readonly int _Ttl, _MaxPacketSize;
        private UdpClient _Client;

        public OscSocketState State { get; private set; } = OscSocketState.NotConnected;

        public OscSender(IPAddress localAddress, int localPort, IPAddress remoteAddress, int remotePort, int ttl, int messageBufferSize, int maxPacketSize)
        {
            _Local = new IPEndPoint(localAddress, localPort);
            _Remote = new IPEndPoint(remoteAddress, remotePort);
            _Ttl = ttl;
            _MaxPacketSize = maxPacketSize;
        }

        public void Connect()
        {
            _Client = new UdpClient(_Local);
            _Client.Client.Ttl = (short)_Ttl;
            State = OscSocketState.Listening;
        }

        /// <summary>
        /// This stub sends at once on the caller's thread and ignores messageBufferSize, while
        /// Rug.Osc queues packets for a send thread that WaitForAllMessagesToComplete waits on.
        /// </summary>
        public void Send(OscPacket packet)
        {
            if (State != OscSocketState.Listening) throw new InvalidOperationException("The sender is not connected");
            byte[] data = packet.ToByteArray();
            if (data.Length > _MaxPacketSize) throw new ArgumentException("OSC packet is larger than the maximum packet size");
            _Client.Send(data, data.Length, _Remote);
        }

        public void Close()
        {
            State = OscSocketState.Closing;
            _Client?.Close();
            State = OscSocketState.Closed;
        }
    }
}
