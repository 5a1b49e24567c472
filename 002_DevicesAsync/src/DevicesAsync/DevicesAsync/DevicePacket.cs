namespace Ixbelio.DevicesAsync
{
    public abstract class DevicePacket
    {
    }
}
