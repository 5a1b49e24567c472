/*
 * A parser fed received UDP packets one at a time, with a separate Update step.
 */
using System.Net.Sockets;

namespace Ixbelio.Daq
{
    public interface IStreamParser
    {
        void ParsePacket(UdpReceiveResult packet);
        void Update();
    }
}
