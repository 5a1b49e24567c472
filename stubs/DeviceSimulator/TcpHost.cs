// Stand-in: part of the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A TCP port of a simulated device: each connection gets its own session, which answers each piece of text
    /// received (null: nothing); <c>afterReply</c> runs once a reply is sent.
    /// </summary>
    class TcpHost : IDisposable
    {
        readonly List<TcpClient> _clients = new List<TcpClient>();
        readonly TcpListener _listener;
        readonly Func<Func<string, string>> _session;
        readonly Action _afterReply;

        public TcpHost(IPAddress ip, int port, Func<Func<string, string>> session, Action afterReply = null)
        {
            _listener = new TcpListener(ip, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _session = session;
            _afterReply = afterReply;
            _ = AcceptLoop();
        }

        public int Port { get; }

        /// <summary>Closes the port and every connection.</summary>
        public void Dispose()
        {
            _listener.Stop();
            CloseClients();
        }

        public void CloseClients()
        {
            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients)
                    _clients.Add(client);
                _ = Serve(client);
            }
        }

        async Task Serve(TcpClient client)
        {
            var buffer = new byte[4096];
            var session = _session();
            try
            {
                var stream = client.GetStream();
                int count;
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    var reply = Encoding.ASCII.GetBytes(session(Encoding.ASCII.GetString(buffer, 0, count)) ?? "");
                    await stream.WriteAsync(reply, 0, reply.Length);
                    _afterReply?.Invoke();
                }
            }
            catch (Exception)
            {
                // closed by the peer, a reset or Dispose
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }
    }
}
