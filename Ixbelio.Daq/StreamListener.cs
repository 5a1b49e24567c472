/*
 * Receives streamed sample packets from devices and hands each packet to a parser. Ethernet
 * devices share one UDP socket bound to ListenPort, with a single receive loop that routes each
 * datagram by its sender endpoint. Serial devices each get their own loop that reads sync-stamped
 * packets of fixed size. Every loop counts itself in _numListeners, and when the last one ends,
 * because data stopped for Timeout milliseconds or a read failed, TimedOut is raised. Dispose
 * closes the socket.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;
 using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;

namespace Ixbelio.Daq
{
  public class StreamListener : IDisposable
  {
    /// <summary>
    /// Milliseconds allowed for each wait on a datagram, a sync stamp or a packet read.
    /// </summary>
    private const int Timeout = 2000;

    private UdpClient _client;
    private Dictionary<IPEndPoint, IStreamParser> _ethernetParsers;
    private int _numListeners;
    private bool _ethernetListening;
    /// <summary>
    /// An unfinished receive left by a loop that timed out, so a later loop takes it over instead
    /// of starting a second ReceiveAsync.
    /// </summary>
    private Task<UdpReceiveResult> _pendingReceive;
    object _locker = new object();

    public int ListenPort
    {
      get;
      private set;
    }

    public StreamListener(int listenPort)
    {
      _ethernetParsers = new Dictionary<IPEndPoint, IStreamParser>();
      this.ListenPort = listenPort;
      _client = new UdpClient(new IPEndPoint(IPAddress.Any, listenPort));
      lock (_locker)
      {
        _numListeners = 0;
      }
    }

    public void AddListener(IPEndPoint endPoint, IStreamParser parser)
    {
      lock (_ethernetParsers)
        _ethernetParsers.Add(endPoint, parser);

      lock (_ethernetParsers)
      if (!_ethernetListening)
      {
        _ethernetListening = true;
        Task.Run(() => this.EthernetListen());
      }
    }

    public void AddListener(ISerialStreamerDeviceComm comm, IStreamParser parser, int packetSize)
    {
      // Each serial device gets its own loop.
      Task.Run(() => this.SerialListen(comm, parser, packetSize));
    }

    public void RemoveListener(IPEndPoint endPoint)
    {
      lock (_ethernetParsers)
      if (_ethernetParsers.ContainsKey(endPoint))
      {
        _ethernetParsers.Remove(endPoint);
      }
    }

    private async Task EthernetListen()
    {
      lock (_locker)
      {
        _numListeners++;
      }

      while (true)
      {
        var receiveTask = _pendingReceive ?? _client.ReceiveAsync();
        _pendingReceive = null;

        if (await Task.WhenAny(receiveTask, Task.Delay(Timeout)) != receiveTask)
        {
          _pendingReceive = receiveTask; // the next loop takes the datagram it receives
          break;
        }
        if (receiveTask.IsFaulted)
        {
          break;
        }

        var data = receiveTask.Result;
        IStreamParser parser;
        lock (_ethernetParsers)
          _ethernetParsers.TryGetValue(data.RemoteEndPoint, out parser);
        if (parser != null)
        {
          try
          {
            parser.ParsePacket(data);
          }
          catch (Exception ex)
          {
            Thread.Sleep(0);
          }
        }
      }

      lock (_ethernetParsers)
        _ethernetListening = false;

      lock (_locker)
      {
        _numListeners--;
        // Only the last loop to finish raises TimedOut, and it does so while still holding
        // _locker.
        if (_numListeners == 0)
        {
          OnTimedOut();
        }
      }
    }

    private async Task SerialListen(ISerialStreamerDeviceComm comm, IStreamParser parser, int packetSize)
    {
      lock(_locker)
      {
        _numListeners++;
      }

      var samplePacket = new byte[packetSize];
      var dummyEP = new IPEndPoint(IPAddress.Any, 0);
      // The stream timeout is raised while streaming and restored in the finally block.
      comm.Stream.Timeout = 5000;
      try
      {
        var syncTask = comm.FindBinarySyncStamp();
        // The first sync stamp gets up to 20 seconds; after that each stamp and each packet read
        // must finish within Timeout.
        if (await Task.WhenAny(syncTask, Task.Delay(20000)) == syncTask)
        {
          while (true)
          {
            var findTask = comm.FindBinarySyncStamp();
            if (await Task.WhenAny(findTask, Task.Delay(Timeout)) != findTask || findTask.IsFaulted)
            {
              break;
            }

            var readTask = comm.Stream.ReadBytesAsync(samplePacket, 0, packetSize);
            if (await Task.WhenAny(readTask, Task.Delay(Timeout)) != readTask || readTask.IsFaulted)
            {
              break;
            }

            // The same buffer is passed for every packet, so the next read overwrites what the
            // parser was given; the endpoint argument carries IPAddress.Any and port 0.
            parser.ParsePacket(new UdpReceiveResult(samplePacket, dummyEP));
          }
        }
      }
      finally
      {
        comm.Stream.Timeout = SerialLineStream.DefaultSerialTimeout;

        lock (_locker)
        {
          _numListeners--;
          if (_numListeners == 0)
          {
            OnTimedOut();
          }
        }
      }
    }

    public event EventHandler TimedOut;
    protected virtual void OnTimedOut()
    {
      var handler = TimedOut;
      if (TimedOut != null)
      {
        handler(this, EventArgs.Empty);
      }
    }

    public void Dispose()
    {
      if (_client != null)
      {
        _client.Close();
      }
    }
  }
}
