using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{

    /// <summary>
    /// Implements an IPLineStream Connection
    /// </summary>
    public class UdpMultiClientLineStream : IPLineStream
    {
        /// <summary>
        /// May differ from RemoteEndPoint. Lines are sent to SendEndPoint, and replies are matched
        /// by RemoteEndPoint's address.
        /// </summary>
        public IPEndPoint SendEndPoint { get; private set; }

        #region Public Constructors

        /// <summary>
        /// Creates an instance of a <see cref="UdpMultiClientLineStream"/> object to communicate with a Ethernet device.
        /// </summary>
        /// <param name="client">Shared UDP client used for sending and receiving</param>
        /// <param name="remoteIP">Remote IP addreess to communicate with</param>
        /// <param name="sendIP">IP address to send to</param>
        /// <param name="remotePort">Remote port number to communicate with.</param>
        /// <param name="newLine">New Line Character Sent and Received</param>
        public UdpMultiClientLineStream(UdpMultiClient client, IPAddress remoteIP, IPAddress sendIP, int remotePort, string newLine)
        {
            this.SendNewLine = newLine;
            this.ReceiveNewLine = newLine;

            this.RemoteEndPoint = new IPEndPoint(remoteIP, remotePort);
            this.SendEndPoint = new IPEndPoint(sendIP, remotePort);

            // Only the shared client holds a socket; this stream adds a buffer and the end points.
            _stream = new UdpMultiClientStream(client, RemoteEndPoint, SendEndPoint);
            this.Timeout = DefaultIPTimeout;
        }

        #endregion

        #region IPLineStream Overrides

        public override string Name
        {
            get
            {
                return RemoteEndPoint.ToString();
            }
        }

        public override Task ConnectAsync()
        {
            return Task.FromResult(0);
        }

        public override Task DisconnectAsync()
        {
            return Task.FromResult(0);
        }

        public override async Task ReconnectAsync()
        {
            // Captured before disposing, since the client is reached only through the stream.
            UdpMultiClient client = (_stream as UdpMultiClientStream).Client;

            // the client is shared with the streams of other devices: only this stream is renewed
            _stream.Dispose();
            int attempt = 0;

            while (true)
            {
                try
                {
                    await Task.Delay(100);
                    // A read pending on the old stream returns 0 once that stream is disposed.
                    // FillAsync sees a different stream and starts a new read.
                    _stream = new UdpMultiClientStream(client, RemoteEndPoint, SendEndPoint);
                    await Task.Delay(100);
                    break;
                }
                catch (SocketException)
                {
                    attempt++;
                }
            }
        }

        public override void Dispose()
        {
            // Only this stream is disposed; the shared client stays open for other devices, and
            // its owner must dispose it.
            _stream.Dispose();
        }

        public UdpMultiClient MultiClient
        {
            get { return (_stream as UdpMultiClientStream).Client; }
        }
        public override IPAddress LocalIP
        {
            get
            {
                return (_stream as UdpMultiClientStream).LocalIP;
            }
        }

        public override int LocalPort
        {
            get
            {
                return (_stream as UdpMultiClientStream).LocalPort;
            }
        }
        #endregion

        #region Public Methods

        public void SetRemotePort(int port)
        {
            (_stream as UdpMultiClientStream).SetRemotePort(port);

            // Keeps both end points in step with the stream's.
            RemoteEndPoint = new IPEndPoint(this.RemoteIP, port);
            SendEndPoint = new IPEndPoint(SendEndPoint.Address, port);
        }

        public override string ToString()
        {
            return string.Format("Local {0}:{1} - Remote {2}:{3}", LocalIP, LocalPort, RemoteIP, RemotePort);
        }
        #endregion
    }
}
