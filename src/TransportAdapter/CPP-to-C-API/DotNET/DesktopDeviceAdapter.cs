/*
 * Wraps one Thunderbolt device interface for the adapter layer: it opens and closes a shared
 * overlapped file handle under a reference count, sends IOCTLs through it, and watches Plug and
 * Play interface events for the same device. Open creates the handle on the first reference, or
 * again after a removal closed it. After a successful open it looks up the device instance ID once
 * and subscribes a DesktopDeviceInterfaceEventWatcher. Arrival and removal events whose symbolic
 * link contains that instance ID go to the base class, and a removal also drops the handle so the
 * next Open reopens it. Dispose ends the event subscription but leaves the handle to Close.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using TbtDeviceAdapter;

namespace ThunderboltDesktopDeviceAdapter
{
    // A class representing a single TBT Device Adapter
    public class DesktopDeviceAdapter : IDeviceAdapter, IDisposable
    {
        // The device instance ID of the underlying TBT device
        private string m_deviceInstanceId = "Invalid";

        // The device path of the underlying TBT device
        private string m_devicePath;

        // The driver name of the TBT device
        private string m_driverName;

        // The location of the TBT device
        private string m_deviceLocation;

        // The interface ID of the TBT device
        Guid m_interfaceId = Guid.Empty;

        // File handle of the underlying TBT device
        private SafeFileHandle m_fileHandle = null;

        // Reference count of this instance of DeviceAdapter class.
        private int m_refCount = 0;

        /// <summary>
        /// Created on the first successful Open once the device instance ID is known, and released
        /// by Dispose; while it is null no PnP notifications arrive.
        /// </summary>
        private DesktopDeviceInterfaceEventWatcher m_deviceInterfaceWatcher = null;
        /// <summary>
        /// Holds one delegate instance for OnDeviceInterfaceEvent, so the same object goes to both
        /// += and -= and the remove accessor can find and drop it.
        /// </summary>
        private EventHandler<CmNotifyEventDataDeviceInterface> m_deviceInterfaceEvent;

        // Lock object to synchronize Register/Unregister watcher calls
        private readonly object watcherLock = new object();


        /// <summary>
        /// Constructor for creating the Device Adapter class instance for a TBT Device 
        /// </summary>
        /// <param name="devicePath">Device path for the TBT device</param>
        /// <param name="driverName">Driver name of the TBT device</param>
        /// <param name="deviceLocation">Location of the TBT device</param>
        public DesktopDeviceAdapter(string devicePath, string driverName, string deviceLocation)
        {
            // Only stores the strings; no handle is opened and no watcher registered until Open.
            // In this overload m_interfaceId stays Guid.Empty, and that is the GUID the watcher is
            // later built with.
            m_devicePath = devicePath;
            m_driverName = driverName;
            m_deviceLocation = deviceLocation;
            AllocateResources();
        }

        /// <summary>
        /// Constructor for creating the Device Adapter class instance for a TBT Device 
        /// </summary>
        /// <param name="devicePath">Device path for the TBT device</param>
        /// <param name="driverName">Driver name of the TBT device</param>
        /// <param name="deviceLocation">Location of the TBT device</param>
        /// <param name="interfaceId">Interface ID of the TBT device</param>
        public DesktopDeviceAdapter(string devicePath, string driverName, string deviceLocation, Guid interfaceId)
        {
            // The interface ID is the class GUID given to the PnP watcher's filter; the factory
            // passes the GUID it enumerated with.
            m_interfaceId = interfaceId;
            m_devicePath = devicePath;
            m_driverName = driverName;
            m_deviceLocation = deviceLocation;
            AllocateResources();
        }

        /// <summary>
        /// Binds the handler delegate once; both constructors call it, so m_deviceInterfaceEvent is
        /// set before Open subscribes or Dispose unsubscribes.
        /// </summary>
        private void AllocateResources()
        {
            m_deviceInterfaceEvent = OnDeviceInterfaceEvent;
        }

        /// <summary>
        /// Called after each successful handle creation but builds the watcher only once. The
        /// instance ID must be resolved first because OnDeviceInterfaceEvent matches symbolic links
        /// against it; if the lookup fails nothing is subscribed and a later Open tries again.
        /// </summary>
        private void RegisterDevicePnpEvents()
        {
            if (m_deviceInterfaceWatcher == null && GetDeviceInstanceId())
            {
                try
                {
                    m_deviceInterfaceWatcher = new DesktopDeviceInterfaceEventWatcher(m_interfaceId);
                    // Subscribing through the watcher's event accessor is what makes the native
                    // PnP registration.
                    m_deviceInterfaceWatcher.DeviceInterfaceEvent += m_deviceInterfaceEvent;
                }
                catch (Exception e)
                {
                    // A failure to watch is only traced; the open handle still works without
                    // arrival and removal events.
                    Trace.WriteLine("Failed with exception " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Only stops PnP notifications; the file handle and reference count are left as they are.
        /// </summary>
        public override void Dispose()
        {
            UnregisterDevicePnpEvents();
        }

        private void UnregisterDevicePnpEvents()
        {
            if (m_deviceInterfaceWatcher != null)
            {
                // Removing the handler drops the watcher's native registration before the watcher
                // frees its filter buffer.
                m_deviceInterfaceWatcher.DeviceInterfaceEvent -= m_deviceInterfaceEvent;
                m_deviceInterfaceWatcher.Dispose();
                // Clearing the field lets a later Open create a new watcher.
                m_deviceInterfaceWatcher = null;
            }
        }

        /// <summary>
        /// This method opens up a handle to the underlying TBT device and increments the reference count for this instance of TBT Device Adapter.
        /// </summary>
        /// <returns>Status of the open operation</returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override OpenStatus Open()
        {
            // Open the device for the first reference, or again once its removal has closed it
            if (Interlocked.Increment(ref m_refCount) == 1 || m_fileHandle == null || m_fileHandle.IsInvalid)
            {
                // Access and sharing both allow read and write, and the overlapped flag opens it
                // for asynchronous I/O. Example: a first Open takes the count from 0 to 1 and
                // opens; a second takes it to 2, finds a valid handle and returns success without
                // touching the device.
                m_fileHandle = NativeMethods.SafeCreateFile(m_devicePath,
                                                            NativeMethods.CreateFile.GENERIC_READ_WRITE,
                                                            NativeMethods.CreateFile.FILE_SHARE_READ_WRITE,
                                                            IntPtr.Zero, // SECURITY_ATTRIBUTES
                                                            NativeMethods.CreateFile.OPEN_EXISTING,
                                                            NativeMethods.CreateFile.FILE_ATTRIBUTE_NORMAL | NativeMethods.CreateFile.FILE_FLAG_OVERLAPPED,
                                                            IntPtr.Zero);   // hTemplate

                if (m_fileHandle.IsInvalid)
                {
                    // Undoes this call's increment, so a failed open leaves the count as it was;
                    // e.g. a reopen after removal at count 2 goes to 3 and back to 2.
                    Interlocked.Decrement(ref m_refCount);

                    // Maps the error of the failed open: a missing file or path means the device
                    // is not there, access denied is reported on its own, and anything else is a
                    // generic failure.
                    switch ((uint)Marshal.GetLastWin32Error())
                    {
                        case NativeMethods.ERROR_FILE_NOT_FOUND:
                        case NativeMethods.ERROR_PATH_NOT_FOUND:
                            return OpenStatus.STATUS_TBT_DEVICE_NOT_FOUND;

                        case NativeMethods.ERROR_ACCESS_DENIED:
                            return OpenStatus.STATUS_TBT_ACCESS_DENIED;

                        default:
                            return OpenStatus.STATUS_TBT_FAILURE;
                    }
                }
                else
                {
                    // Runs on every successful handle creation; RegisterDevicePnpEvents does
                    // nothing once a watcher exists.
                    RegisterDevicePnpEvents();
                }
            }

            // Also reached when the handle was already open, in which case only the count changed.
            return OpenStatus.STATUS_TBT_SUCCESS;
        }

        /// <summary>
        /// This method closes opened handle to the underlying TBT device and decrements the reference count for this instance of TBT Device Adapter.
        /// </summary>
        /// <returns> 
        /// Always true
        /// </returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public override bool Close()
        {
            // Only the last Close releases the handle; earlier ones just lower the count. Example:
            // two Opens then one Close leave the count at 1 and the handle open.
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                CloseNow();
            }
            return true;
        }

        /// <summary>
        /// Releases the handle whatever the count is; used by Close at zero and by the removal
        /// event, after which Open sees a null handle and reopens.
        /// </summary>
        private void CloseNow()
        {
            if (m_fileHandle != null)
            {
                try
                {
                    m_fileHandle.Close();
                    while (!m_fileHandle.IsClosed)
                    {
                        Thread.Sleep(10);
                    }
                    m_fileHandle = null;
                }
                catch (Exception e)
                {
                    // On an exception the field is not cleared.
                    Trace.WriteLine("Failed Closing the file handle with exception " + e.ToString());
                }
            }
        }

        /// <summary>
        /// This method returns the device path for the underlying TBT device
        /// </summary>
        public override string GetDevicePath()
        {
            return m_devicePath;
        }

        /// <summary>
        /// This method returns the device name of the underlying TBT device
        /// </summary>
        public override string GetDeviceName()
        {
            return m_driverName;
        }

        /// <summary>
        /// This method returns the location of the underlying TBT device
        /// </summary>
        public override string GetDeviceLocation()
        {
            return m_deviceLocation;
        }

        /// <summary>
        /// This method returns the full name of the underlying TBT device
        /// </summary>
        public override string GetFullName()
        {
            // Example: name "X" and location "Port 1" give "X - Port 1".
            return GetDeviceName() + " - " + GetDeviceLocation();
        }

        /// <summary>
        /// This method returns the current number of open references to the TBT device.
        /// </summary>
        public override int GetRefCount()
        {
            // Read without the lock, so a concurrent Open or Close may change it right after.
            return m_refCount;
        }

        /// <summary>
        /// This method sends the specified <paramref name="ioControlCode"/> 
        /// to the underlying TBT device along with the supplied memory buffers.
        /// </summary>
        /// <param name="ioControlCode">
        /// Specifies the operation that the underlying TBT device will perform
        /// </param>
        /// <param name="lpInBuffer">
        /// A pointer to the input buffer that contains the data required 
        /// to perform the operation.
        /// </param>
        /// <param name="nInBufferSize">
        /// The size of the input buffer, in bytes.
        /// </param>
        /// <param name="lpOutBuffer">
        /// A pointer to the output buffer that is to receive the data returned
        /// by the operation.
        /// </param>
        /// <param name="nOutBufferSize">
        /// The size of the output buffer, in bytes.
        /// </param>
        /// <returns>
        /// false if the operation failed, true otherwise.
        /// Get LastError() will return the error code if the operation failed.
        /// </returns>
        public override bool IoControl(IoctlCode ioControlCode,
                                       IntPtr lpInBuffer,
                                       UInt32 nInBufferSize,
                                       IntPtr lpOutBuffer,
                                       UInt32 nOutBufferSize)
        {
            UInt32 lpBytesReturned = 0;

            // Takes its own reference so the handle exists for the call even when the caller never
            // opened the adapter; a device that cannot be opened makes the call return false.
            if (Open() != OpenStatus.STATUS_TBT_SUCCESS)
            {
                return false;
            }
            // The returned byte count is discarded; callers learn only success or failure.
            bool ret = NativeMethods.SafeDeviceIoControl(m_fileHandle,
                                                         ioControlCode.m_code,
                                                         lpInBuffer,
                                                         nInBufferSize,
                                                         lpOutBuffer,
                                                         nOutBufferSize,
                                                         out lpBytesReturned,
                                                         IntPtr.Zero
                                                        );
            // Runs whether the IOCTL succeeded or not, balancing the Open above; it releases the
            // handle only if this call held the sole reference.
            Close();

            return ret;
        }

        /// <summary>
        /// This method returns the last error as a result of API failure
        /// </summary>
        /// <returns>Last error, as System error</returns>
        public override int GetLastError()
        {
            // Reads the last Win32 error recorded on the calling thread, so it describes an
            // IoControl failure only when called on that thread before another call records an
            // error.
            return Marshal.GetLastWin32Error();
        }

        /// <summary>
        /// Resolves the device instance ID behind m_devicePath into m_deviceInstanceId and reports
        /// success; every exit after the list is created destroys it, and any exception yields
        /// false.
        /// </summary>
        private bool GetDeviceInstanceId()
        {
            try
            {
                // An empty device info list with no class filter, to which the interface opened
                // below is added.
                IntPtr hDevInfo = NativeMethods.SafeSetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);

                if (hDevInfo == IntPtr.Zero || hDevInfo == NativeMethods.INVALID_HANDLE_VALUE)
                {
                    return false;
                }

                SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                // cbSize must hold the marshalled size of the struct before SetupAPI accepts it.
                deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);

                if (NativeMethods.SafeSetupDiOpenDeviceInterface(hDevInfo, m_devicePath, 0, ref deviceInterfaceData) == false)
                {
                    NativeMethods.SafeSetupDiDestroyDeviceInfoList(hDevInfo);
                    return false;
                }

                SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
                UInt32 size = 0;

                // Called with no buffer only to fill deviceInfoData with the device that owns the
                // interface; its return value and size are ignored.
                NativeMethods.SafeSetupDiGetDeviceInterfaceDetail(hDevInfo, ref deviceInterfaceData, IntPtr.Zero, 0, ref size, ref deviceInfoData);

                int RequiredSize = 0;
                // First call only asks for the length, in characters, of the instance ID.
                NativeMethods.SafeSetupDiGetDeviceInstanceId(hDevInfo, ref deviceInfoData, IntPtr.Zero, 0, out RequiredSize);

                if (RequiredSize <= 0)
                {
                    NativeMethods.SafeSetupDiDestroyDeviceInfoList(hDevInfo);
                    return false;
                }

                // Room for RequiredSize characters of the platform's default width plus an extra
                // margin.
                IntPtr ptrDeviceInstanceId = Marshal.AllocHGlobal((RequiredSize * Marshal.SystemDefaultCharSize) + 64);

                if (NativeMethods.SafeSetupDiGetDeviceInstanceId(hDevInfo, ref deviceInfoData, ptrDeviceInstanceId, RequiredSize, out RequiredSize))
                {
                    // The ID is stored only on success; otherwise m_deviceInstanceId keeps its
                    // earlier value.
                    m_deviceInstanceId = Marshal.PtrToStringAuto(ptrDeviceInstanceId);
                    Marshal.FreeHGlobal(ptrDeviceInstanceId);
                    NativeMethods.SafeSetupDiDestroyDeviceInfoList(hDevInfo);
                    return true;
                }

                Marshal.FreeHGlobal(ptrDeviceInstanceId);
                NativeMethods.SafeSetupDiDestroyDeviceInfoList(hDevInfo);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs inside the watcher's native callback for every interface of the watched class, so
        /// it first keeps only events for this device.
        /// </summary>
        private void OnDeviceInterfaceEvent(Object sender, EventArgs e)
        {
            // Instance IDs separate parts with backslashes while symbolic links use '#', so e.g.
            // ABC\DEF\1 becomes ABC#DEF#1 and is searched for, ignoring case, inside the link.
            string modifiedInstanceId = m_deviceInstanceId.Replace(@"\", @"#");

            CmNotifyEventDataDeviceInterface EventData = e as CmNotifyEventDataDeviceInterface;
            if (EventData.symbolicLink.Contains(modifiedInstanceId, StringComparison.OrdinalIgnoreCase))
            {
                switch (EventData.action)
                {
                    case CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL:
                        base.OnDeviceAdded();
                        break;

                    case CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL:
                        // The handle is closed before subscribers learn of the removal; the count
                        // is kept, so a later Open reopens the handle when the device is back.
                        CloseNow();
                        base.OnDeviceRemoved();
                        break;
                }
            }
        }
    }
}
