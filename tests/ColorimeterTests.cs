using System;
using System.IO;
using Devices;
using Model;
using Xunit;

namespace GaldavioCalibrator.Tests
{
    public class ColorimeterTests : IDisposable
    {
        private readonly string screen = Path.Combine(Path.GetTempPath(), "colorimeter-test-screen");

        public ColorimeterTests()
        {
            // Both colorimeter types read their patch from the file named here.
            Environment.SetEnvironmentVariable("GALDAVIO_SCREEN", screen);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GALDAVIO_SCREEN", null);
            // The no-device settings are cleared so that a later test finds both colorimeters.
            Environment.SetEnvironmentVariable("I1D3_NO_DEVICE", null);
            Environment.SetEnvironmentVariable("DCCMTR_NO_DEVICE", null);
            File.Delete(screen);
        }

        private Reading Read(DeviceBase device, string patch)
        {
            // The patch is written as "R G B" text before the reading, which takes whatever the
            // file holds at that moment.
            File.WriteAllText(screen, patch);
            Reading reading = new Reading();
            device.ReadInto(reading);
            return reading;
        }

        private static void AssertChromaticity(Reading reading, double x, double y, double luminance)
        {
            // x = X/(X+Y+Z) and y = Y/(X+Y+Z) must lie within 0.005 of the target, and Y, the
            // luminance, within 5%, so 200 accepts 190 to 210.
            double sum = reading.CoordinateX + reading.CoordinateY + reading.CoordinateZ;
            Assert.InRange(reading.CoordinateX / sum, x - 0.005, x + 0.005);
            Assert.InRange(reading.CoordinateY / sum, y - 0.005, y + 0.005);
            Assert.InRange(reading.CoordinateY, luminance * 0.95, luminance * 1.05);
        }

        [Theory]
        [InlineData(typeof(HandleDevice))]
        [InlineData(typeof(ManagedDevice))]
        public void EachColorimeterReadsTheModelDisplay(Type type)
        {
            using (DeviceBase device = (DeviceBase)Activator.CreateInstance(type))
            {
                device.Start();
                // Native white: 200 cd/m2 at about 7500 K; full red: the Rec. 709 red primary.
                AssertChromaticity(Read(device, "255 255 255"), 0.2990, 0.3149, 200);
                AssertChromaticity(Read(device, "255 0 0"), 0.637, 0.330, 39.65);
                device.Close();
            }
        }

        [Theory]
        [InlineData(typeof(HandleDevice), "I1D3_NO_DEVICE")]
        [InlineData(typeof(ManagedDevice), "DCCMTR_NO_DEVICE")]
        public void AMissingColorimeterGivesDeviceError(Type type, string setting)
        {
            Environment.SetEnvironmentVariable(setting, "1");
            using (DeviceBase device = (DeviceBase)Activator.CreateInstance(type))
            {
                DeviceError error = Assert.Throws<DeviceError>(() => device.Start());
                Assert.Contains("could not be opened", error.GetMessage());
            }
        }
    }
}
