/*
 * Declares the Windows API entry points, constants and marshaled structures the desktop adapter
 * uses. CreateFile and DeviceIoControl talk to a device, and the SetupAPI calls enumerate the
 * interfaces of a class and read their paths and properties. The Configuration Manager calls
 * register and unregister plug-and-play notifications. Each import gets a Safe prefix through
 * EntryPoint, so managed callers use the new name while the native export stays the same. The
 * structures mirror native layouts field for field, so their order and sizes must not change.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ThunderboltDesktopDeviceAdapter
{
    // P/Invoke declarations of the Windows API called by the TBT Device Adapter
    internal static class NativeMethods
    {
        /// <summary>
        /// Win32 error codes as read with Marshal.GetLastWin32Error after a failed call; the tests
        /// expect 2 from GetLastError for a path that is not present.
        /// </summary>
        internal const uint ERROR_FILE_NOT_FOUND = 2;
        internal const uint ERROR_PATH_NOT_FOUND = 3;
        internal const uint ERROR_ACCESS_DENIED = 5;

        /// <summary>
        /// Combined for SetupDiGetClassDevs, these return only present devices and treat the GUID
        /// as an interface class instead of a setup class.
        /// </summary>
        internal const uint DIGCF_PRESENT = 0x00000002;
        internal const uint DIGCF_DEVICEINTERFACE = 0x00000010;
        /// <summary>
        /// Property index for SetupDiGetDeviceRegistryProperty that selects the location
        /// information string.
        /// </summary>
        internal const uint SPDRP_LOCATION_INFORMATION = 0x0000000D;
        /// <summary>
        /// CreateFile and SetupDiGetClassDevs signal failure with this all-ones value, -1, not with
        /// zero.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        // Arguments of CreateFile
        internal static class CreateFile
        {
            internal const uint GENERIC_READ_WRITE = 0xC0000000;      // GENERIC_READ | GENERIC_WRITE
            internal const uint FILE_SHARE_READ_WRITE = 0x00000003;   // FILE_SHARE_READ | FILE_SHARE_WRITE
            internal const uint OPEN_EXISTING = 3;
            internal const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
            internal const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        }

        // PCM_NOTIFY_CALLBACK
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int CmNotifyCallback(IntPtr hNotify, IntPtr Context, UInt32 Action, IntPtr EventData, Int32 EventDataSize);

        /// <summary>
        /// SetLastError makes the runtime capture the Win32 error right after the call, and the
        /// SafeFileHandle return lets the handle be closed by Dispose or by finalization.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeFileHandle SafeCreateFile(string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode,
            IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The runtime holds a reference on the SafeFileHandle for the length of the call, so
        /// disposing it on another thread defers the close until the call returns; lpOverlapped is
        /// IntPtr.Zero for a synchronous call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "DeviceIoControl", SetLastError = true)]
        internal static extern bool SafeDeviceIoControl(SafeFileHandle hDevice, UInt32 dwIoControlCode, IntPtr lpInBuffer, UInt32 nInBufferSize,
            IntPtr lpOutBuffer, UInt32 nOutBufferSize, out UInt32 lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// The returned set must be freed with SetupDiDestroyDeviceInfoList and is
        /// INVALID_HANDLE_VALUE on failure.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevs", CharSet = CharSet.Auto)]
        internal static extern IntPtr SafeSetupDiGetClassDevs(ref Guid ClassGuid, IntPtr Enumerator, IntPtr hwndParent, UInt32 Flags);

        /// <summary>
        /// Returns false once MemberIndex passes the last interface, so enumeration counts up from
        /// 0 until it fails; cbSize of the data struct must be set before the call.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces")]
        internal static extern bool SafeSetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData, ref Guid InterfaceClassGuid,
            UInt32 MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// Typically called twice: first with a null buffer of size 0 to learn RequiredSize, then
        /// with a buffer that large. The detail is passed as IntPtr because its device path is a
        /// variable-length tail.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetail", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool SafeSetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            IntPtr DeviceInterfaceDetailData, UInt32 DeviceInterfaceDetailDataSize, ref UInt32 RequiredSize, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Uses the same two-step size query; with SPDRP_LOCATION_INFORMATION the buffer receives a
        /// string.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryProperty", CharSet = CharSet.Auto)]
        internal static extern bool SafeSetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, UInt32 Property,
            ref UInt32 PropertyRegDataType, IntPtr PropertyBuffer, UInt32 PropertyBufferSize, ref UInt32 RequiredSize);

        /// <summary>
        /// Passing IntPtr.Zero as ClassGuid creates an empty set not bound to any class.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiCreateDeviceInfoList")]
        internal static extern IntPtr SafeSetupDiCreateDeviceInfoList(IntPtr ClassGuid, IntPtr hwndParent);

        /// <summary>
        /// Adds the interface named by DevicePath to an existing set, so a device known only by its
        /// path can be looked up without enumerating the class.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiOpenDeviceInterface", CharSet = CharSet.Auto)]
        internal static extern bool SafeSetupDiOpenDeviceInterface(IntPtr DeviceInfoSet, string DevicePath, UInt32 OpenFlags,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// DeviceInstanceIdSize is counted in characters, not bytes.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceId", CharSet = CharSet.Auto)]
        internal static extern bool SafeSetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
            IntPtr DeviceInstanceId, int DeviceInstanceIdSize, out int RequiredSize);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList")]
        internal static extern bool SafeSetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// Returns a CONFIGRET, 0 on success; the callback delegate must stay referenced from
        /// managed code while the registration lives, because the runtime does not keep it alive
        /// for native callers.
        /// </summary>
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Register_Notification")]
        internal static extern UInt32 SafeCM_Register_Notification(IntPtr pFilter, IntPtr pContext, CmNotifyCallback pCallback, ref IntPtr pNotifyContext);

        /// <summary>
        /// Ends a registration made by CM_Register_Notification and must be called from outside its
        /// callbacks.
        /// </summary>
        [DllImport("cfgmgr32.dll", EntryPoint = "CM_Unregister_Notification")]
        internal static extern UInt32 SafeCM_Unregister_Notification(IntPtr NotifyContext);
    }

    /// <summary>
    /// cbSize must be set to Marshal.SizeOf of this struct before use; it differs between 32- and
    /// 64-bit processes because Reserved is pointer sized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVICE_INTERFACE_DATA
    {
        public int cbSize;
        public Guid InterfaceClassGuid;
        public UInt32 Flags;
        public IntPtr Reserved;
    }

    /// <summary>
    /// DevInst is the devnode handle that Configuration Manager calls take; cbSize follows the same
    /// rule as SP_DEVICE_INTERFACE_DATA.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public UInt32 DevInst;
        public IntPtr Reserved;
    }

    // CM_NOTIFY_FILTER of FilterType CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE
    [StructLayout(LayoutKind.Sequential, Size = 416)]
    internal struct CM_NOTIFY_FILTER_DeviceInterface
    {
        public UInt32 cbSize;
        public UInt32 Flags;
        public UInt32 FilterType;
        public UInt32 Reserved;
        /// <summary>
        /// The GUID is marshaled as 16 raw bytes rather than a Guid, so it is filled from
        /// Guid.ToByteArray; Size pads all three filter variants to the same 416 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] classGuid;
    }

    // CM_NOTIFY_FILTER of FilterType CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE
    [StructLayout(LayoutKind.Sequential, Size = 416)]
    internal struct CM_NOTIFY_FILTER_DeviceHandle
    {
        public UInt32 cbSize;
        public UInt32 Flags;
        public UInt32 FilterType;
        public UInt32 Reserved;
        /// <summary>
        /// Only the handle is set in this variant, and the bytes after it up to the fixed size are
        /// padding.
        /// </summary>
        public IntPtr hTarget;
    }

    // CM_NOTIFY_FILTER of FilterType CM_NOTIFY_FILTER_TYPE_DEVICEINSTANCE
    [StructLayout(LayoutKind.Sequential, Size = 416)]
    internal struct CM_NOTIFY_FILTER_DeviceInstance
    {
        public UInt32 cbSize;
        public UInt32 Flags;
        public UInt32 FilterType;
        public UInt32 Reserved;
        /// <summary>
        /// Four UInt32 fields take 16 bytes and this array 400, which adds up to the fixed size of
        /// 416.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 400)]
        public byte[] InstanceId;       // WCHAR InstanceId[MAX_DEVICE_ID_LEN]
    }

    // Fixed head of CM_NOTIFY_EVENT_DATA for CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE, followed by WCHAR SymbolicLink[]
    [StructLayout(LayoutKind.Sequential)]
    internal struct CM_NOTIFY_EVENT_DATA_DEVICE_INTERFACE
    {
        public UInt32 FilterType;
        public UInt32 Reserved;
        /// <summary>
        /// Two UInt32 fields plus this 16-byte GUID make 24 bytes, so the symbolic link string
        /// starts 24 bytes into the event data.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] classGuid;
    }

    // Fixed head of CM_NOTIFY_EVENT_DATA for CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE, followed by BYTE Data[]
    [StructLayout(LayoutKind.Sequential)]
    internal struct CM_NOTIFY_EVENT_DATA_DEVICE_HANDLE
    {
        public UInt32 FilterType;
        public UInt32 Reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] EventGuid;
        /// <summary>
        /// NameOffset and DataSize locate the Data tail that follows this head.
        /// </summary>
        public Int32 NameOffset;
        public UInt32 DataSize;
    }

    // Fixed head of CM_NOTIFY_EVENT_DATA for CM_NOTIFY_FILTER_TYPE_DEVICEINSTANCE, followed by WCHAR InstanceId[]
    [StructLayout(LayoutKind.Sequential)]
    internal struct CM_NOTIFY_EVENT_DATA_DEVICE_INSTANCE
    {
        /// <summary>
        /// Only these two UInt32 fields precede the id, so the instance id string starts 8 bytes
        /// into the event data.
        /// </summary>
        public UInt32 FilterType;
        public UInt32 Reserved;
    }

    /// <summary>
    /// The action of a Configuration Manager notification (CM_NOTIFY_ACTION)
    /// </summary>
    public enum CM_NOTIFY_ACTION
    {
        /// <summary>
        /// The values mirror the native enumeration. Interface filters report actions 0 and 1,
        /// handle filters 2 to 6, and instance filters 7 to 9.
        /// </summary>
        CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL = 0,
        CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL = 1,
        CM_NOTIFY_ACTION_DEVICEQUERYREMOVE = 2,
        CM_NOTIFY_ACTION_DEVICEQUERYREMOVEFAILED = 3,
        CM_NOTIFY_ACTION_DEVICEREMOVEPENDING = 4,
        CM_NOTIFY_ACTION_DEVICEREMOVECOMPLETE = 5,
        CM_NOTIFY_ACTION_DEVICECUSTOMEVENT = 6,
        CM_NOTIFY_ACTION_DEVICEINSTANCEENUMERATED = 7,
        CM_NOTIFY_ACTION_DEVICEINSTANCESTARTED = 8,
        CM_NOTIFY_ACTION_DEVICEINSTANCEREMOVED = 9
    }
}
