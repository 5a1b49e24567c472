/*
 * Checks the Ethernet transducer comm against a simulated transducer by setting values on the
 * simulator or through the comm and reading them back. Each test goes through DaqCommTests.Run,
 * which supplies the simulated device and a comm built on its stream with the argument 1.
 * Pressures and full scale are reported in whatever unit the device is set to, so after switching
 * to bar the expected psi values go through Bar.
 */
using System;
using System.Threading.Tasks;
using Ixbelio.DeviceSimulator;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Xunit;

namespace Ixbelio.Tests.DevicesAsync
{
    public class TransducerCommTests
    {
        static Task Run(Func<SimulatedTransducer, TransducerComm, Task> test)
        {
            return DaqCommTests.Run<SimulatedTransducer, TransducerComm>(new SimulatedTransducer(), s => new EthernetTransducerComm(s, 1), test);
        }

        /// <summary>
        /// Converts a psi value to bar with the measurement library, e.g. Bar(40) is the reading
        /// expected from 40 psi applied once the device unit is bar.
        /// </summary>
        static double Bar(double psi) => new Pressure(psi, PressureUnit.Psi).ConvertPressure(PressureUnit.Bar).Value;

        [Fact]
        public Task PressureAndTypeInTheDevicesUnit()
        {
            return Run(async (dev, comm) =>
            {
                dev.Channels[0].Applied = 40;
                dev.Sensor.PressureType = "Gauge";
                Assert.Equal(40, await comm.ReadPressure());
                Assert.Equal(PressureType.Gauge, await comm.ReadPressureType());
                await comm.SetPressureUnit(PressureUnit.Bar);
                // Compared to 9 decimal places because the conversion is floating point.
                Assert.Equal(Bar(40), await comm.ReadPressure(), 9);
            });
        }

        [Fact]
        public Task FullScaleInTheDevicesUnit()
        {
            return Run(async (dev, comm) =>
            {
                dev.Sensor.PRanges = new double[] { 250 };
                await comm.SetPressureUnit(PressureUnit.Bar);
                var fs = await comm.ReadFS();
                // Full scale is the single 250 psi range converted to bar; with no pressure type
                // set on the sensor it reports absolute.
                Assert.Equal(Bar(250), fs.Value, 9);
                Assert.Same(PressureUnit.Bar, fs.PressureUnit);
                Assert.Equal(PressureType.Absolute, fs.Type);
            });
        }

        [Fact]
        public Task SampleRateAndFilterAreSetAndReadBack()
        {
            return Run(async (dev, comm) =>
            {
                await comm.SetPressureSamplingRate(2.5f);
                Assert.Equal(2.5f, await comm.ReadPressureSamplingRate_kHz());
                await comm.SetFilter(TransducerFilterFrequencyPercent.Percent20);
                // The filter read takes the sampling rate as its argument, here the 2.5 kHz just
                // set.
                Assert.Equal(TransducerFilterFrequencyPercent.Percent20, await comm.ReadFilterFrequency(2.5f));
            });
        }

        [Fact]
        public Task OffsetAndSlopeAreSetAndReadBack()
        {
            return Run(async (dev, comm) =>
            {
                dev.Channels[0].Applied = 10;
                await comm.SetOffset(0.5);
                await comm.SetSlope(1.1);
                Assert.Equal(0.5, await comm.ReadOffset());
                Assert.Equal(1.1, await comm.ReadSlope());
                // The reading applies the slope and then the offset: 10 × 1.1 + 0.5 = 11.5.
                Assert.Equal(10 * 1.1 + 0.5, await comm.ReadPressure(), 9);
            });
        }
    }
}
