using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Devices;
using PeldeDex;
using Xunit;

namespace GaldavioCalibrator.Tests
{
    /// <summary>
    /// A running Galdavio device stand-in, linked as port, showing its patches in screen.
    /// </summary>
    public sealed class DeviceStandIn : IDisposable
    {
        private readonly Process process;

        public DeviceStandIn(string name, string port, string screen)
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "galdavio-device"));
            // UseShellExecute must be false for EnvironmentVariables and output redirection to
            // take effect.
            start.UseShellExecute = false;
            start.EnvironmentVariables["GALDAVIO_NAME"] = name;
            start.EnvironmentVariables["GALDAVIO_PORT"] = port;
            start.EnvironmentVariables["GALDAVIO_SCREEN"] = screen;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            // The stand-in prints its line once the port is linked.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
        }
    }

    public class DeviceTests
    {
        [Fact]
        public void DetectShowsOneDeviceWithItsStatus()
        {
            using (new DeviceStandIn("Bench One", "/dev/ttyUSB0", "/tmp/device-test-screen"))
            using (MainForm form = FormTests.ShowMainForm())
            {
                FormTests.Field<Button>(form, "buttonDetect").PerformClick();
                Assert.Equal("Bench One", FormTests.Field<Label>(form, "labelDeviceName").Text);
                Assert.Equal("Ready, native LUT", FormTests.Field<Label>(form, "labelStatus").Text);
                Assert.True(FormTests.Field<Button>(form, "buttonCalibrate").Enabled);
                Assert.True(FormTests.Field<Button>(form, "buttonResetDevice").Enabled);
                Assert.Equal(0, FormTests.Field<ComboBox>(form, "colourTempComboBox").SelectedIndex);
                Assert.Equal(0, FormTests.Field<ComboBox>(form, "brightnessComboBox").SelectedIndex);
                Assert.False(FormTests.Field<RadioButton>(form, "device1Radio").Visible);
            }
        }

        [Fact]
        public void DetectShowsTwoDevicesOnTheRadioButtonsAndResetTalksToTheCheckedOne()
        {
            using (new DeviceStandIn("Bench One", "/dev/ttyUSB0", "/tmp/device-test-screen"))
            using (new DeviceStandIn("Bench Two", "/dev/ttyUSB1", "/tmp/device-test-screen2"))
            using (MainForm form = FormTests.ShowMainForm())
            {
                FormTests.Field<Button>(form, "buttonDetect").PerformClick();
                RadioButton device1 = FormTests.Field<RadioButton>(form, "device1Radio");
                RadioButton device2 = FormTests.Field<RadioButton>(form, "device2Radio");
                Assert.True(device1.Visible && device2.Visible && device1.Checked);
                Assert.False(FormTests.Field<Label>(form, "labelDeviceName").Visible);
                // The names are compared sorted, so the test does not rely on the order Detect
                // lists them in.
                Assert.Equal(new[] { "Bench One", "Bench Two" }, new[] { device1.Text, device2.Text }.OrderBy(n => n));

                // The second device's LUT is made other than identity; Reset Device on it makes
                // it native again.
                SerialCalibrator calibrator = new SerialCalibrator();
                // The radio button's Tag holds the device's port.
                calibrator.Connect((string)device2.Tag);
                // All 256 entries are zero, so the LUT is surely not identity.
                byte[] dim = new byte[256];
                calibrator.SendLut(0, dim);
                Assert.Equal("Ready, calibrated LUT", calibrator.ReadString());
                calibrator.Disconnect();
                device2.Checked = true;
                FormTests.Field<Button>(form, "buttonResetDevice").PerformClick();
                Assert.Equal("Ready, native LUT", FormTests.Field<Label>(form, "labelStatus").Text);
            }
        }

        [Fact]
        public void DetectWithNoDeviceShowsNoneFound()
        {
            using (MainForm form = FormTests.ShowMainForm())
            {
                // Cleared first, so "None found" must come from Detect and not from the text the
                // form starts with.
                FormTests.Field<Label>(form, "labelDeviceName").Text = "";
                FormTests.Field<Button>(form, "buttonDetect").PerformClick();
                Assert.Equal("None found", FormTests.Field<Label>(form, "labelDeviceName").Text);
                Assert.False(FormTests.Field<Button>(form, "buttonCalibrate").Enabled);
            }
        }

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// Connects a calibrator to a new pty whose other side has already sent reply.
        /// </summary>
        private static SerialCalibrator ConnectToReply(byte[] reply, out int pty)
        {
            pty = posix_openpt(2 | 0x100);
            // grantpt and unlockpt must run before Connect can open the other side of the pty.
            grantpt(pty);
            unlockpt(pty);
            SerialCalibrator calibrator = new SerialCalibrator();
            calibrator.Connect(Marshal.PtrToStringAnsi(ptsname(pty)));
            // The reply is written before any request, so it is already waiting; the sleep gives
            // it time to arrive.
            write(pty, reply, (IntPtr)reply.Length);
            Thread.Sleep(50);
            return calibrator;
        }

        [Theory]
        // A reply shorter than 16 bytes.
        [InlineData(new byte[] { (byte)'T', 12, 0, 0, 0x4F, 0x4B, 0, 0, 0, 0, 0x12, 0x34 }, "Is the device correctly connected?")]
        // A 16-byte reply whose check value is wrong.
        [InlineData(new byte[] { (byte)'T', 16, 0, 0, 0x4F, 0x4B, 0, 0, 0, 0, 0, 0, 0, 0, 0x12, 0x34 }, "Please retry the calibration")]
        public void ABadReplyGivesDeviceError(byte[] reply, string message)
        {
            int pty;
            SerialCalibrator calibrator = ConnectToReply(reply, out pty);
            try
            {
                DeviceError error = Assert.Throws<DeviceError>(() => calibrator.RequestStatus());
                Assert.Contains(message, error.GetMessage());
            }
            finally
            {
                calibrator.Disconnect();
                close(pty);
            }
        }

        [Fact]
        public void ReadStringBeforeAnyReplyGivesDeviceError()
        {
            int pty;
            SerialCalibrator calibrator = ConnectToReply(new byte[0], out pty);
            try
            {
                // No reply was written at all, and ReadString must throw DeviceError for that.
                Assert.Throws<DeviceError>(() => calibrator.ReadString());
            }
            finally
            {
                calibrator.Disconnect();
                close(pty);
            }
        }
    }
}
