using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Text.RegularExpressions;
using Ixbelio.CommAsync;
using System.Threading;
using System;
using System.Globalization;
using System.IO;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// Static class used to find devices that are connected with a serial port communication type.
    /// </summary>
    public static class SerialDeviceFinder
    {
        /// <summary>
        /// In milliseconds: the stream timeout, the pause after the blank line, and the wait for
        /// the address reply.
        /// </summary>
        const int DefaultTimeout = 100;

        /// <summary>
        /// Finds a device on a com port.
        /// </summary>
        /// <param name="serialParams">The provided serial params.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <param name="progress">Handles messages sent from the network search.  Use the 'Progress' class to get messages on the UI thread.</param>
        /// <returns>Commport params for the found device if it is found.  If a device is not found then null is returned.</returns>
        /// <exception cref="OperationCanceledException">Thrown if the request was canceled.</exception>
        public static async Task<SerialCommParams> FindDeviceOnComPort(SerialCommParams serialParams, CancellationToken cancellationToken, IProgress<String> progress = null)
        {
            // The port is always opened with two stop bits and 8 data bits, whatever the seed
            // says; the device's own stop bits are read back below.
            using (SerialLineStream stream = new SerialLineStream(serialParams.Port, serialParams.Baud, serialParams.Parity, 8, StopBits.Two, Handshake.None, "\r", true))
            {
                try
                {
                    // Cancellation is checked once per probe, outside both catches, so
                    // OperationCanceledException reaches the caller and ends a multi-probe search.
                    cancellationToken.ThrowIfCancellationRequested();

                    // With a silent port each probe spends at least 450 ms in delays (250 + 100 +
                    // 100), so a full 25-setting scan takes over 11 s.
                    await Task.Delay(250);
                    stream.Timeout = DefaultTimeout;
                    await stream.ConnectAsync();

                    if (progress != null)
                    {
                        progress.Report("Baud: " + serialParams.Baud.ToString() + "   Parity: " + serialParams.Parity.ToString());
                    }

                    // The blank line, pause and discard clear output the device may be in the
                    // middle of sending, so the next line read is the reply to AD.
                    await stream.SendLineAsync(string.Empty, true);
                    await Task.Delay(DefaultTimeout);
                    await stream.DiscardInBufferAsync();

                    //find the attached device's address
                    await stream.SendLineAsync("$FF AD", true);
                    Task<string> findTask = stream.GetLineAsync();
                    // If no line arrives within DefaultTimeout the probe returns null, letting the
                    // caller move on to the next baud and parity.
                    if (findTask == await Task.WhenAny(findTask, Task.Delay(DefaultTimeout)))
                    {
                        string retAddr = findTask.Result;
                        //sometimes when connecting to ports, the device might spill out some non-numeric characters.  So remove any non-numeric character
                        String regTest = "[^0-9A-F]";
                        Regex rgx = new Regex(regTest);
                        // Only uppercase hex digits survive: "#1A>" becomes "1A", which is parsed
                        // below as 26.
                        retAddr = rgx.Replace(retAddr, "");
                        byte address;
                        // An empty result, or more than two hex digits, fails the parse and the
                        // probe returns null.
                        if (Byte.TryParse(retAddr, NumberStyles.HexNumber, null, out address))
                        {
                            //use the address to determine the command prefix
                            string prefix = DeviceComm.GetCommandPrefix(stream, address);
                            // Any failure from here on is swallowed and yields null. This includes
                            // a timeout, a parity name Enum.Parse rejects, or a version reply with
                            // no 'x'.
                            try
                            {
                                //first, figure out if the device is connected using RS485 because the parity property is only for RS485
                                //and needs to be used to read other properties from the device
                                string retVal = await stream.SendAndGetLineAsync(prefix + " RS PA");
                                Parity foundParity;
                                StopBits foundStopBits;
                                // A device answering "Invalid boot command" has no RS settings to
                                // read, so it is recorded as no parity and one stop bit.
                                if (String.Compare("Invalid boot command", retVal) == 0)
                                {
                                    foundParity = Parity.None;
                                    foundStopBits = StopBits.One;
                                }
                                else
                                {
                                    // The reply must be a Parity member name such as "Even".
                                    foundParity = (Parity)Enum.Parse(typeof(Parity), retVal);
                                    // Stays at two stop bits when the ST reply is neither "1" nor
                                    // "2".
                                    foundStopBits = StopBits.Two;
                                    retVal = await stream.SendAndGetLineAsync(prefix + " RS ST");
                                    if (retVal == "1")
                                    {
                                        foundStopBits = StopBits.One;
                                    }
                                    else if (retVal == "2")
                                    {
                                        foundStopBits = StopBits.Two;
                                    }
                                }

                                //find the device type
                                retVal = await stream.SendAndGetLineAsync(prefix + " VE");
                                // The type name is the text between the first and second 'x' of
                                // the VE reply; a reply without 'x' throws into the catch above.
                                DeviceType deviceType = FirmwareVersion.DeviceTypeFromString(retVal.Split('x')[1]);
                                DeviceType appType = DeviceType.Scanner;

                                //if the device is a boot loader, remove the 'Boot' text from the device type and get the application device type
                                if (BootComm.IsBoot(deviceType))
                                {
                                    retVal = await stream.SendAndGetLineAsync(prefix + " AV");
                                    appType = FirmwareVersion.DeviceTypeFromString(retVal.Split('x')[1]);

                                    // AV may itself name a boot type. The three known ones map to
                                    // their application type, and any other is kept unchanged.
                                    if (BootComm.IsBoot(appType))
                                    {
                                        switch (appType)
                                        {
                                            case DeviceType.ScannerBoot:
                                                appType = DeviceType.Scanner;
                                                break;
                                            case DeviceType.TransducerBoot:
                                                appType = DeviceType.Transducer;
                                                break;
                                            case DeviceType.DaqBoot:
                                                appType = DeviceType.KDaq;
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    appType = deviceType;
                                }

                                string partNum = await stream.SendAndGetLineAsync(prefix + " PA");
                                string serialNum = await stream.SendAndGetLineAsync(prefix + " SE");
                                // Port and baud come from the probe, while parity and stop bits
                                // come from the device; CreateComm opens the port with exactly
                                // these.
                                return new SerialCommParams(serialParams.Port, serialParams.Baud, foundParity, foundStopBits, address, deviceType, appType, partNum, serialNum);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (IOException) { /* this tells us we cannot communicate with the port so we return a null result. */ }
            }
            // Reached when the port failed with IOException, nothing answered in time, the address
            // did not parse, or a property read failed.
            return null;
        }

        /// <summary>
        /// Finds a devices connected to a com port.
        /// </summary>
        /// <param name="comPort">A com port name.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <param name="progress">Handles messages sent from the network search.  Use the 'Progress' class to get messages on the UI thread.</param>
        /// <returns>Commport params for the found device if it is found.  If a device is not found then null is returned.</returns>
        /// <exception cref="OperationCanceledException">Thrown if the request was canceled.</exception>
        public static async Task<SerialCommParams> FindDeviceOnComPort(string comPort, CancellationToken cancellationToken, IProgress<String> progress = null)
        {
            // Every baud rate is tried for one parity before moving to the next parity, for up to
            // 25 probes. The first device found stops the search.
            Parity[] parity = new Parity[] { Parity.None, Parity.Even, Parity.Odd, Parity.Mark, Parity.Space };
            foreach (Parity p in parity)
            {
                foreach (int baud in SerialCommands.BaudRates)
                {
                    // The probe never uses the seed's StopBits.None or its address 0.
                    SerialCommParams foundParams = await FindDeviceOnComPort(new SerialCommParams(comPort, baud, p, StopBits.None, 0, DeviceType.Scanner, DeviceType.Scanner, null, null), cancellationToken, progress);
                    if (foundParams != null)
                    {
                        return foundParams;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Finds a devices connected to a com port.
        /// </summary>
        /// <param name="comPort">A com port name.</param>
        /// <param name="baud">A baud rate that is the first baud rate it tries.</param>
        /// <param name="parity">A parity type that is the first parity type that it tries.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <param name="progress">Handles messages sent from the network search.  Use the 'Progress' class to get messages on the UI thread.</param>
        /// <returns>Commport params for the found device if it is found.  If a device is not found then null is returned.</returns>
        /// <exception cref="OperationCanceledException">Thrown if the request was canceled.</exception>
        public static async Task<SerialCommParams> FindDeviceOnComPort(string comPort, int baud, Parity parity, CancellationToken cancellationToken, IProgress<String> progress = null)
        {
            // Probes only the given baud and parity, once; no other setting is tried.
            using (SerialLineStream stream = new SerialLineStream(comPort, baud, parity, 8, StopBits.Two, Handshake.None, "\r", true))
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    //setup communications response.  A timeout is set just in case there is a problem finding the device
                    await Task.Delay(250);
                    stream.Timeout = DefaultTimeout;
                    await stream.ConnectAsync();
                    
                    if (progress != null)
                    {
                        progress.Report("Baud: " + baud.ToString() + "   Parity: " + parity.ToString());
                    }

                    //remove any data in the buffer, the device may be in the middle of sending now.
                    //we do these two commands redundantly to make sure that the device is not in the middle of streaming data now.
                    await stream.SendLineAsync(string.Empty, true);
                    await Task.Delay(DefaultTimeout);
                    await stream.DiscardInBufferAsync();

                    //find the attached device's address
                    await stream.SendLineAsync("$FF AD", true);
                    Task<string> findTask = stream.GetLineAsync();
                    if (findTask == await Task.WhenAny(findTask, Task.Delay(DefaultTimeout)))
                    {
                        string retAddr = findTask.Result;
                        //sometimes when connecting to ports, the device might spill out some non-numeric characters.  So remove any non-numeric character
                        String regTest = "[^0-9A-F]";
                        Regex rgx = new Regex(regTest);
                        retAddr = rgx.Replace(retAddr, "");
                        byte address;
                        if (Byte.TryParse(retAddr, NumberStyles.HexNumber, null, out address))
                        {
                            //use the address to determine the command prefix
                            string prefix = DeviceComm.GetCommandPrefix(stream, address);
                            try
                            {
                                //first, figure out if the device is connected using RS485 because the parity property is only for RS485
                                //and needs to be used to read other properties from the device
                                string retVal = await stream.SendAndGetLineAsync(prefix + " RS PA");
                                Parity foundParity;
                                StopBits foundStopBits;
                                if (String.Compare("Invalid boot command", retVal) == 0)
                                {
                                    foundParity = Parity.None;
                                    foundStopBits = StopBits.One;
                                }
                                else
                                {
                                    foundParity = (Parity)Enum.Parse(typeof(Parity), retVal);
                                    foundStopBits = StopBits.Two;
                                    retVal = await stream.SendAndGetLineAsync(prefix + " RS ST");
                                    if (retVal == "1")
                                    {
                                        foundStopBits = StopBits.One;
                                    }
                                    else if (retVal == "2")
                                    {
                                        foundStopBits = StopBits.Two;
                                    }
                                }


                                //find the device type
                                retVal = await stream.SendAndGetLineAsync(prefix + " VE");
                                DeviceType deviceType  = FirmwareVersion.DeviceTypeFromString(retVal.Split('x')[1]);
                                DeviceType appType;

                                //if the device is a boot loader, get the application device type
                                if (BootComm.IsBoot(deviceType))
                                {
                                    retVal = await stream.SendAndGetLineAsync(prefix + " AV");
                                    // Unlike the other overload, a boot type returned by AV is
                                    // kept as is, not mapped to an application type.
                                    appType = FirmwareVersion.DeviceTypeFromString(retVal.Split('x')[1]);
                                }
                                else
                                {
                                    appType = deviceType;
                                }

                                string partNum = await stream.SendAndGetLineAsync(prefix + " PA");
                                string serialNum = await stream.SendAndGetLineAsync(prefix + " SE");
                                return new SerialCommParams(comPort, baud, foundParity, foundStopBits, address, deviceType, appType, partNum, serialNum);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (IOException) { /* this tells us we cannot communicate with the port so we return a null result. */ }
            }
            return null;
        }

        /// <summary>
        /// Creates a device communication item.
        /// </summary>
        /// <param name="commParams">Device communication values.</param>
        /// <returns>A device communication item.</returns>
        public static ISerialDeviceComm CreateComm(SerialCommParams commParams)
        {
            // Ownership of the stream passes to the returned comm; the stream is disposed here
            // only when construction throws.
            SerialLineStream stream = null;
            try
            {
                // Opened with the stop bits read from the device, not the two used while probing.
                stream = new SerialLineStream(commParams.Port, commParams.Baud, commParams.Parity, 8, commParams.StopBits, Handshake.None, "\r", true);
                // Boot firmware gets a boot comm that also carries the application type; any type
                // not listed returns null.
                switch (commParams.FirmwareType)
                {
                    case DeviceType.Scanner:
                        return new SerialScannerComm(stream, commParams.Address);
                    case DeviceType.Transducer:
                        return new SerialTransducerComm(stream, commParams.Address);
                    case DeviceType.KDaq:
                        return new SerialKDaqComm(stream, commParams.Address);
                    case DeviceType.Kips:
                        return new SerialKipsComm(stream, commParams.Address);
                    case DeviceType.ScannerBoot:
                    case DeviceType.TransducerBoot:
                    case DeviceType.DaqBoot:
                        return new SerialBootComm(stream, commParams.Address, commParams.FirmwareType, commParams.AppFirmwareType);
                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            return null;
        }

    }
}
