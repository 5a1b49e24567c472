/*
 * Abstract base for spectrum views tied to one device: subclasses supply the device and take
 * packets, and DeviceUTClosed closes this view when wired to a close event.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Utilities;
using System;
using System.Windows;

namespace Ixbelio.Daq
{
    public abstract class DeviceFftViewModel : ClosableViewModel
    {
        public abstract DeviceViewModel DeviceUT { get; }
        public DevicesSpectrumViewModel DevicesSpectrum { get; protected set; }
        public abstract void AddData(DevicePacket packet);

        protected void DeviceUTClosed(object sender, EventArgs e)
        {
            this.CloseCommand.Execute(null);
        }
    }
}
