using System;
using System.Runtime.InteropServices;
using Model;

namespace Devices
{
    /// <summary>
    /// Every override here defaults to doing nothing, so a device type implements only the
    /// operations it supports.
    /// </summary>
    public class DeviceBase : IDisposable
    {
        // Subclasses override these functions
        public virtual void Start()
        {
        }

        public virtual void Close()
        {
        }

        public virtual void SetLevel(int noDisplayColorSamples) { }

        public virtual void ReadInto(Reading displayColor) { }

        #region Cleanup Functions

        private void cleanup()
        {

        }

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

            System.GC.SuppressFinalize(this);
        }

        #endregion
    }
}
