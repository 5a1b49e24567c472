/*
 * Extension that asks a device to enter update mode and treats silence as success. The UP command
 * goes out, and if no line arrives within 500 ms the device is taken to have switched.
 */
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
            int timeout = device.Stream.Timeout;
            device.Stream.Timeout = 500;
            try
            {
                // Any line arriving in time returns false; the original timeout is restored either
                // way.
                await device.Stream.GetLineAsync();
                return false;
            }
            catch (TimeoutException)
            {
                return true;
            }
            finally
            {
                device.Stream.Timeout = timeout;
            }
        }
    }
}
