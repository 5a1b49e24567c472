using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// A line stream to a device at an IP end point.
    /// </summary>
    public abstract class IPLineStream : LineStream
    {
        /// <summary>
        /// Default reply timeout of IP devices, in milliseconds.
        /// </summary>
        public const int DefaultIPTimeout = 1000;

        /// <summary>
        /// The device's end point.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; protected set; }

        public IPAddress RemoteIP
        {
            get { return RemoteEndPoint.Address; }
        }

        public int RemotePort
        {
            get { return RemoteEndPoint.Port; }
        }

        /// <summary>
        /// Physical address of the device, set when commands must name it; null when they need not.
        /// </summary>
        public PhysicalAddress Mac { get; set; }

        public abstract IPAddress LocalIP { get; }

        public abstract int LocalPort { get; }

        /// <summary>
        /// Drops input that was received and not read, including what the socket or the shared UDP client still holds.
        /// </summary>
        protected override void Discard()
        {
            // base.Discard clears the parsed bytes and flushes the stream. The socket's own buffer
            // and the shared client's queue are drained here too, so a late reply is not read as
            // the answer to the next command.
            base.Discard();
            var network = _stream as NetworkStream;
            var buffer = new byte[4096];
            // Only a TCP stream is a NetworkStream. Reads continue until the socket reports
            // nothing waiting.
            while (network != null && network.DataAvailable)
                network.Read(buffer, 0, buffer.Length);
            // The shared client keeps a queue for each address apart from this stream's buffer,
            // and base.Discard does not reach it.
            var shared = _stream as UdpMultiClientStream;
            if (shared != null)
                shared.Client.Discard(RemoteIP);
        }
    }
}
