using Ixbelio.CommAsync;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    public class GroupChangedEventArgs : EventArgs
    {
        public DeviceGroupViewModel Group { get; private set; }
        public bool Added { get; private set; }
        public int Index { get; private set; }

        public GroupChangedEventArgs(DeviceGroupViewModel group, bool added, int index)
        {
            Group = group;
            Added = added;
            Index = index;
        }
    }

    /// <summary>
    /// The device list of the main window: searches the serial ports and the Ethernet for devices and puts
    /// each in its group of MainViewModel.Singleton with its status.
    /// </summary>
    public class DevicesViewModel : BaseViewModel
    {
        /// <summary>
        /// How long the UDP discovery waits for replies.
        /// </summary>
        static readonly TimeSpan DiscoveryTime = TimeSpan.FromSeconds(1);
        private RelayCommand _searchCommand;
        private bool _searching;

        /// <summary>
        /// Disabled while a search runs and while any listed device is Active.
        /// </summary>
        public ICommand SearchCommand => _searchCommand ?? (_searchCommand = new RelayCommand(async x => await SearchAsync(), x => !_searching && !IsAnyActive));

        // a search closes the connections of the listed devices: not while one is open in a Measurements window
        private static bool IsAnyActive => MainViewModel.Singleton.Groups.SelectMany(g => g.Collection).Any(d => d.Status == DeviceStatus.Active);

        /// <summary>
        /// Searches with the discovery settings; listed devices are Searching meanwhile, then replaced by their new find or Missing
        /// </summary>
        private async Task SearchAsync()
        {
            var main = MainViewModel.Singleton;
            var settings = Properties.Settings.Default;
            var listed = main.Groups.SelectMany(g => g.Collection).ToList();
            // Set before the streams are closed, so the command stays disabled for the whole
            // search.
            _searching = true;
            try
            {
                foreach (var vm in listed)
                {
                    vm.Status = DeviceStatus.Searching;
                    vm.Device.Comm.Stream.Dispose(); // frees a serial port for the search
                    (vm.Device.Comm.Stream as UdpMultiClientLineStream)?.MultiClient.Dispose();
                }
                // The streams of the listed devices are closed first so their serial ports are
                // free to be probed.
                foreach (var found in await FindDevicesAsync(SerialPort.GetPortNames(), settings.discoveryAddress, settings.discoveryPort))
                {
                    // A find replaces the listed device with the same CommDisplayName in its
                    // group. A new device goes to the group GroupOf gives.
                    var old = listed.FirstOrDefault(d => d.Device.CommDisplayName == found.Device.CommDisplayName);
                    var group = old?.Group ?? main.GroupOf(found.Device);
                    if (old != null)
                    {
                        // Removing it from listed keeps the finally block from marking it Missing.
                        listed.Remove(old);
                        group.Remove(old);
                    }
                    var device = CreateViewModel(found.Device, group);
                    // A device whose initialization failed is still listed, as Error.
                    device.Status = found.Initialized ? DeviceStatus.Found : DeviceStatus.Error;
                    group.Add(device);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the search; the devices not yet matched are marked Missing
                // below.
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
            finally
            {
                // Whatever is still in listed was not found again.
                foreach (var vm in listed)
                    vm.Status = DeviceStatus.Missing;
                _searching = false;
            }
        }

        /// <summary>
        /// Finds the devices on the serial ports and, by discovery at address:port, on Ethernet, and initializes their
        /// models (Initialized false: it failed). Boot loaders are left out: they have no device model.
        /// </summary>
        public static async Task<List<(CommDevice Device, bool Initialized)>> FindDevicesAsync(IEnumerable<string> portNames, string address, int port)
        {
            var devices = new List<(CommDevice Device, bool Initialized)>();
            // Comm types other than the four below add nothing.
            async Task AddAsync(object comm)
            {
                CommDevice device;
                switch (comm)
                {
                    case ScannerComm c: device = new Scanner(c); break;
                    case KipsComm c: device = new Kips(c); break;
                    case DaqComm c: device = new KDaq(c); break;
                    case TransducerComm c: device = new Transducer(c); break;
                    default: return;
                }
                try
                {
                    // An initialization failure is swallowed and recorded as Initialized false.
                    await device.InitalizeAsync();
                    devices.Add((device, true));
                }
                catch (Exception)
                {
                    devices.Add((device, false));
                }
            }

            // Ports are probed one after another.
            foreach (var portName in portNames)
            {
                var found = await SerialDeviceFinder.FindDeviceOnComPort(portName, CancellationToken.None);
                if (found != null)
                    await AddAsync(SerialDeviceFinder.CreateComm(found));
            }
            // IPAddress.Parse throws FormatException for bad discovery text, which SearchAsync
            // shows as an error.
            foreach (var found in await UdpScannerFinder.FindDevices(IPAddress.Parse(address), port, DiscoveryTime))
                if (!BootComm.IsBoot(found.FirmwareType))
                    await AddAsync(UdpScannerFinder.CreateComm(found, new UdpMultiClient(IPAddress.Any, 0)));
            return devices;
        }

        private static DeviceViewModel CreateViewModel(CommDevice device, DeviceGroupViewModel group)
        {
            // the host address the device streams to: the local end of a socket connected towards it
            IPAddress hostIP = null;
            // Devices that are not on Ethernet get a null host address.
            var comm = device.Comm as IEthernetDeviceComm;
            if (comm != null)
                using (var socket = new Socket(comm.IPAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Connecting a UDP socket sends nothing; it only selects the route and so the
                    // local address.
                    socket.Connect(comm.EndPoint);
                    hostIP = ((IPEndPoint)socket.LocalEndPoint).Address;
                }
            if (device is Scanner)
                return new ScannerViewModel((Scanner)device, group, hostIP);
            if (device is Daq)
                return new DaqViewModel((Daq)device, group, hostIP);
            // Anything that is not a Scanner or a Daq is cast to Transducer; any other type throws
            // InvalidCastException.
            return new TransducerViewModel((Transducer)device, group, hostIP);
        }
    }
}
