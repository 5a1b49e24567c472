/*
 * Carries line-based traffic over UDP by giving the IPLineStream base a UdpStream as its _stream,
 * with one newline string for both sending and receiving. The constructors bind the local socket
 * right away, so ConnectAsync and DisconnectAsync have nothing to do and complete at once.
 * ReconnectAsync replaces the UdpStream with a new one bound to the same local address and port.
 * The remote end point is held in two places, RemoteEndPoint and inside the UdpStream, and
 * SetRemotePort updates both.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{

    /// <summary>
    /// Implements an IPLineStream Connection
    /// </summary>
    public sealed class UdpLineStream : IPLineStream
    {
        #region Public Constructors

        /// <summary>
        /// Creates an instance of a <see cref="UdpLineStream"/> object to communicate with a Ethernet device.
        /// </summary>
        /// <param name="remoteIP">Remote IP addreess to communicate with</param>
        /// <param name="remotePort">Remote port number to communicate with.</param>
        /// <param name="newLine">New Line Character Sent and Received</param>
        public UdpLineStream(IPAddress remoteIP, int remotePort,  string newLine)
        {
            this.SendNewLine = newLine;
            this.ReceiveNewLine = newLine;

            this.RemoteEndPoint = new IPEndPoint(remoteIP, remotePort);

            // UdpStream(remoteEP) binds port 0, so the system picks a free local port;
            // ReconnectAsync later rebinds that same port number.
            _stream = new UdpStream(new IPEndPoint(remoteIP, remotePort));
            this.Timeout = DefaultIPTimeout;
        }

        public UdpLineStream(IPAddress localIP, int localPort, IPAddress remoteIP, int remotePort, string newLine)
        {
            this.SendNewLine = newLine;
            this.ReceiveNewLine = newLine;

            this.RemoteEndPoint = new IPEndPoint(remoteIP, remotePort);

            _stream = new UdpStream(new IPEndPoint(localIP, localPort), new IPEndPoint(remoteIP, remotePort));
            this.Timeout = DefaultIPTimeout;
        }

        /// <summary>
        /// Binds to IPAddress.Any, so datagrams reaching localPort on any local interface are
        /// received.
        /// </summary>
        public UdpLineStream(int localPort, IPAddress remoteIP, int remotePort, string newLine)
            : this(IPAddress.Any, localPort, remoteIP, remotePort, newLine)
        {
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
            // Local address and port are read before Dispose, because the closed socket no longer
            // reports its local end point.
            int port = LocalPort;
            IPAddress localIP = LocalIP;
            IPEndPoint endPoint = RemoteEndPoint;

            _stream.Dispose();
            int attempt = 0;

            while (true)
            {
                try
                {
                    // Binding the same local end point throws SocketException while the port is
                    // still held. The loop waits 100 ms and tries again until a bind succeeds; any
                    // other exception ends the reconnect and reaches the caller.
                    await Task.Delay(100);
                    _stream = new UdpStream(new IPEndPoint(localIP, port), endPoint);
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
            _stream.Dispose();
        }

        public override IPAddress LocalIP
        {
            get
            {
                return (_stream as UdpStream).LocalIP;
            }
        }

        public override int LocalPort
        {
            get
            {
                return (_stream as UdpStream).LocalPort;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Sends go to the new port from the next Write. RemoteEndPoint is replaced as well, so
        /// Name and ToString show the new port.
        /// </summary>
        public void SetRemotePort(int port)
        {
            (_stream as UdpStream).SetRemotePort(port);
            RemoteEndPoint = new IPEndPoint(this.RemoteIP, port);
        }

        public override string ToString()
        {
            return string.Format("Local {0}:{1} - Remote {2}:{3}", this.LocalIP, this.LocalPort, this.RemoteIP, this.RemotePort);
        }
        #endregion
    }
}
