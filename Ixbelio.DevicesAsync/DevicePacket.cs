using System;
using Ixbelio.Utilities;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Base for packet parsers; fields on the wire are big-endian and are reversed before
    /// BitConverter reads them.
    /// </summary>
    public abstract class DevicePacket
    {
        /// <summary>Reads a big-endian int32 at index.</summary>
        protected static int ReadInt32(byte[] buffer, int index) { return BitConverter.ToInt32(buffer.ReverseEndian32(index), 0); }

        /// <summary>Reads a big-endian float32 at index.</summary>
        protected static float ReadSingle(byte[] buffer, int index) { return BitConverter.ToSingle(buffer.ReverseEndian32(index), 0); }
    }
}
