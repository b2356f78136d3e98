using System;
using System.Runtime.InteropServices;

namespace Devices
{
    public class DeviceError : Exception, IDisposable
    {
        protected string message;

        #region Public Functions

        // ************************************************************************
        // Function: DeviceError
        // Purpose: Constructor which takes the exception message.
        // Inputs: i_message: The message for the constructed exception.
        // Outputs: None
        // ************************************************************************

        public DeviceError(string i_message) : base(i_message)
        {
            // The message is also kept in a field so that GetMessage can return it.
            message = i_message;
        }

        /// <summary>
        /// With this constructor GetMessage returns null.
        /// </summary>
        public DeviceError()
        {
        }

        // ************************************************************************
        // Function: GetMessage
        // Purpose: Returns the message for the exception.
        // Inputs: None
        // Outputs: None
        // ************************************************************************

        public string GetMessage()
        {
            return message;
        }
        #endregion

        #region Cleanup Functions

        private void cleanup()
        {
        }

        // ************************************************************************
        // Procedure: DisposeCore
        // Purpose: This procedure is the destructor.
        // Inputs: bDisposing: True when called from Dispose().
        // Outputs: None
        // ************************************************************************

        protected virtual void DisposeCore([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            if (bDisposing)
            {
                cleanup();
            }
        }
        #endregion
        #region IDisposable Members

        public void Dispose()
        {
            // Dispose only calls the empty cleanup, because the exception holds no native
            // resources.
            DisposeCore(true);

            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
