using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Devices;
using Model;
using PeldeDex;
using Xunit;

namespace GaldavioCalibrator.Tests
{
    public class CalibrateTests : IDisposable
    {
        private const string Screen = "/tmp/calibrate-test-screen";
        private readonly DeviceStandIn device;
        private readonly MainForm form;

        public CalibrateTests()
        {
            File.Delete(Screen);
            // The colorimeters in this process find the screen file through this variable, so it
            // is set before the form is made.
            Environment.SetEnvironmentVariable("GALDAVIO_SCREEN", Screen);
            device = new DeviceStandIn("Bench", "/dev/ttyUSB0", Screen);
            form = FormTests.ShowMainForm();
            // Detect runs once here so that Calibrate is enabled in every test.
            FormTests.Field<Button>(form, "buttonDetect").PerformClick();
        }

        public void Dispose()
        {
            form.Dispose();
            device.Dispose();
            Environment.SetEnvironmentVariable("GALDAVIO_SCREEN", null);
        }

        /// <summary>
        /// Index 0 and 1 of the colour temperature box are D65 and D93, and of the brightness box
        /// native and matched, as the tests use them. The grid is read straight after the click, so
        /// this relies on the run having finished when PerformClick returns.
        /// </summary>
        private DataGridView Calibrate(int colourTemperature, int brightness)
        {
            FormTests.Field<ComboBox>(form, "colourTempComboBox").SelectedIndex = colourTemperature;
            FormTests.Field<ComboBox>(form, "brightnessComboBox").SelectedIndex = brightness;
            FormTests.Field<Button>(form, "buttonCalibrate").PerformClick();
            return FormTests.Field<DataGridView>(form, "dataGridView1");
        }

        private static double Cell(DataGridView grid, int row, int column)
        {
            // Colour temperature cells end in K, so "6512K" parses as 6512; the invariant culture
            // keeps the decimal point the same on every locale.
            return double.Parse(((string)grid.Rows[row].Cells[column].Value).TrimEnd('K'), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The luminance of full white through the device's LUT now.
        /// </summary>
        private static double WhiteLuminance()
        {
            SerialCalibrator galdavio = new SerialCalibrator();
            galdavio.Connect("/dev/ttyUSB0");
            galdavio.ShowPatch(255, 255, 255);
            galdavio.Disconnect();
            using (HandleDevice colorimeter = new HandleDevice())
            {
                Reading reading = new Reading();
                colorimeter.Start();
                colorimeter.ReadInto(reading);
                colorimeter.Close();
                return reading.CoordinateY;
            }
        }

        [Fact]
        public void CalibrateD65GivesSixGreyRowsNear6500KAndTheSameRowsAgain()
        {
            DataGridView grid = Calibrate(0, 0);
            Assert.Equal(6, grid.Rows.Count);
            Assert.Equal("100%", grid.Rows[0].HeaderCell.Value);
            Assert.Equal("10%", grid.Rows[5].HeaderCell.Value);
            Assert.InRange(Cell(grid, 0, 0), 6400, 6600);
            Assert.InRange(Cell(grid, 0, 1), 0, 2);
            // 256 points: one per LUT entry.
            Assert.Equal(256, FormTests.Field<Chart>(form, "chartLut").Series["Blue"].Points.Count);
            Assert.Equal("Ready, calibrated LUT", FormTests.Field<Label>(form, "labelStatus").Text);
            Assert.True(FormTests.Field<Button>(form, "buttonCalibrate").Visible);
            Assert.True(FormTests.Field<Button>(form, "buttonDetect").Enabled);
            object[] first = { grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value, grid.Rows[5].Cells[0].Value };

            // The second run starts from the calibrated LUT and must still give the same cells as
            // the first.
            grid = Calibrate(0, 0);
            Assert.Equal(6, grid.Rows.Count);
            Assert.Equal(first, new[] { grid.Rows[0].Cells[0].Value, grid.Rows[0].Cells[1].Value, grid.Rows[5].Cells[0].Value });
        }

        [Fact]
        public void CalibrateD93GivesGreysNear9300K()
        {
            DataGridView grid = Calibrate(1, 0);
            Assert.InRange(Cell(grid, 0, 0), 9150, 9450);
            Assert.InRange(Cell(grid, 0, 1), 0, 2);
        }

        [Fact]
        public void MatchedGivesWhiteAt80AndNativeTheBrightest()
        {
            Calibrate(0, 0);
            double native = WhiteLuminance();
            Calibrate(0, 1);
            double matched = WhiteLuminance();
            // Native white comes from the native run; matched aims at 80, so it must land near 80
            // while native stays well above it.
            Assert.InRange(native, 150, 200);
            Assert.InRange(matched, 78, 82.5);
        }

        [Fact]
        public void CancelStopsTheRunWithNoResultsAndTheLutReset()
        {
            // The results of an earlier run go too.
            Calibrate(0, 0);
            Button cancel = FormTests.Field<Button>(form, "buttonCancel");
            Label status = FormTests.Field<Label>(form, "labelStatus");
            string clickedAt = null;
            Timer timer = new Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                // Cancel is clicked mid-run at step 5; clickedAt is set only if a tick fires while
                // the run is going, which needs the run to pump messages.
                if (status.Text.EndsWith("Step 5 of 20") && cancel.Visible)
                {
                    clickedAt = status.Text;
                    cancel.PerformClick();
                }
            };
            timer.Start();
            DataGridView grid = Calibrate(0, 0);
            timer.Dispose();
            Assert.NotNull(clickedAt);
            Assert.Empty(grid.Rows);
            Assert.Empty(FormTests.Field<Chart>(form, "chartLut").Series["Red"].Points);
            Assert.Equal("Ready, native LUT", status.Text);
            Assert.False(cancel.Visible);
            Assert.True(FormTests.Field<Button>(form, "buttonCalibrate").Visible);
        }

        [Fact]
        public void NoLightOnTheSensorIsReportedAndTheFormIsRestored()
        {
            // The colorimeters look at a screen that the device never lights.
            Environment.SetEnvironmentVariable("GALDAVIO_SCREEN", Screen + ".dark");
            Label status = FormTests.Field<Label>(form, "labelStatus");
            string before = status.Text;
            string caption = null;
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // The error box is the only other open form; its caption is kept and it is closed
                // so that Calibrate can return.
                foreach (Form open in Application.OpenForms)
                {
                    if (open != form)
                    {
                        caption = open.Text;
                        open.Close();
                        return;
                    }
                }
            };
            timer.Start();
            DataGridView grid = Calibrate(0, 0);
            timer.Dispose();
            Assert.Equal("Galdavio Calibrator", caption);
            Assert.Equal(before, status.Text);
            Assert.Empty(grid.Rows);
            Assert.True(FormTests.Field<Button>(form, "buttonCalibrate").Visible);
            Assert.True(FormTests.Field<Button>(form, "buttonResetDevice").Enabled);
        }
    }

    public class LutRuleTests
    {
        private static T Call<T>(string name, params object[] args)
        {
            try
            {
                // Only private static methods of MainForm are found.
                return (T)typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
            }
            catch (TargetInvocationException e)
            {
                // The wrapped exception is rethrown so that Assert.Throws sees DeviceError itself.
                throw e.InnerException;
            }
        }

        private static double[] Response(double gamma)
        {
            // Eleven grey levels at 0%, 10% ... 100% of drive, each giving luminance (k/10)^gamma;
            // with gamma 2.4, 50% gives about 0.19.
            double[] response = new double[11];
            for (int k = 0; k <= 10; k++)
            {
                response[k] = Math.Pow(k / 10.0, gamma);
            }
            return response;
        }

        [Fact]
        public void TheLutInvertsTheGreyResponseToGamma22()
        {
            byte[] lut = Call<byte[]>("BuildLut", Response(2.4), 1.0);
            for (int i = 0; i < 256; i++)
            {
                // Target gamma 2.2 taken back through the 2.4 response: i = 128 gives about 135.6.
                // The 1.5 allowance leaves room beyond rounding to a byte.
                double expected = 255 * Math.Pow(Math.Pow(i / 255.0, 2.2), 1 / 2.4);
                Assert.True(Math.Abs(lut[i] - expected) < 1.5, i + ": " + lut[i] + " for " + expected);
            }
        }

        [Fact]
        public void TheLutIsClampedAndNeedsRisingGreys()
        {
            // An amount past full drive clips at 255; the level 0 entry stays 0.
            byte[] lut = Call<byte[]>("BuildLut", Response(2.4), 1.3);
            // With amount 1.3, entry 240 asks for (240/255)^2.2 × 1.3 ≈ 1.14 of full drive, so it
            // clips to 255.
            Assert.Equal(255, lut[255]);
            Assert.Equal(255, lut[240]);
            Assert.Equal(0, lut[0]);

            double[] flat = Response(2.4);
            // Two equal neighbouring grey levels make the response not strictly rising.
            flat[6] = flat[5];
            Assert.Throws<DeviceError>(() => Call<byte[]>("BuildLut", flat, 1.0));
        }

        [Fact]
        public void TheBrightnessRuleMatchesAt80UnlessTheDisplayIsDimmer()
        {
            // As these cases show, matched gives the smaller of native and 80: 185 gives 80 and 60
            // stays 60; not matched leaves 185.
            Assert.Equal(80.0, Call<double>("WhiteLuminance", 185.0, true));
            Assert.Equal(60.0, Call<double>("WhiteLuminance", 60.0, true));
            Assert.Equal(185.0, Call<double>("WhiteLuminance", 185.0, false));
        }
    }
}
