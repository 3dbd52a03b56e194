/*
 * Defines the contract every TBT device adapter implements. It is a reference-counted Open and
 * Close pair around the device, queries for path, name, location and full name, an I/O control
 * call, and the last Win32 error. DeviceAdded and DeviceRemoved events sit alongside these.
 * Subclasses raise the events through the protected OnDeviceAdded and OnDeviceRemoved methods,
 * because a C# event can only be invoked inside the class that declares it. Each Open is meant to
 * be balanced by a Close, with Dispose called last.
 */
using System;

namespace TbtDeviceAdapter
{
    // The base of a single TBT Device Adapter
    public abstract class IDeviceAdapter
    {
        /// <summary>
        /// Raised when the opened TBT device arrives
        /// </summary>
        public event EventHandler DeviceAdded;

        /// <summary>
        /// Raised when the opened TBT device goes away
        /// </summary>
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Opens the TBT device and increments the reference count
        /// </summary>
        public abstract OpenStatus Open();

        /// <summary>
        /// Decrements the reference count and closes the TBT device when it reaches 0
        /// </summary>
        public abstract bool Close();

        /// <summary>
        /// Returns the device path of the TBT device
        /// </summary>
        public abstract string GetDevicePath();

        /// <summary>
        /// Returns the device name of the TBT device
        /// </summary>
        public abstract string GetDeviceName();

        /// <summary>
        /// Returns the location of the TBT device
        /// </summary>
        public abstract string GetDeviceLocation();

        /// <summary>
        /// Returns the full name of the TBT device
        /// </summary>
        public abstract string GetFullName();

        /// <summary>
        /// Returns the current number of open references to the TBT device
        /// </summary>
        public abstract int GetRefCount();

        /// <summary>
        /// Sends an I/O control code with its buffers to the TBT device
        /// </summary>
        public abstract bool IoControl(IoctlCode ioControlCode,
                                       IntPtr lpInBuffer,
                                       UInt32 nInBufferSize,
                                       IntPtr lpOutBuffer,
                                       UInt32 nOutBufferSize);

        /// <summary>
        /// Returns the last error as a result of API failure
        /// </summary>
        public abstract int GetLastError();

        /// <summary>
        /// Releases the resources of the adapter
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Raises DeviceAdded
        /// </summary>
        protected virtual void OnDeviceAdded()
        {
            // The null-conditional call makes raising with no subscribers a no-op; handlers run
            // synchronously on the calling thread with this adapter as sender, which is why
            // listeners can cast sender back to IDeviceAdapter.
            DeviceAdded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raises DeviceRemoved
        /// </summary>
        protected virtual void OnDeviceRemoved()
        {
            // Same pattern as OnDeviceAdded; a subclass overriding either method must call the
            // base version or subscribers are never told.
            DeviceRemoved?.Invoke(this, EventArgs.Empty);
        }
    }
}
