// Stand-in: part of the device simulator that plays the devices for tests and runs.
namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A simulated sensor channel: the pressure applied to it, reported through the offset and slope it holds.
    /// </summary>
    public class SimulatedChannel
    {
        /// <summary>Pressure applied to the sensor, psi.</summary>
        public double Applied { get; set; }
        public double Offset { get; set; }
        public double Slope { get; set; } = 1;

        /// <summary>Pressure the device reports, psi.</summary>
        public double Reading => Applied * Slope + Offset;
    }
}
