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
        // Function: IsBelowThreshold
        // Purpose: When the value is at or below the threshold, takes ten more
        //          readings and reports whether at least five of them are too.
        // ************************************************************************

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsBelowThreshold(double value, double threshold, DeviceBase spyder)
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
                    spyder.ReadInto(reading);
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
            // The counter is shown before it is incremented and starts at 0, so the first call
            // reads "Step 0 of 20".
            label.Text = string.Format("Getting calibration data...Step {0:d} of 20", stepCount);
            // DoEvents repaints the label during the blocking reads, and it also lets other UI
            // events run here.
            Application.DoEvents();
            stepCount++;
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
