using Ixbelio.Framework;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;

namespace Ixbelio.Daq
{
    /// <summary>
    /// A named group of Ethernet devices. Groups are saved in the settings file with the addresses
    /// of their devices (CommDevice.CommDisplayName, the IP address), so that devices found again
    /// go back to their group (MainViewModel.GroupOf).
    /// </summary>
    public class DeviceGroupViewModel : CollectionViewModel<DeviceViewModel>
    {
        static readonly XName GroupXName = "DeviceGroup";
        static readonly XName NameXName = "Name";
        static readonly XName DeviceXName = "Device";

        public DeviceGroupViewModel(string name)
            : base(false, new ObservableCollection<DeviceViewModel>())
        {
            Name = name;
            Addresses = new List<string>();
        }

        /// <summary>
        /// Gets the addresses of the group's devices, found or not
        /// </summary>
        public List<string> Addresses { get; private set; }

        /// <summary>
        /// The address is added only once, so a device found again does not put its address in the
        /// group twice.
        /// </summary>
        public override void Add(DeviceViewModel item)
        {
            base.Add(item);
            if (!Addresses.Contains(item.Device.CommDisplayName))
                Addresses.Add(item.Device.CommDisplayName);
        }

        /// <summary>
        /// The address goes with the device, so a device moved out is no longer saved with this
        /// group.
        /// </summary>
        public override void Remove(DeviceViewModel item)
        {
            base.Remove(item);
            Addresses.Remove(item.Device.CommDisplayName);
        }

        /// <summary>
        /// Adds the groups of MainViewModel.Singleton (except Ungrouped) to the settings document
        /// </summary>
        public static void SaveGroups(XDocument doc)
        {
            var main = MainViewModel.Singleton;
            // Without a main view model there are no groups to save.
            if (main == null)
                return;
            foreach (var group in main.Groups.Where(g => g != main.Ungrouped))
                doc.Root.Add(new XElement(GroupXName, new XAttribute(NameXName, group.Name),
                    group.Addresses.Select(a => new XElement(DeviceXName, a))));
        }

        /// <summary>
        /// Replaces the groups of MainViewModel.Singleton (except Ungrouped) by those saved in the settings file
        /// </summary>
        public static void LoadGroups(string fileName)
        {
            var main = MainViewModel.Singleton;
            // ToList takes a copy first, because removing from Groups while enumerating it would
            // throw. Groups are cleared before the file is read, so a missing or unreadable file
            // leaves only Ungrouped.
            foreach (var group in main.Groups.Where(g => g != main.Ungrouped).ToList())
                main.Groups.Remove(group);

            XDocument doc;
            try
            {
                doc = XDocument.Load(fileName);
            }
            catch
            {
                return;
            }

            foreach (var e in doc.Root.Elements(GroupXName))
            {
                var group = new DeviceGroupViewModel((string)e.Attribute(NameXName));
                // A loaded group holds only addresses and no devices, so its Count stays 0 until
                // devices are found and added.
                group.Addresses.AddRange(e.Elements(DeviceXName).Select(d => (string)d));
                main.Groups.Add(group);
            }
        }
    }
}
