using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// One UDP socket shared by the streams of many devices. Datagrams received are sorted by the
    /// IP address they came from, so that each stream reads only its own device's.
    /// </summary>
    public sealed class UdpMultiClient : IDisposable
    {
        /// <summary>
        /// How long <see cref="Receive"/> waits before it returns null, in milliseconds.
        /// </summary>
        private const int ReceiveWait = 100;

        private readonly UdpClient _client;
        private readonly ConcurrentDictionary<IPAddress, BlockingCollection<byte[]>> _received =
            new ConcurrentDictionary<IPAddress, BlockingCollection<byte[]>>();
        private bool _disposed;

        /// <summary>
        /// Opens the socket on a local end point and starts receiving.
        /// </summary>
        /// <param name="localIP">Local address; IPAddress.Any for every interface.</param>
        /// <param name="localPort">Local port; 0 for any free port.</param>
        public UdpMultiClient(IPAddress localIP, int localPort)
        {
            // Binds once; every stream sharing this client uses this local port.
            _client = new UdpClient(new IPEndPoint(localIP, localPort));
            // Broadcast lets a stream send to a broadcast address while replies are matched by the
            // device's own address.
            _client.EnableBroadcast = true;
            // The receive loop runs until the client is disposed.
            Task.Run(() => ReceivePackets());
        }

        public IPAddress LocalIP
        {
            get { return ((IPEndPoint)_client.Client.LocalEndPoint).Address; }
        }

        public int LocalPort
        {
            get { return ((IPEndPoint)_client.Client.LocalEndPoint).Port; }
        }

        /// <summary>
        /// Takes the next datagram that came from an address.
        /// </summary>
        /// <returns>The datagram, or null when none came for a while.</returns>
        /// <exception cref="ObjectDisposedException">The client was disposed.</exception>
        public byte[] Receive(IPAddress remote)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);

            byte[] datagram;
            // The wait is bounded, so a caller blocked here sees disposal within ReceiveWait ms.
            Queue(remote).TryTake(out datagram, ReceiveWait);
            return datagram;
        }

        /// <summary>
        /// Drops the datagrams that came from an address and were not taken.
        /// </summary>
        public void Discard(IPAddress remote)
        {
            byte[] datagram;
            // No wait: only datagrams already queued are dropped.
            while (Queue(remote).TryTake(out datagram))
            {
            }
        }

        public void Send(byte[] datagram, int bytes, IPEndPoint endPoint)
        {
            _client.Send(datagram, bytes, endPoint);
        }

        public void Dispose()
        {
            _disposed = true;
            // Closing makes the pending ReceiveAsync throw, which ends the receive loop.
            _client.Close();
        }

        private BlockingCollection<byte[]> Queue(IPAddress remote)
        {
            // A queue is made on first use by either side, so datagrams from an address no stream
            // reads still collect.
            return _received.GetOrAdd(remote, ip => new BlockingCollection<byte[]>());
        }

        private async Task ReceivePackets()
        {
            try
            {
                while (!_disposed)
                {
                    UdpReceiveResult received;
                    try
                    {
                        received = await _client.ReceiveAsync();
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // a datagram sent earlier reached a device that is offline: keep receiving
                        continue;
                    }
                    // Queues are keyed by address only, so streams to one address on different
                    // ports share a queue.
                    Queue(received.RemoteEndPoint.Address).Add(received.Buffer);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }
    }
}
