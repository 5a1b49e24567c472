// Stand-in: part of the device simulator that plays the devices for tests and runs.
namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated KDAQ: one sensor per channel.
    /// </summary>
    public class SimulatedKDaq : SimulatedDevice
    {
        public SimulatedKDaq(int channels = 8) : base("D1", "N1", "KDAQ-8", channels)
        {
        }
    }
}
