using System;
using System.Runtime.InteropServices;
using Model;
using System.Windows.Forms;

namespace Devices
{
    public class CalibrationReader : IDisposable
    {
        // Step counter shown while reading calibration data.
        private int stepCount;
        private bool enabled;
        private int delay;

        public CalibrationReader()
        {
            enabled = false;
            delay = 0;
        }

        private void cleanup()
        {
        }

        public void SetEnabled([MarshalAs(UnmanagedType.U1)] bool value)
        {
            enabled = value;
        }

        public void SetDelay(int value)
        {
            delay = value;
        }

        // ************************************************************************
        // Procedure: ReadStep
        // Purpose: One calibration reading: reports the step, shows the patch on
        //          the Galdavio device, waits for the display to settle and reads
        //          it with the colorimeter, negative values counting as 0.
        // Inputs: label The status label.
        //         galdavio The connected Galdavio device.
        //         colorimeter The open colorimeter.
        //         red, green, blue The patch.
        //         reading The reading to fill.
        //         checkLight True to confirm that light reaches the sensor.
        // Outputs: None
        // Exceptions: DeviceError when no light reaches the sensor.
        // ************************************************************************

        public void ReadStep(Label label, SerialCalibrator galdavio, DeviceBase colorimeter, byte red, byte green, byte blue, Reading reading, [MarshalAs(UnmanagedType.U1)] bool checkLight)
        {
            ReportStep(label);
            galdavio.ShowPatch(red, green, blue);
            if (enabled)
            {
                Module1.Sleep((uint)delay);
            }
            colorimeter.ReadInto(reading);
            reading.CoordinateX = ClampToZero(reading.CoordinateX);
            reading.CoordinateY = ClampToZero(reading.CoordinateY);
            reading.CoordinateZ = ClampToZero(reading.CoordinateZ);
            // 0.5 cd/m2 or less from a full primary means that no light reaches the sensor.
            if (checkLight && IsBelowThreshold(reading.CoordinateY, 0.5, colorimeter))
            {
                throw new DeviceError("No light from the display reaches the colorimeter.\nPlease place it on the screen and try again");
            }
        }

        // ************************************************************************
        // Function: IsBelowThreshold
        // Purpose: When the value is at or below the threshold, takes ten more
        //          readings and reports whether at least five of them are too.
        // ************************************************************************

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsBelowThreshold(double value, double threshold, DeviceBase colorimeter)
        {
            uint sample;
            uint hits = 0;
            Reading reading = new Reading();
            bool result = false;

            // A value above the threshold returns false at once, with no extra readings.
            if (value <= threshold)
            {
                for (sample = 0; sample < 10; sample++)
                {
                    colorimeter.ReadInto(reading);
                    // One Reading object is reused for all ten samples, and negative Y values
                    // count as 0.
                    value = ClampToZero(reading.CoordinateY);
                    if (value <= threshold)
                    {
                        hits++;
                    }
                }

                // At least 5 of the 10 samples must be at or below the threshold. For example, 4
                // hits gives false.
                result = hits >= 5;
            }

            return result;
        }

        private void ReportStep(Label label)
        {
            // The counter is incremented before it is shown and starts at 0, so the first call
            // reads "Step 1 of 20" and the twentieth "Step 20 of 20".
            stepCount++;
            label.Text = string.Format("Getting calibration data...Step {0:d} of 20", stepCount);
            // DoEvents repaints the label during the blocking reads, and it also lets other UI
            // events run here.
            Application.DoEvents();
        }

        private float ClampToZero(float value)
        {
            if (value < 0d)
            {
                return 0f;
            }
            return value;
        }

        #region Cleanup Functions

        protected virtual void DisposeCore([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                cleanup();
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            DisposeCore(true);

            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
