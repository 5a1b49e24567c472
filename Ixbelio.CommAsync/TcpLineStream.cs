using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{

    /// <summary>
    /// Implements a IPLineStream Connection using a Tcp Line Stream.
    /// </summary> 
    public sealed class TcpLineStream : IPLineStream
    {
        #region Public Constructors

        /// <summary>
        /// A closed TcpClient cannot connect again, so every close is followed by a new instance.
        /// </summary>
        private TcpClient _tcpClient;

        /// <summary>
        /// Creates an instance of a <see cref="TcpLineStream"/> object to communicate with a Ethernet device.
        /// </summary>
        /// <param name="remoteIP">Remote IP address to send commands to.</param>
        /// <param name="remotePort">Remote port to send commands to.</param>
        public TcpLineStream(IPAddress remoteIP, int remotePort, string sendNewLine, string receiveNewLine)
        {
            this.SendNewLine = sendNewLine;
            this.ReceiveNewLine = receiveNewLine;

            this.RemoteEndPoint = new IPEndPoint(remoteIP, remotePort);

            // _stream stays null until ConnectAsync succeeds.
            _tcpClient = new TcpClient();
            this.Timeout = DefaultIPTimeout;
        }

        public TcpLineStream(IPAddress remoteIP, int remotePort, string newLine)
        {
            this.SendNewLine = newLine;
            this.ReceiveNewLine = newLine;

            this.RemoteEndPoint = new IPEndPoint(remoteIP, remotePort);

            _tcpClient = new TcpClient();
            this.Timeout = DefaultIPTimeout;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Connect to previously designated device using the IP Address and port.
        /// </summary>
        public override async Task ConnectAsync()
        {
            try
            {
                await _tcpClient.ConnectAsync(RemoteEndPoint.Address, RemoteEndPoint.Port);
                // GetStream is valid only after the connection is made.
                _stream = _tcpClient.GetStream();
            }
            catch (Exception)
            {
                // We want to dispose any underlying parts of the TCP client if we can
                if (_tcpClient != null)
                {
                    try
                    {
                        // GetStream throws when the client never connected; the empty catch lets
                        // the close go ahead.
                        var stream = _tcpClient.GetStream();
                        if (stream != null)
                        {
                            stream.Close();
                        }
                    }
                    catch
                    {
                    }
                    _tcpClient.Close();
                    // A fresh client lets a later ConnectAsync try again.
                    _tcpClient = new TcpClient();
                }
                // The original exception goes to the caller after the cleanup.
                throw;
            }
        }

        public override string Name
        {
            get
            {
                // Of the form "address:port"; it appears in timeout and closed-connection
                // messages.
                return RemoteEndPoint.ToString();
            }
        }

        /// <summary>
        /// Disconnect from the device connected.
        /// </summary>
        public override Task DisconnectAsync()
        {
            _tcpClient.Close();
            // _stream still refers to the closed stream until the next ConnectAsync replaces it.
            _tcpClient = new TcpClient();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Reconnect to the device connected.
        /// </summary>
        public override async Task ReconnectAsync()
        {
            if (_tcpClient != null)
            {
                _tcpClient.Close();
            }

            _tcpClient = new TcpClient();
            // ConnectAsync sets _stream to the new client's stream, so a read pending on the old
            // one is not reused.
            await ConnectAsync();
        }

        /// <summary>
        /// Free the lower layer resources
        /// </summary>
        // ReSharper disable once RedundantNameQualifier
        public override void Dispose()
        {
            // We want to dispose any underlying parts of the TCP client if we can
            if (_tcpClient != null)
            {
                try
                {
                    var stream = _tcpClient.GetStream();
                    if (stream != null)
                    {
                        stream.Close();
                    }
                }
                catch
                {
                }
                _tcpClient.Close();
            }
        }

        #endregion

        #region IPLineStream Overrides

        public override IPAddress LocalIP
        {
            get
            {
                // Requires a connected or bound socket; before that LocalEndPoint is null.
                return ((_tcpClient.Client.LocalEndPoint) as IPEndPoint).Address;
            }
        }

        public bool Connected
        {
            get
            {
                // Without a socket there is no connection to look up.
                if (this._tcpClient == null ||
                    this._tcpClient.Client == null)
                {
                    return false;
                }
                // Looks up this socket's pair of end points in the system's TCP table. Only the
                // Established state counts as connected.
                TcpConnectionInformation[] tcpConnections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Where(x => x.LocalEndPoint.Equals(this._tcpClient.Client.LocalEndPoint) && x.RemoteEndPoint.Equals(this._tcpClient.Client.RemoteEndPoint)).ToArray();
                if (tcpConnections != null && tcpConnections.Length > 0)
                {
                    TcpState stateOfConnection = tcpConnections.First().State;
                    if (stateOfConnection == TcpState.Established)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// IP Address Local port property accessor
        /// </summary>
        public override int LocalPort
        {
            get
            {
                return ((_tcpClient.Client.LocalEndPoint) as IPEndPoint).Port;
            }
        }

        #endregion
    }
}
