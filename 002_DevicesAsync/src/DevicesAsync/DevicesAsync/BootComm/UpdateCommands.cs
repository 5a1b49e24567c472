using System;
using System.Threading.Tasks;
using Ixbelio.CommAsync;

namespace Ixbelio.DevicesAsync
{
    public static class UpdateCommands
    {
        public static readonly string UpdateModeCode = "XXT2WOFSMOYH";

        public static async Task<bool> StartUpdate(this DeviceComm device)
        {
            string command = string.Format("{0} UP {1}", device.CommandPrefix, UpdateModeCode);
            await device.Stream.SendLineAsync(command);
            var receivePacketTask = device.Stream.GetLineAsync();
            object t = receivePacketTask;
            var task = await Task.WhenAny(receivePacketTask, Task.Delay(500));
            if (t == task)
            {
                return false;
            }
            return true;
        }
    }
}
