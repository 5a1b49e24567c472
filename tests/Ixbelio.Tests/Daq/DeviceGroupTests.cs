/*
 * Saves two device groups to a temporary XML file through UserOptions, then loads them into a
 * fresh MainViewModel. It checks the group names and addresses, and that a device whose stream
 * targets a saved address is found in its group.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Ixbelio.DevicesAsync;
using Xunit;

namespace Ixbelio.Tests.Daq
{
    /// <summary>
    /// UserOptions is used through static Save and Load, and xUnit runs the tests of one collection
    /// one after another.
    /// </summary>
    [Collection("Settings")]
    public class DeviceGroupTests
    {
        [Fact]
        public void SavedGroupsComeBackAndTakeTheirDevices()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                var main = new MainViewModel();
                main.CreateGroup(false).Addresses.Add("127.0.0.2");
                main.CreateGroup(false).Addresses.AddRange(new[] { "127.0.0.3", "127.0.0.4" });
                UserOptions.Save(file);

                main = new MainViewModel();
                DeviceGroupViewModel.LoadGroups(UserOptions.Load(file));

                Assert.Equal(new[] { "Ungrouped", "Group 1", "Group 2" }, main.Groups.Select(g => g.Name));
                Assert.Equal(new[] { "127.0.0.3", "127.0.0.4" }, main.Groups[2].Addresses);
                var device = new Transducer(new EthernetTransducerComm(new TcpLineStream(IPAddress.Parse("127.0.0.3"), 1, "\r"), 1));
                Assert.Same(main.Groups[2], main.GroupOf(device));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
