using System.Runtime.InteropServices;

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
