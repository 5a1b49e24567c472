/*
 * Drives the scanner and Kips hardware view models against simulated devices over TCP on the
 * loopback address. Run starts a Simulator holding one device, opens a line stream to its TCP
 * port, builds and initialises the model and runs the test before disposing both. Tests usually
 * write values through the comm, let the view model read them on InitializeAsync, then overwrite
 * them on the device and run the view model's commands to write its held values back, reading the
 * device again to see them restored. Commands finish in the background, so Execute waits for the
 * PropertyChanged notification that marks their end.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Ixbelio.CommAsync;
using Ixbelio.Daq;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Xunit;

namespace Ixbelio.Tests.Hardware
{
    public class HardwareTests
    {
        /// <summary>Starts the simulated device on 127.0.0.1 and hands the test its initialised model.</summary>
        static async Task Run<TModel>(SimulatedDevice sim, Func<IPLineStream, TModel> model, Func<TModel, Task> test) where TModel : CommDevice
        {
            using (var simulator = new Simulator())
            {
                simulator.Add(sim);
                simulator.Start();
                using (var stream = new TcpLineStream(IPAddress.Loopback, sim.TcpPort, "\r"))
                {
                    var device = model(stream);
                    await device.InitalizeAsync();
                    await test(device);
                }
            }
        }

        /// <summary>
        /// Scanner models are built on an Ethernet scanner comm over the test's stream, with the
        /// argument 1.
        /// </summary>
        static Task RunScanner(SimulatedScanner sim, Func<Scanner, Task> test) => Run(sim, s => new Scanner(new EthernetScannerComm(s, 1)), test);

        /// <summary>Executes a command (its work goes on after Execute returns) and waits until the view model notifies
        /// the property with the condition met.</summary>
        static async Task Execute(ICommand command, object parameter, INotifyPropertyChanged vm, string property, Func<bool> until = null)
        {
            // The handler is attached before Execute so a notification raised inside Execute is
            // not missed; TrySetResult ignores any qualifying notification after the first.
            var done = new TaskCompletionSource<bool>();
            vm.PropertyChanged += (s, e) => { if (e.PropertyName == property && (until == null || until())) done.TrySetResult(true); };
            command.Execute(parameter);
            // Fails if no qualifying notification comes within 5 seconds.
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(5000)));
        }

        [Fact]
        public Task HeaterReadsAndWritesItsSettingsAndRunsTheBake()
        {
            return RunScanner(new SimulatedScanner { TypeCode = "S3" }, async scanner =>
            {
                var comm = scanner.ScannerComm;
                // Writes four heater settings derived from one number: write(47) sets thermostat
                // 47, ref channel 4 (47 / 10 in integer division), bake temperature 67 and bake
                // time 2 (47 / 20).
                Func<int, Task> write = async x =>
                {
                    await comm.SetThermostatTemperature(x);
                    await comm.SetThermostatRefChannel(x / 10);
                    await comm.SetBakeTemperature(x + 20);
                    await comm.SetBakeTime(x / 20);
                };
                await write(47);
                var heater = new ScannerHWHeaterViewModel(scanner);
                await heater.InitializeAsync();
                // The nullable view model properties hold the values read from the device on
                // initialisation.
                Assert.Equal(new int?[] { 47, 4, 67, 2 }, new[] { heater.ThermostatTemperature, heater.RefChannel, heater.BakeTemperature, heater.BakeTime });
                Assert.Equal("OFF", heater.BakeStatus);

                // The device now holds the values from write(80); each Set command writes back the
                // view model's held values, so the reads below give 47, 4, 67 and 2 again.
                await write(80);
                await Execute(heater.SetThermostatTemperatureCommand, null, heater, nameof(heater.IsThermostatTemperatureSet));
                await Execute(heater.SetRefChannelCommand, null, heater, nameof(heater.IsRefChannelSet));
                await Execute(heater.SetBakeTemperatureCommand, null, heater, nameof(heater.IsBakeTemperatureSet));
                await Execute(heater.SetBakeTimeCommand, null, heater, nameof(heater.IsBakeTimeSet));
                Assert.Equal(new[] { 47, 4, 67, 2 }, new[] { await comm.ReadThermostatTemperature(), await comm.ReadThermostatRefChannel(), await comm.ReadBakeTemperature(), await comm.ReadBakeTime() });

                // Starting the bake changes CanStartBake, so that notification marks the command's
                // end; the status then leaves OFF and stopping becomes possible.
                await Execute(heater.StartBakeCommand, null, heater, nameof(heater.CanStartBake));
                Assert.Equal("2", heater.BakeStatus);
                Assert.True(heater.CanStopBake);
                await Execute(heater.StopBakeCommand, null, heater, nameof(heater.CanStartBake));
                Assert.Equal("OFF", heater.BakeStatus);
                Assert.True(heater.CanStartBake);
            });
        }

        [Fact]
        public Task SolenoidCommandMovesTheSolenoids()
        {
            var sim = new SimulatedScanner { TypeCode = "S7" };
            return RunScanner(sim, async scanner =>
            {
                var solenoid = new ScannerHWSolenoidViewModel(scanner);
                await solenoid.InitializeAsync();
                // The target position goes in as the command parameter, and the change of
                // SolenoidPositionName marks completion.
                await Execute(solenoid.SolenoidPositionCommand, SolenoidPurgePosition.CronaMode, solenoid, nameof(solenoid.SolenoidPositionName));

                // The simulator records the solenoid by position name, showing that the device
                // itself moved and not only the view model.
                Assert.Equal("CronaMode", sim.Solenoid);
                Assert.Equal(SolenoidPurgePosition.CronaMode, solenoid.SolenoidPosition);
            });
        }

        [Fact]
        public Task LinePressureLimitsAreReadAndWrittenAndTheLineTared()
        {
            var sim = new SimulatedScanner { TypeCode = "SB", LinePressure = 4 };
            return RunScanner(sim, async scanner =>
            {
                var comm = scanner.ScannerComm;
                Func<float, Task> write = async x =>
                {
                    await comm.WriteMaxLinePressure(x);
                    await comm.WriteMaxLinePressureEnclosure(x + 10);
                    await comm.WriteSolenoidSlidePressure(x + 30);
                };
                await write(20);
                var lineP = new ScannerHWSolenoidLinePPurgeViewModel(scanner);
                await lineP.InitializeAsync();
                // The view model's MinSlidePressure is the value written as the solenoid slide
                // pressure.
                Assert.Equal(new float?[] { 20, 30, 50 }, new[] { lineP.MaxLinePressure, lineP.MaxLinePressureEnclosure, lineP.MinSlidePressure });
                Assert.Equal(4, lineP.LinePressure);

                await write(5);
                // The device now holds the values from write(5); the Set commands restore 20, 30
                // and 50 from the view model.
                await Execute(lineP.SetMaxLinePressureCommand, null, lineP, nameof(lineP.IsMaxLinePressureSet));
                await Execute(lineP.SetMaxLinePressureEnclosureCommand, null, lineP, nameof(lineP.IsMaxLinePressureEnclosureSet));
                await Execute(lineP.SetMinSlidePressureCommand, null, lineP, nameof(lineP.IsMinSlidePressureSet));
                Assert.Equal(new float[] { 20, 30, 50 }, new[] { await comm.ReadMaxLinePressure(), await comm.ReadMaxLinePressureEnclosure(), await comm.ReadSolenoidSlidePressure() });

                // Tare zeroes the line pressure the simulator started at 4; both the view model
                // and a fresh read from the device show 0.
                await Execute(lineP.TareCommand, null, lineP, nameof(lineP.LinePressure));
                Assert.Equal(0, lineP.LinePressure);
                Assert.Equal(0, await comm.ReadLinePressure());
            });
        }

        [Fact]
        public Task MotorPurgeOpensAndCloses()
        {
            var sim = new SimulatedScanner { TypeCode = "S3" };
            return RunScanner(sim, async scanner =>
            {
                var purge = new ScannerHWMotorPurgeViewModel(scanner);
                await purge.InitializeAsync();
                // While the motor travels the status ends in "...", so a status notification
                // counts as completion only once that suffix is gone.
                Func<bool> moved = () => !purge.MotorPurgeStatus.EndsWith("...");

                await Execute(purge.OpenPurgeCommand, null, purge, nameof(purge.MotorPurgeStatus), moved);
                // Opening moves the simulated block to Pressure, shown as Cal/Purge; closing
                // returns it to Vacuum, shown as Measure.
                Assert.Equal("Pressure", sim.Block);
                Assert.Equal("Cal/Purge", purge.MotorPurgeStatus);
                await Execute(purge.ClosePurgeCommand, null, purge, nameof(purge.MotorPurgeStatus), moved);
                Assert.Equal("Vacuum", sim.Block);
                Assert.Equal("Measure", purge.MotorPurgeStatus);
            });
        }

        [Fact]
        public Task KipsMotorsMove()
        {
            var sim = new SimulatedKips();
            return Run(sim, s => new Kips(new EthernetKipsComm(s, 1)), async kips =>
            {
                // as DaqHWViewModel builds them
                var piston = new HWMotorViewModel<PistonMotorPosition>(kips, kips.KipsComm.MovePistonMotor, kips.KipsComm.GetPistonMotorStatus,
                    PistonMotorPosition.Measure, PistonMotorPosition.Purge, "Piston Motor");
                // Each motor view model takes a move method and a status method of the Kips comm
                // plus two positions; Pos1Command moves to the second position given and
                // Pos0Command to the first.
                var line = new HWMotorViewModel<LineMotorPosition>(kips, kips.KipsComm.MoveLineMotor, kips.KipsComm.GetLineMotorStatus,
                    LineMotorPosition.Cal, LineMotorPosition.Purge, "Line Motor");
                await piston.InitializeAsync();
                await line.InitializeAsync();

                // The status is notified several times during a move, so the condition waits for
                // the target position's name.
                await Execute(piston.Pos1Command, null, piston, nameof(piston.MotorStatus), () => piston.MotorStatus == "Purge");
                await Execute(line.Pos1Command, null, line, nameof(line.MotorStatus), () => line.MotorStatus == "Purge");
                Assert.Equal("Purge", sim.PistonPosition);
                Assert.Equal("Purge", sim.LinePosition);
                await Execute(piston.Pos0Command, null, piston, nameof(piston.MotorStatus), () => piston.MotorStatus == "Measure");
                Assert.Equal("Measure", sim.PistonPosition);
            });
        }

        [Fact]
        public Task SolenoidModeDialogSetsTheOperatingMode()
        {
            var sim = new SimulatedScanner { TypeCode = "SB", Block = "Pressure" };
            return RunScanner(sim, async scanner =>
            {
                // With the simulated block at Pressure the scanner reports the solenoid
                // calibration mode before the dialog runs.
                Assert.Equal(OperationMode.SolenoidCal, await SolenoidModer.ReadSolenoidMode(scanner.ScannerComm));
                var mode = new SolenoidModeViewModel(scanner, OperationMode.SolenoidPurge);
                // Go is awaited to its end, after which the dialog is done and the device can be
                // read directly.
                await mode.Go();

                Assert.True(mode.IsDone);
                Assert.Equal("CronaMode", sim.Solenoid);
                Assert.Equal(OperationMode.SolenoidPurge, await SolenoidModer.ReadSolenoidMode(scanner.ScannerComm));
            });
        }
    }
}
