using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ixbelio.CommAsync
{
    /// <summary>
    /// A text line connection to a device over an underlying stream. Every read is bounded by
    /// <see cref="Timeout"/>; each call is exclusive, and <see cref="Lock"/> holds the connection
    /// for an exchange of several calls.
    /// </summary>
    public abstract class LineStream : IDisposable
    {
        #region Private Members

        /// <summary>
        /// Number of tries of the RepeatAsync forms that are given none.
        /// </summary>
        public const int DefaultTries = 3;

        protected Stream _stream;

        /// <summary>
        /// _callLock makes each single call exclusive, so reads of _received never interleave.
        /// _exchangeLock is taken only through Lock and Unlock, and single calls never wait for it.
        /// </summary>
        private readonly SemaphoreSlim _callLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim _exchangeLock = new SemaphoreSlim(1, 1);
        private readonly List<byte> _received = new List<byte>();
        /// <summary>
        /// A read outlives a timeout. _pendingBuffer holds its bytes, and _pendingStream records
        /// which stream it reads, so a stream replaced on reconnect gets a fresh read.
        /// </summary>
        private Task<int> _pendingRead;
        private byte[] _pendingBuffer;
        private Stream _pendingStream;

        #endregion

        #region Properties

        /// <summary>
        /// End of line appended to every line sent.
        /// </summary>
        public string SendNewLine { get; set; }

        /// <summary>
        /// End of line that ends every line received.
        /// </summary>
        public string ReceiveNewLine { get; set; }

        /// <summary>
        /// Time in milliseconds to wait for a reply before a <see cref="TimeoutException"/>; 0 or less waits forever.
        /// </summary>
        public int Timeout { get; set; }

        public abstract string Name { get; }

        #endregion

        #region Connection

        public abstract Task ConnectAsync();
        public abstract Task DisconnectAsync();
        public abstract Task ReconnectAsync();
        public abstract void Dispose();

        #endregion

        #region Public Methods

        public Task SendLineAsync(string line)
        {
            return SendLineAsync(line, false);
        }

        /// <summary>
        /// Sends a line.
        /// </summary>
        /// <param name="line">Text to send; the end of line is appended.</param>
        /// <param name="clearInBuffer">Discard whatever was received and not read yet before sending.</param>
        public async Task SendLineAsync(string line, bool clearInBuffer)
        {
            await _callLock.WaitAsync();
            try
            {
                if (clearInBuffer)
                    Discard();
                Write(line);
            }
            finally
            {
                _callLock.Release();
            }
        }

        /// <summary>
        /// Reads the next line received, without its end of line.
        /// </summary>
        /// <exception cref="TimeoutException">No whole line arrived within <see cref="Timeout"/>.</exception>
        public async Task<string> GetLineAsync()
        {
            await _callLock.WaitAsync();
            try
            {
                return await ReadLineAsync(ReceiveNewLine);
            }
            finally
            {
                _callLock.Release();
            }
        }

        public Task<string> SendAndGetLineAsync(string line)
        {
            return SendAndGetLineAsync(line, null);
        }

        /// <summary>
        /// Sends a line, after discarding anything left unread, and reads the reply.
        /// </summary>
        /// <param name="line">Text to send.</param>
        /// <param name="receiveNewLine">End of the reply; null for <see cref="ReceiveNewLine"/>.</param>
        public async Task<string> SendAndGetLineAsync(string line, string receiveNewLine)
        {
            await _callLock.WaitAsync();
            try
            {
                // Bytes left by an earlier exchange, such as a reply that arrived after a timeout,
                // are dropped so they are not taken as this reply.
                Discard();
                Write(line);
                return await ReadLineAsync(receiveNewLine ?? ReceiveNewLine);
            }
            finally
            {
                _callLock.Release();
            }
        }

        public async Task DiscardInBufferAsync()
        {
            await _callLock.WaitAsync();
            try
            {
                Discard();
            }
            finally
            {
                _callLock.Release();
            }
        }

        /// <summary>
        /// Reads exactly <paramref name="count"/> bytes.
        /// </summary>
        public async Task ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            await _callLock.WaitAsync();
            try
            {
                // One deadline covers the whole read, not each fill, so Timeout bounds the total
                // wait.
                var deadline = Deadline();
                while (_received.Count < count)
                {
                    await FillAsync(deadline);
                }
                // Bytes past count stay in _received for the next call.
                _received.CopyTo(0, buffer, offset, count);
                _received.RemoveRange(0, count);
            }
            finally
            {
                _callLock.Release();
            }
        }

        /// <summary>
        /// Takes the connection for an exchange of several calls; other exchanges wait until <see cref="Unlock"/>.
        /// </summary>
        public Task Lock()
        {
            return _exchangeLock.WaitAsync();
        }

        public void Unlock()
        {
            _exchangeLock.Release();
        }

        /// <summary>
        /// Runs a command until it succeeds, at most <paramref name="numTries"/> times; the last failure is thrown.
        /// </summary>
        public async Task<T> RepeatAsync<T>(int numTries, Func<Task<T>> command)
        {
            // attempt starts at 1, so numTries of 1 or less runs the command once and lets its
            // failure through.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return await command();
                }
                catch (Exception) when (attempt < numTries)
                {
                    // Partial input from the failed try is dropped so it does not prefix the next
                    // try's reply. This takes the call lock, so the command must not be holding
                    // it.
                    await DiscardInBufferAsync();
                }
            }
        }

        public Task<T> RepeatAsync<T>(Func<Task<T>> command)
        {
            return RepeatAsync(DefaultTries, command);
        }

        public async Task RepeatAsync(int numTries, Func<Task> command)
        {
            await RepeatAsync<bool>(numTries, async () =>
            {
                await command();
                return true;
            });
        }

        public Task RepeatAsync(Func<Task> command)
        {
            return RepeatAsync(DefaultTries, command);
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Drops input that was received and not read.
        /// </summary>
        protected virtual void Discard()
        {
            // A completed read's bytes are dropped with the rest. A read still running stays
            // pending, and its bytes are added by the next read.
            if (_pendingRead != null && _pendingRead.IsCompleted)
            {
                _pendingRead = null;
            }
            _received.Clear();
            _stream.Flush();
        }

        #endregion

        #region Private Methods

        private void Write(string line)
        {
            // ASCII encoding sends any non-ASCII character as '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(line + SendNewLine);
            _stream.Write(bytes, 0, bytes.Length);
        }

        private async Task<string> ReadLineAsync(string newLine)
        {
            var deadline = Deadline();
            int end;
            while ((end = IndexOf(Encoding.ASCII.GetBytes(newLine))) < 0)
            {
                await FillAsync(deadline);
            }
            string line = Encoding.ASCII.GetString(_received.GetRange(0, end).ToArray());
            // newLine.Length equals its byte count in ASCII. For example, with received "OK\r\nX"
            // and newLine "\r\n", end is 2, the line is "OK", 4 bytes are removed, and "X" stays.
            _received.RemoveRange(0, end + newLine.Length);
            return line;
        }

        private DateTime Deadline()
        {
            // DateTime.MaxValue marks no deadline; FillAsync waits without limit when it sees it.
            return Timeout > 0 ? DateTime.UtcNow.AddMilliseconds(Timeout) : DateTime.MaxValue;
        }

        private int IndexOf(byte[] pattern)
        {
            // An empty pattern matches at 0, so an empty end of line returns an empty line without
            // consuming input.
            for (int i = 0; i + pattern.Length <= _received.Count; i++)
            {
                int j = 0;
                while (j < pattern.Length && _received[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        // Waits for more input until the deadline. A read that outlives its deadline stays pending
        // for the next call, so no input is lost.
        private async Task FillAsync(DateTime deadline)
        {
            // A new read starts only when none is pending or the stream was replaced since it
            // began.
            if (_pendingRead == null || _pendingStream != _stream)
            {
                _pendingStream = _stream;
                var stream = _stream;
                var buffer = _pendingBuffer = new byte[4096];
                // the UDP streams block in Read: give each read its own thread rather than a pool thread
                _pendingRead = Task.Factory.StartNew(() => stream.Read(buffer, 0, buffer.Length), CancellationToken.None,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            var remaining = deadline == DateTime.MaxValue ? System.Threading.Timeout.InfiniteTimeSpan : deadline - DateTime.UtcNow;
            // A read that has already completed is used even when the deadline has passed.
            if (!_pendingRead.IsCompleted && remaining != System.Threading.Timeout.InfiniteTimeSpan &&
                (remaining <= TimeSpan.Zero || await Task.WhenAny(_pendingRead, Task.Delay(remaining)) != _pendingRead))
            {
                // The read stays in _pendingRead, so bytes it brings later are kept for the next
                // call.
                throw new TimeoutException(string.Format("No reply from {0} within {1} ms", Name, Timeout));
            }

            var read = _pendingRead;
            // Cleared before awaiting, so a faulted read is thrown once and the next call starts a
            // new one.
            _pendingRead = null;
            int count = await read;
            // Zero bytes is end of stream: the TCP peer closed, or a UDP multi-client stream was
            // disposed.
            if (count == 0)
            {
                throw new IOException(string.Format("The connection to {0} is closed", Name));
            }
            for (int i = 0; i < count; i++)
            {
                _received.Add(_pendingBuffer[i]);
            }
        }

        #endregion
    }
}
