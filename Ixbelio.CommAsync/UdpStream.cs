/*
 * Wraps a UdpClient as a Stream. Each constructor binds the socket and calls InitStream, which
 * starts ReceivePackets in the background. That loop appends the bytes of every datagram, from any
 * sender, to _inBuffer, so datagram boundaries are lost. Read blocks on that buffer, Write sends
 * straight to _remoteEP, and Dispose closes the socket, which ends the receive loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Ixbelio.Utilities;
using NLog;

namespace Ixbelio.CommAsync
{

    /// <summary>
    /// Implements a Udp network Stream
    /// </summary>
    public sealed class UdpStream : Stream
    {
        #region Private Members
        private UdpClient _client;
        private IPEndPoint _remoteEP;
        /// <summary>
        /// Shared between the background receive loop, which adds bytes, and Read or Flush, which
        /// take them. BlockingCollection makes that hand-off thread-safe.
        /// </summary>
        private BlockingCollection<byte> _inBuffer = new BlockingCollection<byte>();
        #endregion

        public UdpStream(IPEndPoint remoteEP)
        {
            // Port 0 lets the system pick a free local port, which can be read back through
            // LocalPort.
            _client = new UdpClient(0);

            InitStream(remoteEP);
        }

        /// <summary>
        /// The family chooses between an IPv4 and an IPv6 socket.
        /// </summary>
        public UdpStream(AddressFamily family, IPEndPoint remoteEP)
        {
            _client = new UdpClient(0, family);

            InitStream(remoteEP);
        }

        public UdpStream(int port, IPEndPoint remoteEP)
        {
            _client = new UdpClient(port);

            InitStream(remoteEP);
        }

        /// <summary>
        /// Binding an end point that is already in use throws SocketException from here;
        /// UdpLineStream.ReconnectAsync retries when that happens.
        /// </summary>
        public UdpStream(IPEndPoint localEP, IPEndPoint remoteEP)
        {
            _client = new UdpClient(localEP);

            InitStream(remoteEP);
        }

        public UdpStream(int port, AddressFamily family,
             IPEndPoint remoteEP)
        {
            _client = new UdpClient(port, family);

            InitStream(remoteEP);
        }


        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
            try
            {
                while (_inBuffer.Count > 0)
                {
                    _inBuffer.Take();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int size = 0;

            // Take blocks until the receive loop has queued at least one byte, so Read never
            // returns 0 while the stream is open. After that first byte it copies only what is
            // already queued, up to count.
            buffer[offset + size++] = _inBuffer.Take();

            while (_inBuffer.Count > 0 && size < count)
            {
                buffer[offset + size++] = _inBuffer.Take();
            }

            return size;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // UdpClient.Send transmits the first count bytes of tx as one datagram to the current
            // _remoteEP.
            byte[] tx = buffer.SubArray(offset, count);

            _client.Send(tx, count, _remoteEP);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_client != null)
                {
                    if (_client.Client != null)
                    {
                        // Disposing the socket makes the pending ReceiveAsync fail. The catch
                        // blocks in ReceivePackets turn that failure into a quiet end of the loop.
                        _client.Client.Dispose();
                    }
                    _client.Close();
                }

                if (_inBuffer != null)
                {
                    _inBuffer.Dispose();
                }
            }
        }

        private void InitStream(IPEndPoint remoteEP)
        {
            _remoteEP = remoteEP;

            try
            {
#pragma warning disable

                // The task is not awaited. The loop runs for the life of the socket, and its
                // exceptions end it without reaching the caller.
                Task.Run(() => ReceivePackets());
#pragma warning restore
            }
            catch (SocketException) { }
        }

        private async Task ReceivePackets()
        {
            try
            {
                while (true)
                {
                    UdpReceiveResult received;
                    try
                    {
                        received = await _client.ReceiveAsync();
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // a datagram sent earlier found no listener: keep receiving
                        continue;
                    }
                    foreach (var b in received.Buffer)
                    {
                        // Adding after Dispose throws ObjectDisposedException, which also ends the
                        // loop.
                        _inBuffer.Add(b);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (NullReferenceException)
            {
            }
            catch (SocketException) { }
        }

        public IPAddress LocalIP
        {
            get
            {
                return ((_client.Client.LocalEndPoint) as IPEndPoint).Address;
            }
        }

        public int LocalPort
        {
            get
            {
                return ((_client.Client.LocalEndPoint) as IPEndPoint).Port;
            }
        }

        public void SetRemotePort(int port)
        {
            // Keeps the remote address and changes only the port; Write uses the new end point
            // from its next call.
            _remoteEP = new IPEndPoint(_remoteEP.Address, port);
        }

        public void SetRemoteEP(IPEndPoint endpoint)
        {
            _remoteEP = endpoint;
        }

        public override string ToString()
        {
            return string.Format("Local {0}:{1} - Remote {2}:{3}", this.LocalIP, this.LocalPort, _remoteEP.Address, _remoteEP.Port);
        }
    }
}
