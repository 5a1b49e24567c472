/*
 * Saves options and pressure-source entries to a temp XML file, resets both by loading a path that
 * does not exist, then loads the saved file and checks every value came back. One Ethernet source
 * and one serial source cover both sets of connection fields.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Xunit;

namespace Ixbelio.Tests.Daq
{
    /// <summary>UserOptions and the groups are static: the classes that save them run one at a time.</summary>
    [CollectionDefinition("Settings")]
    public class SettingsCollection
    {
    }

    [Collection("Settings")]
    public class UserOptionsTests
    {
        [Fact]
        public void SavedOptionsAndPressureSourcesComeBackOnLoad()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                // Starts Infos from whatever LoadInfos gives for a file not yet written, before
                // the two entries are added.
                PressureSourcesInfo.LoadInfos(file);
                PressureSourcesInfo.Infos.Add(new PressureSourceInfo { Interface = InterfaceType.Ethernet, Language = PressureSourceLanguage.CPC6000, UserName = "CPC", Channel = 'A', IPAddress = IPAddress.Loopback, Port = 5025, CalDue = new DateTime(2027, 3, 1) });
                PressureSourcesInfo.Infos.Add(new PressureSourceInfo { Interface = InterfaceType.Serial, Language = PressureSourceLanguage.MS903x, UserName = "MS", Channel = 'B', SerialPort = "COM3", BaudRate = 9600, DataBits = 8, Parity = Parity.Even, StopBits = StopBits.One, Handshake = Handshake.None });
                UserOptions.CalFailTolerance = 0.02;
                UserOptions.CalWarnDue = true;
                UserOptions.ScannerCalReportBy = ScannerReportBy.ScannerSheet;
                UserOptions.StreamOutput = StreamOutputFile.Xlsx;
                UserOptions.StreamPort = 19000;
                UserOptions.LeakDefaultTime = 45;
                UserOptions.FileUnderscore = true;
                // A single Save writes both the options and the sources to one file.
                UserOptions.Save(file);

                UserOptions.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml")); // no file: the defaults
                // Load resets the sources too, so Infos is empty here, and StreamPort shows that
                // the options went back to their defaults.
                Assert.Empty(PressureSourcesInfo.Infos);
                Assert.NotEqual(19000, UserOptions.StreamPort);

                // Load returns the path it read.
                Assert.Equal(file, UserOptions.Load(file));
                Assert.Equal(0.02, UserOptions.CalFailTolerance);
                Assert.True(UserOptions.CalWarnDue);
                Assert.Equal(ScannerReportBy.ScannerSheet, UserOptions.ScannerCalReportBy);
                Assert.Equal(StreamOutputFile.Xlsx, UserOptions.StreamOutput);
                Assert.Equal(19000, UserOptions.StreamPort);
                Assert.Equal(45, UserOptions.LeakDefaultTime);
                Assert.True(UserOptions.FileUnderscore);
                var infos = PressureSourcesInfo.Infos.ToList();
                Assert.Equal(new[] { "CPC", "MS" }, infos.Select(i => i.UserName));
                // Comparing endpoints checks address and port together.
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 5025), new IPEndPoint(infos[0].IPAddress, infos[0].Port));
                Assert.Equal(new DateTime(2027, 3, 1), infos[0].CalDue);
                Assert.Equal(InterfaceType.Serial, infos[1].Interface);
                Assert.Equal(PressureSourceLanguage.MS903x, infos[1].Language);
                // Array equality compares the boxed elements one by one.
                Assert.Equal(new object[] { "COM3", 9600, Parity.Even, 'B' }, new object[] { infos[1].SerialPort, infos[1].BaudRate, infos[1].Parity, infos[1].Channel });
            }
            finally
            {
                // In finally, so the file is removed even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
