// Stand-in: part of the device simulator that plays the devices for tests and runs.
namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated KIPS: a DAQ with line and piston motors and a Hall block (type I1).
    /// </summary>
    public class SimulatedKips : SimulatedKDaq
    {
        public SimulatedKips(int channels = 8) : base(channels)
        {
            TypeCode = "I1";
            PartNumber = "KIPS-8";
        }
    }
}
