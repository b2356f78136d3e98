using System.Runtime.InteropServices;
using Model;
using Native;

namespace Devices
{
    public class HandleDevice : DeviceBase
    {
        private unsafe void* pDevice = null;
        private bool fOpenDevice = false;

        // ************************************************************************
        // Procedure: HandleDevice
        // Purpose: Constructor which initializes member data.
        // ************************************************************************

        public HandleDevice()
        {
            bool f = false;
            try
            {
                fOpenDevice = false;
                f = true;
            }
            finally
            {
                if (!f)
                {
                    base.DisposeCore(true);
                }
            }
        }

        // ************************************************************************
        // Procedure: cleanup
        // Purpose: This procedure is called when we're being destroyed.
        // Inputs: None
        // Outputs: None
        // Notes: Closes down the device.
        // ************************************************************************

        private void cleanup()
        {
            Close();
        }

        // ************************************************************************
        // Procedure: Start
        // Purpose: Opens the first i1Display 3 through the SDK.
        // Inputs: None
        // Outputs: None
        // Exceptions: DeviceError when the SDK finds or opens no device.
        // ************************************************************************

        public override unsafe void Start()
        {
            void* handle = null;
            DeviceResult result = Module1.i1d3Initialize();
            if (result == DeviceResult.Success)
            {
                result = Module1.I1d3GetDeviceHandle(0, &handle);
            }
            if (result == DeviceResult.Success)
            {
                result = Module1.i1d3DeviceOpen(handle);
            }
            if (result != DeviceResult.Success)
            {
                Module1.i1d3Destroy();
                throw new DeviceError(string.Format("The i1Display 3 colorimeter could not be opened (error {0:d}).\nIs it correctly connected?", (int)result));
            }
            pDevice = handle;
            fOpenDevice = true;
        }

        // ************************************************************************
        // Procedure: ReadInto
        // Purpose: Measures the display and stores its X, Y and Z in cd/m2.
        // Inputs: displayColor The reading to fill.
        // Outputs: None
        // Exceptions: DeviceError when the measurement fails.
        // ************************************************************************

        public override unsafe void ReadInto(Reading displayColor)
        {
            DeviceData data;
            DeviceResult result = Module1.I1d3MeasureXyz(pDevice, &data);
            if (result != DeviceResult.Success)
            {
                throw new DeviceError(string.Format("The i1Display 3 colorimeter could not take a reading (error {0:d}).\nIs it correctly connected?", (int)result));
            }
            displayColor.CoordinateX = (float)data.X;
            displayColor.CoordinateY = (float)data.Y;
            displayColor.CoordinateZ = (float)data.Z;
        }

        public override unsafe void Close()
        {
            // The flag guard makes repeated Close calls, including the one from Dispose, a no-op
            // after the first.
            if (fOpenDevice)
            {
                // The device handle is closed before the library is destroyed.
                Module1.i1d3DeviceClose(pDevice);
                Module1.i1d3Destroy();
                // The flag is cleared only after both native calls return, so if either throws, a
                // later Close tries again.
                fOpenDevice = false;
            }
        }

        public override void SetLevel(int val)
        {
        }

        // ************************************************************************
        // Procedure: DisposeCore
        // Purpose: This procedure is called when we're being destroyed.
        // Inputs: disposing: True to close down the device.
        // Outputs: None
        // Notes: Closes down the device.
        // ************************************************************************

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        protected override void DisposeCore([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                { cleanup(); }
                finally
                { base.DisposeCore(true); }
            }
            else
            {
                base.DisposeCore(false);
            }
        }
    }
}
