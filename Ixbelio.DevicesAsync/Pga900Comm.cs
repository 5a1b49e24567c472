using Ixbelio.CommAsync;
using System;
using System.Linq;
using System.Threading.Tasks;



namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Sends comma-separated text commands over the inherited Stream. The read and check methods
    /// wait for one reply line, while the two write methods send without reading a reply.
    /// </summary>
    public abstract class Pga900Comm : DeviceComm
    {
        public async Task<bool> CheckArduino()
        {
            bool result = false;
            // Returns true only when the reply to the ID command contains the expected marker
            // text.
            if ((await Stream.SendAndGetLineAsync("ID,", null)).Contains("Arduino"))
            {
                result = true;
            }

            return result;
        }
        public async Task<string> ReadData(string type)
        {
            var request = $"combuf,{type},";
            return await Stream.SendAndGetLineAsync(request, null);
        }        
        public async Task<string> ReadEEPROM()
        {
            var request = $"EEPROM,";
            return await Stream.SendAndGetLineAsync(request, null);
        }
        public async Task<string> GetSerialNumber()
        {
            var request = $"EEPROM,";
            var buf = await Stream.SendAndGetLineAsync(request, null);
            // Reads the whole EEPROM dump and takes 10 characters from offset 187, so a reply
            // shorter than 197 characters throws ArgumentOutOfRangeException.
            return buf.Substring(187, 10);
        }
        public async Task WriteEEPROMPage(int page, string EEPROM)
        {
            // The page number is joined to the data with no separator, so page 3 with "AB" sends
            // "Write,3AB".
            var request = $"Write,{page}{EEPROM}";
            await Stream.SendLineAsync(request);
        }
        public async Task WriteSerialNumber(string serialNumber)
        {
            var request = $"Write,14000000{serialNumber}";

            await Stream.SendLineAsync(request);    
        }
    }
}
