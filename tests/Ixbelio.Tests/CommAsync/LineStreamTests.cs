/*
 * Exercises the line streams against loopback peers built from plain TcpListener and UdpClient
 * sockets. The cases are one request line and its reply, a reply that never comes, connecting
 * again after a refused connect or a disconnect, several streams sharing one UdpMultiClient,
 * unsolicited lines, and RepeatAsync retries. Each peer ends its replies with "\r", which the
 * streams are built to accept. UDP peers go through AnswerOnce, which handles exactly one
 * datagram, so a test starts it before the send it answers and awaits it before starting the next
 * one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Ixbelio.CommAsync;
using Xunit;

namespace Ixbelio.Tests.CommAsync
{
    public class LineStreamTests
    {
        [Fact]
        public async Task TcpLineStreamSendsALineAndReadsTheReply()
        {
            // Port 0 lets the OS pick a free port; the next lines read it back so the stream can
            // dial it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The peer accepts one connection. NewLine "\r" ends each reply the way the stream
            // expects, and AutoFlush pushes every reply out at once instead of leaving it
            // buffered.
            var peer = Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { NewLine = "\r", AutoFlush = true })
                {
                    var line = await reader.ReadLineAsync();
                    await writer.WriteLineAsync("echo:" + line);
                    // the second line gets no reply; hold the connection until the client closes it
                    while (await reader.ReadLineAsync() != null)
                    {
                    }
                }
            });

            using (var stream = new TcpLineStream(IPAddress.Loopback, port, "\r\n", "\r"))
            {
                await stream.ConnectAsync();
                // The leading space is kept: "echo:" + " VE" gives "echo: VE", so the line ending
                // is removed on both sides and nothing else is.
                Assert.Equal("echo: VE", await stream.SendAndGetLineAsync(" VE"));

                stream.Timeout = 300;
                // The peer reads this line but never answers, so with Timeout lowered to 300 the
                // call must end in TimeoutException instead of waiting forever.
                await Assert.ThrowsAsync<TimeoutException>(() => stream.SendAndGetLineAsync(" SE"));
            }
            listener.Stop();
        }

        [Fact]
        public async Task UdpLineStreamSendsALineAndReadsTheReply()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var stream = new UdpLineStream(IPAddress.Loopback, ((IPEndPoint)peer.Client.LocalEndPoint).Port, "\r"))
            {
                // Started before the send so the peer is already waiting; the task returns the raw
                // text the peer received.
                var answer = AnswerOnce(peer, "pong");
                Assert.Equal("pong", await stream.SendAndGetLineAsync("ping"));
                // The datagram carries the "\r" terminator the stream was given, appended to the
                // line.
                Assert.Equal("ping\r", await answer);
            }
        }

        [Fact]
        public async Task UdpMultiClientGivesEachStreamTheRepliesOfItsOwnPeer()
        {
            // Any 127.x.x.x address is loopback, so the two peers differ in source address as well
            // as port while both talk to the one shared client.
            var secondLoopback = IPAddress.Parse("127.0.0.2");
            using (var client = new UdpMultiClient(IPAddress.Loopback, 0))
            using (var peer1 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var peer2 = new UdpClient(new IPEndPoint(secondLoopback, 0)))
            {
                var stream1 = new UdpMultiClientLineStream(client, IPAddress.Loopback, IPAddress.Loopback, ((IPEndPoint)peer1.Client.LocalEndPoint).Port, "\r");
                var stream2 = new UdpMultiClientLineStream(client, secondLoopback, secondLoopback, ((IPEndPoint)peer2.Client.LocalEndPoint).Port, "\r");

                // the second peer answers first: its reply must wait for its own stream
                var answer2 = AnswerOnce(peer2, "from 2");
                // Only a send: the reply "from 2" arrives on the shared socket and stays unread
                // while stream1 does its own exchange.
                await stream2.SendLineAsync("to 2");
                await answer2;
                var answer1 = AnswerOnce(peer1, "from 1");

                // stream1 must get its own peer's reply even though the reply meant for stream2
                // came in first.
                Assert.Equal("from 1", await stream1.SendAndGetLineAsync("to 1"));
                // GetLineAsync reads without sending, and picks up the reply that was kept for
                // stream2.
                Assert.Equal("from 2", await stream2.GetLineAsync());
            }
        }

        [Fact]
        public async Task ReconnectOfOneStreamKeepsTheSharedClientForTheOthers()
        {
            using (var client = new UdpMultiClient(IPAddress.Loopback, 0))
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var port = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
                // Both streams target the same peer and port, so the only difference between them
                // is which one gets reconnected.
                var stream1 = new UdpMultiClientLineStream(client, IPAddress.Loopback, IPAddress.Loopback, port, "\r");
                var stream2 = new UdpMultiClientLineStream(client, IPAddress.Loopback, IPAddress.Loopback, port, "\r");

                // Reconnecting stream1 must leave the shared client working for stream2, and
                // stream1 must still work afterwards.
                await stream1.ReconnectAsync();
                var answer = AnswerOnce(peer, "from peer");
                Assert.Equal("from peer", await stream2.SendAndGetLineAsync("to peer"));
                // Awaited before the next AnswerOnce so two receives never wait on the peer socket
                // at the same time.
                await answer;
                answer = AnswerOnce(peer, "again");
                Assert.Equal("again", await stream1.SendAndGetLineAsync("to peer"));
                await answer;
            }
        }

        [Fact]
        public async Task TcpLineStreamConnectsAgainAfterADisconnectOrAFailedConnect()
        {
            // Starting and stopping a listener yields a port on which nothing listens for now.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var stream = new TcpLineStream(IPAddress.Loopback, port, "\r\n", "\r"))
            {
                // Nothing listens yet, so the connect is refused; the same stream must still be
                // able to connect later.
                await Assert.ThrowsAsync<SocketException>(() => stream.ConnectAsync());
                // The same port as before, so the stream built earlier now finds a listener.
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                var peer = Task.Run(async () =>
                {
                    // Two connections, one before DisconnectAsync and one after the second
                    // ConnectAsync; each answers a single line and then closes.
                    for (int i = 0; i < 2; i++)
                        using (var client = await listener.AcceptTcpClientAsync())
                        using (var reader = new StreamReader(client.GetStream()))
                        using (var writer = new StreamWriter(client.GetStream()) { NewLine = "\r", AutoFlush = true })
                            await writer.WriteLineAsync("echo:" + await reader.ReadLineAsync());
                });

                await stream.ConnectAsync();
                Assert.Equal("echo: VE", await stream.SendAndGetLineAsync(" VE"));
                await stream.DisconnectAsync();
                await stream.ConnectAsync();
                Assert.Equal("echo: SN", await stream.SendAndGetLineAsync(" SN"));
                // Confirms both connections were accepted and answered.
                await peer;
            }
            listener.Stop();
        }

        [Fact]
        public async Task ALineNobodyAskedForIsDiscardedBeforeTheNextExchange()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var peer = Task.Run(async () =>
            {
                using (var client = await listener.AcceptTcpClientAsync())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { NewLine = "\r", AutoFlush = true })
                {
                    string line;
                    // first is true only on the first line, so exactly one UNASKED is sent, right
                    // after the reply to "x".
                    for (bool first = true; (line = await reader.ReadLineAsync()) != null; first = false)
                    {
                        await writer.WriteLineAsync(line.ToUpper());
                        // The delay puts UNASKED after "X", so the client has already taken the
                        // reply it asked for.
                        await Task.Delay(100);
                        if (first)
                            await writer.WriteLineAsync("UNASKED");
                    }
                }
            });
            using (var stream = new TcpLineStream(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, "\r\n", "\r"))
            {
                await stream.ConnectAsync();
                Assert.Equal("X", await stream.SendAndGetLineAsync("x"));
                // Waiting 300 lets UNASKED arrive before the next request; that exchange must drop
                // it and return "Y".
                await Task.Delay(300);
                Assert.Equal("Y", await stream.SendAndGetLineAsync("y"));
            }
            listener.Stop();

            using (var client = new UdpMultiClient(IPAddress.Loopback, 0))
            using (var udpPeer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var stream = new UdpMultiClientLineStream(client, IPAddress.Loopback, IPAddress.Loopback, ((IPEndPoint)udpPeer.Client.LocalEndPoint).Port, "\r");
                var answer = AnswerOnce(udpPeer, "X");
                Assert.Equal("X", await stream.SendAndGetLineAsync("x"));
                await answer;
                var unasked = Encoding.ASCII.GetBytes("UNASKED\r");
                // Sent straight to the shared client's port, so it arrives like a reply that no
                // stream is waiting for.
                await udpPeer.SendAsync(unasked, unasked.Length, new IPEndPoint(IPAddress.Loopback, client.LocalPort));
                await Task.Delay(300);
                answer = AnswerOnce(udpPeer, "Y");
                Assert.Equal("Y", await stream.SendAndGetLineAsync("y"));
                await answer;
            }
        }

        [Fact]
        public async Task RepeatAsyncRetriesAndThrowsTheLastFailure()
        {
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var stream = new UdpLineStream(IPAddress.Loopback, ((IPEndPoint)peer.Client.LocalEndPoint).Port, "\r"))
            {
                int tries = 0;
                // Trace: tries 1 and 2 throw TimeoutException, and try 3 returns 3, well within
                // the 5 allowed, so the value of the successful try comes back.
                Assert.Equal(3, await stream.RepeatAsync(5, () =>
                {
                    if (++tries < 3)
                        throw new TimeoutException();
                    return Task.FromResult(tries);
                }));

                tries = 0;
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => stream.RepeatAsync(2, () =>
                {
                    tries++;
                    throw new InvalidOperationException("try " + tries);
                }));
                // "try 2" shows that exactly two attempts ran and that the exception from the last
                // attempt, not the first, is rethrown.
                Assert.Equal("try 2", ex.Message);
            }
        }

        /// <summary>
        /// Waits for one datagram, replies to its sender's endpoint with the reply plus "\r", and
        /// returns the received bytes as ASCII text.
        /// </summary>
        private static async Task<string> AnswerOnce(UdpClient peer, string reply)
        {
            var received = await peer.ReceiveAsync();
            var bytes = Encoding.ASCII.GetBytes(reply + "\r");
            await peer.SendAsync(bytes, bytes.Length, received.RemoteEndPoint);
            return Encoding.ASCII.GetString(received.Buffer);
        }
    }
}
