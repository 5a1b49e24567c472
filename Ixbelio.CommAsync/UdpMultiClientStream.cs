/*
 * Presents one remote device's share of a UdpMultiClient as a Stream, so several such streams can
 * use one client. Write sends to _sendEP. Read asks the client for datagrams from _remoteEP's
 * address only and queues their bytes in _inBuffer. The send and receive addresses may differ.
 * Dispose marks the stream and frees its buffer but leaves the shared client open for the other
 * streams.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ixbelio.Utilities;
using NLog;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// Implements a Udp network Stream
    /// </summary>
    public class UdpMultiClientStream : Stream
    {

        #region Private Members
        private IPEndPoint _remoteEP;
        private IPEndPoint _sendEP;
        /// <summary>
        /// Holds the bytes of a received datagram that one Read could not fit in the caller's
        /// buffer. The next Read drains these bytes before asking the client again.
        /// </summary>
        private BlockingCollection<byte> _inBuffer = new BlockingCollection<byte>();
        private bool _disposed;
        #endregion

        public UdpMultiClientStream(UdpMultiClient client, IPEndPoint remoteEP, IPEndPoint sendEP)
        {
            Client = client;
            _remoteEP = remoteEP;
            _sendEP = sendEP;
        }
        public UdpMultiClient Client { get; private set; }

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

        /// <summary>
        /// Flush discards unread input rather than writing anything, since Write sends at once.
        /// </summary>
        public override void Flush()
        {
            while (_inBuffer.Count > 0)
            {
                _inBuffer.Take();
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
            try
            {
                // Example: reading a 10-byte datagram with count 4 returns 4 bytes. The next Read
                // finds 6 bytes still queued and returns them without calling Receive.
                if (_inBuffer.Count == 0)
                {
                    byte[] bytes = null;
                    // A null result from Receive sends the loop round again. The _disposed check
                    // lets a Dispose from another thread end the loop.
                    while (bytes == null)
                    {
                        // a disposed stream takes no more datagrams: they belong to the stream that replaced it
                        if (_disposed)
                            throw new ObjectDisposedException(GetType().Name);
                        bytes = Client.Receive(_remoteEP.Address);
                    }

                    foreach (var c in bytes)
                    {
                        _inBuffer.Add(c);
                    }
                }

                buffer[offset + size++] = _inBuffer.Take();

                while (_inBuffer.Count > 0 && size < count)
                {
                    buffer[offset + size++] = _inBuffer.Take();
                }

                return size;
            }
            catch (ObjectDisposedException)
            {
                // Read after Dispose returns 0, the end-of-stream value, because Count and Take on
                // the disposed buffer throw ObjectDisposedException.
                return 0;
            }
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
            byte[] tx = buffer.SubArray(offset, count);

            Client.Send(tx, count, _sendEP);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposed = true;
                if (_inBuffer != null)
                {
                    _inBuffer.Dispose();
                }
            }
        }

        public IPAddress LocalIP
        {
            get
            {
                return Client.LocalIP;
            }
        }

        public int LocalPort
        {
            get
            {
                return Client.LocalPort;
            }
        }

        /// <summary>
        /// Only the address of _remoteEP is passed to Receive. The new port therefore changes where
        /// data is sent, but not which datagrams are read.
        /// </summary>
        public void SetRemotePort(int port)
        {
            _remoteEP = new IPEndPoint(_remoteEP.Address, port);
            _sendEP = new IPEndPoint(_sendEP.Address, port);
        }
    }
}
