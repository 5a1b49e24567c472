/*
 * Holds a list of calibration devices with a name and a calibrated flag; the constructor sets all
 * three and nothing outside the class can change them.
 */
using System.Collections.Generic;

namespace Ixbelio.Daq
{
    public class CalDateDeviceGroup
    {
        public IList<CalDevice> Devices { get; private set; }
        public string Name { get; private set; }
        public bool Calibrated { get; private set; }

        public CalDateDeviceGroup(IList<CalDevice> devices, string name, bool calibrated)
        {
            Devices = devices;
            Name = name;
            Calibrated = calibrated;
        }
    }
}
