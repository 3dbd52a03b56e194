/*
 * Enumerates the present device interfaces of one interface class GUID through SetupAPI and builds
 * a DesktopDeviceAdapter for each, with its device path, description and location. The device info
 * list from SetupDiGetClassDevs is shared by the enumeration loop and the property reads and
 * destroyed once at the end, while unmanaged buffers are freed per interface. No device is opened
 * here; each adapter opens its handle on demand.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using TbtDeviceAdapter;

namespace ThunderboltDesktopDeviceAdapter
{
    /// <summary>
    /// Holds only the GUID; every GetDeviceAdapters call enumerates afresh, so separate calls
    /// return distinct adapter objects for the same devices.
    /// </summary>
    public class DesktopDeviceAdaptersFactory : IDeviceAdaptersFactory
    {
        // The class GUID of the TBT device
        private Guid m_classGuid;

        /// <summary>
        /// Constructor for creating the Device Adapter Factory object for a given TBT device
        /// </summary>
        /// <param name="classGuid">The class guid of the TBT device</param>
        public DesktopDeviceAdaptersFactory(Guid classGuid)
        {
            m_classGuid = classGuid;
        }

        /// <summary>
        /// This method returns a list of TBT Device Adapters for the underlying TBT device class.
        /// </summary>
        /// <returns>List of TBT Device Adapters</returns>
        public List<IDeviceAdapter> GetDeviceAdapters()
        {
            return EnumerateDevices();
        }

        /// <summary>
        /// This method constructs and instance of DeviceAdapter class for the underlying TBT device
        /// </summary>
        /// <param name="devicePath">Device path for the TBT device</param>
        /// <param name="driverName">Driver name of the TBT device</param>
        /// <param name="deviceLocation">Location of the TBT device</param>
        /// <returns>TBT Device Adapter.</returns>
        public IDeviceAdapter CreateAdapter(string devicePath, string driverName, string deviceLocation)
        {
            // Builds an adapter for a given path without checking that it exists; the factory's
            // GUID becomes the adapter's watched interface class.
            return new DesktopDeviceAdapter(devicePath, driverName, deviceLocation, m_classGuid);
        }
        /// <summary>
        /// Two-call pattern: the first call only reports the buffer size in bytes and the second
        /// fills it. "Unknown" is returned when no size is reported or the second call fails, and
        /// the buffer is always freed.
        /// </summary>
        private string GetDeviceProperty(IntPtr handle, UInt32 propertyId, ref SP_DEVINFO_DATA deviceInfoData)
        {
            UInt32 nRequiredSize = 0;
            UInt32 uiPropertyRegDataType = 0;

            // determine required buffer size for this property
            bool result = NativeMethods.SafeSetupDiGetDeviceRegistryProperty(
                handle,           // HDEVINFO
                ref deviceInfoData,
                propertyId,       // propertyId
                ref uiPropertyRegDataType,
                IntPtr.Zero,      // PropertyBuffer
                0,                // PropertyBufferSize
                ref nRequiredSize);   // RequiredSize

            if (nRequiredSize == 0)
                return "Unknown";

            IntPtr lpOutBuffer = Marshal.AllocHGlobal((int)nRequiredSize);

            result = NativeMethods.SafeSetupDiGetDeviceRegistryProperty(
                handle,           // HDEVINFO
                ref deviceInfoData,
                propertyId,       // propertyId
                ref uiPropertyRegDataType,
                lpOutBuffer,      // PropertyBuffer
                nRequiredSize,    // PropertyBufferSize
                ref nRequiredSize);   // RequiredSize

            string ret = "Unknown";

            if (result)
                ret = Marshal.PtrToStringAuto(lpOutBuffer);

            Marshal.FreeHGlobal(lpOutBuffer);

            return ret;
        }

        private List<IDeviceAdapter> EnumerateDevices()
        {
            List<IDeviceAdapter> deviceList = new List<IDeviceAdapter>();

            // Present devices only, listed by interface rather than by device, so m_classGuid is
            // used as an interface class GUID.
            IntPtr handle = NativeMethods.SafeSetupDiGetClassDevs(
                ref m_classGuid,      // ClassGuid
                IntPtr.Zero,          // Enumerator
                IntPtr.Zero,          // hwndParent                                
                NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);     // Flags

            if (handle == NativeMethods.INVALID_HANDLE_VALUE || handle == IntPtr.Zero)
            {
                NativeMethods.SafeSetupDiDestroyDeviceInfoList(handle);
                return deviceList;
            }

            bool more = true;
            // Member index for SetupDiEnumDeviceInterfaces; it advances before any skip so a
            // failing entry is not retried, and the loop ends when the call reports no further
            // item.
            uint i = 0;
            while (more)
            {
                SP_DEVICE_INTERFACE_DATA ifcData = new SP_DEVICE_INTERFACE_DATA();
                ifcData.cbSize = Marshal.SizeOf(ifcData);

                more = NativeMethods.SafeSetupDiEnumDeviceInterfaces(handle, IntPtr.Zero, ref m_classGuid, i, ref ifcData);

                i++;

                if (!more)
                    break;

                SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
                UInt32 size = 0;

                // With no buffer the call reports the needed detail size and fills deviceInfoData,
                // which the property reads below rely on; an entry with no reported size is
                // skipped.
                NativeMethods.SafeSetupDiGetDeviceInterfaceDetail(handle, ref ifcData, IntPtr.Zero, 0, ref size, ref deviceInfoData);
                if (size == 0)
                    continue;

                UInt32 requiredSize = size;
                IntPtr detailDataBuffer = Marshal.AllocHGlobal((int)size);
                // Sets the detail structure's cbSize to the fixed size SetupAPI expects, which
                // differs by packing: 4 plus one character on 32-bit and 8 on 64-bit; it is not
                // the buffer size.
                Marshal.WriteInt32(detailDataBuffer, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                if (!NativeMethods.SafeSetupDiGetDeviceInterfaceDetail(handle, ref ifcData, detailDataBuffer, requiredSize, ref size, ref deviceInfoData))
                {
                    int lastError = Marshal.GetLastWin32Error();
                    // The entry is logged and skipped after its buffer is freed.
                    Console.WriteLine("Failed with error " + lastError.ToString());
                    Marshal.FreeHGlobal(detailDataBuffer);
                    continue;
                }

                IntPtr pdevicePath;
                if (IntPtr.Size == 4)
                {
                    // The device path starts right after the 4-byte cbSize field on both pointer
                    // sizes.
                    pdevicePath = new IntPtr(detailDataBuffer.ToInt32() + 4);
                }
                else
                {
                    pdevicePath = new IntPtr(detailDataBuffer.ToInt64() + 4);
                }

                // retrieve the device path
                string devicePath = Marshal.PtrToStringAuto(pdevicePath);

                deviceList.Add(new DesktopDeviceAdapter(
                            devicePath,
                            GetDeviceProperty(handle, 0 /* SPDRP_DEVICEDESC */, ref deviceInfoData),
                            GetDeviceProperty(handle, NativeMethods.SPDRP_LOCATION_INFORMATION /* Location */ , ref deviceInfoData),
                            m_classGuid
                            )
                    );

                // Freed only after the path has been copied into a managed string.
                Marshal.FreeHGlobal(detailDataBuffer);
            }

            NativeMethods.SafeSetupDiDestroyDeviceInfoList(handle);

            return deviceList;
        }
    }
}
