/*
 * A device exposing both its hall block communication object and its DeviceComm.
 */
namespace Ixbelio.Daq
{
    using Ixbelio.DevicesAsync;
    using System.Resources;

    public interface IHallBlockDevice
    {
        IHallBlockDeviceComm HallBlockDeviceComm { get; }
        DeviceComm Comm { get; }
    }
}
