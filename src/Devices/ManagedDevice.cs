using System.Runtime.InteropServices;
using Model;
using Native;

namespace Devices
{
    public class ManagedDevice : DeviceBase
    {
        private bool fOpenDevice;
        private int level;

        // ************************************************************************
        // Procedure: ManagedDevice
        // Purpose: Constructor which initializes member data.
        // ************************************************************************

        public ManagedDevice()
        {
            bool f = false;
            try
            {
                fOpenDevice = false;
                // The level starts at 2 until SetLevel changes it.
                level = 2;
                f = true;
            }
            finally
            {
                if (!f)
                {
                    // This runs only if the constructor body failed before setting f.
                    base.DisposeCore(true);
                }
            }
        }

        // ************************************************************************
        // Procedure: cleanup
        // Purpose: This procedure is called when we're being destroyed.
        // Inputs: None
        // Outputs: None
        // ************************************************************************

        private void cleanup()
        {
            Close();
        }

        // ************************************************************************
        // Procedure: Start
        // Purpose: Opens the Spyder through its library.
        // Inputs: None
        // Outputs: None
        // Exceptions: DeviceError when the library finds or opens no device.
        // ************************************************************************

        public override unsafe void Start()
        {
            DcHandle handle;
            byte status = Module1.DC_Startup(&handle, 0);
            if (status != 0)
            {
                throw new DeviceError(string.Format("The Spyder colorimeter could not be opened (error {0:d}).\nIs it correctly connected?", status));
            }
            fOpenDevice = true;
        }

        // ************************************************************************
        // Procedure: ReadInto
        // Purpose: Measures the display, averaging level samples, and stores its
        //          X, Y and Z in cd/m2.
        // Inputs: displayColor The reading to fill.
        // Outputs: None
        // Exceptions: DeviceError when the measurement fails.
        // ************************************************************************

        public override unsafe void ReadInto(Reading displayColor)
        {
            int x, y, z;
            byte status = Module1.DC_GetXYZ((ushort)level, &x, &y, &z);
            if (status != 0)
            {
                throw new DeviceError(string.Format("The Spyder colorimeter could not take a reading (error {0:d}).\nIs it correctly connected?", status));
            }
            // The library gives thousandths of cd/m2.
            displayColor.CoordinateX = x / 1000f;
            displayColor.CoordinateY = y / 1000f;
            displayColor.CoordinateZ = z / 1000f;
        }

        public override void Close()
        {
            // The shutdown call is made whether or not fOpenDevice is set, so Close can run on a
            // device that was never opened.
            Module1.DC_Shutdown();
            fOpenDevice = false;
        }

        public override void SetLevel(int val)
        {
            level = val;
        }

        // ************************************************************************
        // Procedure: DisposeCore
        // Purpose: This procedure is called when we're being destroyed.
        // Inputs: disposing: True to close down the device.
        // Outputs: None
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
