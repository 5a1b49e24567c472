// Stand-in: the device simulator that plays the devices for tests and runs.
using System;
using System.Collections.Generic;

namespace Ixbelio.DeviceSimulator
{
    /// <summary>
    /// A set of simulated devices started and stopped together; tests use it in-process.
    /// </summary>
    public class Simulator : IDisposable
    {
        public List<SimulatedDevice> Devices { get; } = new List<SimulatedDevice>();

        public T Add<T>(T device) where T : SimulatedDevice
        {
            Devices.Add(device);
            return device;
        }

        /// <summary>Opens the command ports of every device.</summary>
        public void Start()
        {
            foreach (var device in Devices)
                device.Start();
        }

        /// <summary>Closes every port and connection.</summary>
        public void Dispose()
        {
            foreach (var device in Devices)
                device.Dispose();
        }
    }
}
