using System.IO.Ports;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// Implements a LineStream connection over a serial port.
    /// </summary>
    public sealed class SerialLineStream : LineStream
    {
        /// <summary>
        /// Default reply timeout of serial devices, in milliseconds.
        /// </summary>
        public const int DefaultSerialTimeout = 1000;

        private readonly SerialPort _port;

        /// <summary>
        /// Creates a line stream on a serial port; the port opens on <see cref="ConnectAsync"/>.
        /// </summary>
        /// <param name="port">Name of the port, such as COM1.</param>
        /// <param name="baud">Baud rate.</param>
        /// <param name="parity">Parity.</param>
        /// <param name="dataBits">Data bits.</param>
        /// <param name="stopBits">Stop bits.</param>
        /// <param name="handshake">Handshake.</param>
        /// <param name="newLine">New line sent and received.</param>
        /// <param name="dtrEnable">Raise the Data Terminal Ready line while the port is open.</param>
        public SerialLineStream(string port, int baud, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, string newLine, bool dtrEnable)
        {
            // A serial device uses the same end of line in both directions.
            SendNewLine = newLine;
            ReceiveNewLine = newLine;
            _port = new SerialPort(port, baud, parity, dataBits, stopBits)
            {
                Handshake = handshake,
                DtrEnable = dtrEnable
            };
            Timeout = DefaultSerialTimeout;
        }

        public string PortName
        {
            get { return _port.PortName; }
        }

        public int BaudRate
        {
            get { return _port.BaudRate; }
            set { _port.BaudRate = value; }
        }

        public override string Name
        {
            get { return _port.PortName; }
        }

        public override Task ConnectAsync()
        {
            _port.Open();
            // BaseStream is available only once the port is open, so it is taken again on each
            // open. If it is a different object, FillAsync starts a fresh read on it.
            _stream = _port.BaseStream;
            return Task.FromResult(0);
        }

        public override Task DisconnectAsync()
        {
            _port.Close();
            return Task.FromResult(0);
        }

        public override async Task ReconnectAsync()
        {
            _port.Close();
            // Waits 100 ms after closing before the port opens again.
            await Task.Delay(100);
            await ConnectAsync();
        }

        public override void Dispose()
        {
            _port.Dispose();
        }

        protected override void Discard()
        {
            base.Discard();
            // DiscardInBuffer throws on a closed port. It drops what the driver has buffered,
            // which base.Discard cannot reach.
            if (_port.IsOpen)
            {
                _port.DiscardInBuffer();
            }
        }
    }
}
