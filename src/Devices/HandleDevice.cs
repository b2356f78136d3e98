using System.Runtime.InteropServices;

namespace Devices
{
    public class HandleDevice : DeviceBase
    {
        private unsafe void* pOpenDispCalibator = null;
        private bool fOpenMappcDevice = false;

        // ************************************************************************
        // Procedure: HandleDevice
        // Purpose: Constructor which initializes member data.
        // ************************************************************************

        public HandleDevice()
        {
            bool f = false;
            try
            {
                fOpenMappcDevice = false;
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

        public override unsafe void Close()
        {
            // The flag guard makes repeated Close calls, including the one from Dispose, a no-op
            // after the first.
            if (fOpenMappcDevice)
            {
                // The device handle is closed before the library is destroyed.
                Module1.i1d3DeviceClose(pOpenDispCalibator);
                Module1.i1d3Destroy();
                // The flag is cleared only after both native calls return, so if either throws, a
                // later Close tries again.
                fOpenMappcDevice = false;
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
