// Stand-in: part of the device simulator that plays the devices for tests and runs.
namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated pressure transducer: one channel; type T1 (Ethernet) or T2 (serial).
    /// </summary>
    public class SimulatedTransducer : SimulatedDevice
    {
        public SimulatedTransducer() : base("T1", "M1", "TDX-1", 1)
        {
        }
    }
}
