// Stand-in: part of the device simulator that plays the devices for tests and runs.
namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated pressure scanner: modules of <see cref="ChannelsPerModule"/> channels. Its type code (S1..SG, odd:
    /// Ethernet) decides its features: heater S3-S6, motor purge S3/S4, solenoid purge S7/S8/SB/SC, Hall block S7-SE,
    /// line pressure SB/SC, hi/lo speed SF/SG.
    /// </summary>
    public class SimulatedScanner : SimulatedDevice
    {
        public const int ChannelsPerModule = 16;

        public SimulatedScanner(int modules = 1) : base("S1", "L1", "SCN-16", modules * ChannelsPerModule)
        {
        }
    }
}
