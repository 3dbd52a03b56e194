/*
 * Receives Plug and Play notifications through CM_Register_Notification and turns them into .NET
 * events. The base class writes one native filter into an unmanaged buffer, by interface class
 * GUID, device handle or instance ID depending on the constructor, and keeps a single native
 * registration shared by all subscribed handlers. Its callback copies each event's fixed header
 * and trailing variable data into managed EventArgs and raises the event for that action group.
 * Each subclass exposes one public event whose add accessor registers before attaching and whose
 * remove accessor detaches then unregisters; Dispose ends any registration and frees the filter.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace ThunderboltDesktopDeviceAdapter
{
    public class DesktopDeviceWatcher : IDisposable
    {
        private IntPtr m_notifyContext = IntPtr.Zero;
        /// <summary>
        /// Unmanaged buffer holding whichever filter structure the constructor wrote; its address
        /// is what the native registration receives, and Dispose frees it.
        /// </summary>
        private IntPtr m_filter = Marshal.AllocHGlobal(832);
        /// <summary>
        /// The delegate handed to native code is kept in a field so the garbage collector cannot
        /// reclaim it while the registration may still call back.
        /// </summary>
        private NativeMethods.CmNotifyCallback m_cmNotifyCallback;

        /// <summary>
        /// Number of subscribed handlers; the native registration exists while it is above zero.
        /// </summary>
        private UInt32 m_eventHandlesCount = 0;

        /// <summary>
        /// OnCmNotify chooses among these by action; each subclass exposes one of them publicly.
        /// </summary>
        protected event EventHandler<CmNotifyEventDataDeviceInterface> DeviceInterfaceEventHandler;
        protected event EventHandler<CmNotifyEventDataDeviceHandle> DeviceHandleEventHandler;
        protected event EventHandler<CmNotifyEventDataDeviceInstance> DeviceInstanceEventHandler;

        protected DesktopDeviceWatcher(Guid deviceInterface)
        {
            try
            {
                m_cmNotifyCallback = OnCmNotify;

                CM_NOTIFY_FILTER_DeviceInterface filter = new CM_NOTIFY_FILTER_DeviceInterface();
                filter.cbSize = 0x01a0;     // Length of structure used for interface events
                filter.FilterType = 0;      // CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE
                // ToByteArray gives the GUID's 16 bytes in the layout the native structure stores.
                filter.classGuid = deviceInterface.ToByteArray();

                // fDeleteOld is false because the freshly allocated buffer holds no earlier
                // structure to release; on an exception above, the failure is only traced and the
                // buffer stays unwritten.
                Marshal.StructureToPtr(filter, m_filter, false);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed to init with exception " + e.ToString());
            }
        }

        protected DesktopDeviceWatcher(SafeFileHandle fileHandle)
        {
            try
            {
                if (fileHandle == null)
                {
                    return;
                }

                m_cmNotifyCallback = OnCmNotify;

                CM_NOTIFY_FILTER_DeviceHandle filter = new CM_NOTIFY_FILTER_DeviceHandle();
                filter.cbSize = 0x01a0;     // Length of structure used for interface events
                filter.FilterType = 1;      // CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE
                // Only the raw handle value is stored, so the SafeFileHandle must stay open as
                // long as this watcher is registered.
                filter.hTarget = fileHandle.DangerousGetHandle();

                Marshal.StructureToPtr(filter, m_filter, false);
            }
            catch (Exception)
            {
            }
        }
        protected DesktopDeviceWatcher(string deviceInstanceId)
        {
            try
            {
                m_cmNotifyCallback = OnCmNotify;

                CM_NOTIFY_FILTER_DeviceInstance filter = new CM_NOTIFY_FILTER_DeviceInstance();
                filter.cbSize = 0x01a0;     // Length of structure used for interface events
                filter.FilterType = 2;      // CM_NOTIFY_FILTER_TYPE_DEVICEINSTANCE
                // Zero-filled, so the encoded UTF-16 text is followed by zero bytes that end the
                // string; an ID longer than the array makes GetBytes throw, and the empty catch
                // swallows it.
                var data = new byte[2 * 400];
                Encoding.Unicode.GetBytes(deviceInstanceId, 0, deviceInstanceId.Length, data, 0);
                filter.InstanceId = data;

                Marshal.StructureToPtr(filter, m_filter, false);
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            // Only tears down a live registration; with no subscribers there is nothing to
            // unregister.
            if (m_eventHandlesCount > 0)
            {
                m_eventHandlesCount = 1;    // One native registration serves all subscribed handlers
                UnregisterDevicePnpNotification();
            }
            // Freed after any registration has ended; zeroing the field makes a second Dispose
            // free nothing.
            Marshal.FreeHGlobal(m_filter);
            m_filter = IntPtr.Zero;
        }

        protected bool RegisterDevicePnpNotification()
        {
            // Every subscription counts, but only the one taking the count from 0 to 1 makes the
            // native call, and later ones share it; a nonzero result means the registration
            // failed.
            m_eventHandlesCount++;

            if (m_eventHandlesCount == 1)
            {
                if (NativeMethods.SafeCM_Register_Notification(
                    m_filter,
                    IntPtr.Zero,
                    m_cmNotifyCallback,
                    ref m_notifyContext) != 0)
                {
                    return false;
                }
            }

            return true;
        }

        protected bool UnregisterDevicePnpNotification()
        {
            // Mirrors registration: only the call that brings the count to zero unregisters, and
            // the context is cleared only when that succeeds.
            m_eventHandlesCount--;

            if (m_eventHandlesCount == 0)
            {
                if (NativeMethods.SafeCM_Unregister_Notification(m_notifyContext) != 0)
                {
                    return false;
                }
                m_notifyContext = IntPtr.Zero;
            }

            return true;
        }

        /// <summary>
        /// The native event data is a fixed structure followed by variable-length data, with
        /// EventDataSize covering both; this returns the trailing bytes, or null when there are
        /// none. Example: if SizeOf&lt;T&gt; is 24 and EventDataSize is 100, the 76 bytes at
        /// offsets 24 to 99 are copied.
        /// </summary>
        private byte[] GetEventVariableLengthData<T>(IntPtr EventData, Int32 EventDataSize)
        {
            int structSize = Marshal.SizeOf<T>();
            int dataPendingSize = EventDataSize - structSize;

            if (dataPendingSize <= 0)
            {
                return null;
            }

            // The event data ends with variable length data, so copy everything that follows the fixed size structure
            byte[] pending = new byte[dataPendingSize];

            Marshal.Copy(EventData + structSize, pending, 0, dataPendingSize);

            return pending;
        }

        private CmNotifyEventDataDeviceInterface CreateCmNotifyEventDataDeviceInterface(CM_NOTIFY_ACTION action, IntPtr EventData, Int32 EventDataSize)
        {
            CmNotifyEventDataDeviceInterface notifyData = new CmNotifyEventDataDeviceInterface();
            notifyData.action = action;

            CM_NOTIFY_EVENT_DATA_DEVICE_INTERFACE eventData = Marshal.PtrToStructure<CM_NOTIFY_EVENT_DATA_DEVICE_INTERFACE>(EventData);
            // The fixed header gives the class GUID; the symbolic link comes from the trailing
            // bytes decoded as UTF-16 and stays null when there are none.
            notifyData.classGuid = new Guid(eventData.classGuid);

            var v = GetEventVariableLengthData<CM_NOTIFY_EVENT_DATA_DEVICE_INTERFACE>(EventData, EventDataSize);
            if (v != null)
            {
                notifyData.symbolicLink = Encoding.Unicode.GetString(v);
            }

            return notifyData;
        }

        private CmNotifyEventDataDeviceHandle CreateCmNotifyEventDataDeviceHandle(CM_NOTIFY_ACTION action, IntPtr EventData, Int32 EventDataSize)
        {
            CmNotifyEventDataDeviceHandle data = new CmNotifyEventDataDeviceHandle();
            data.action = action;

            CM_NOTIFY_EVENT_DATA_DEVICE_HANDLE eventData = Marshal.PtrToStructure<CM_NOTIFY_EVENT_DATA_DEVICE_HANDLE>(EventData);

            data.eventGuid = new Guid(eventData.EventGuid);
            // NameOffset and the raw trailing bytes are passed on undecoded for the subscriber to
            // interpret.
            data.NameOffset = eventData.NameOffset;

            data.data = GetEventVariableLengthData<CM_NOTIFY_EVENT_DATA_DEVICE_HANDLE>(EventData, EventDataSize);

            return data;
        }

        private CmNotifyEventDataDeviceInstance CreateCmNotifyEventDataDeviceInstance(CM_NOTIFY_ACTION action, IntPtr EventData, Int32 EventDataSize)
        {
            CmNotifyEventDataDeviceInstance notifyData = new CmNotifyEventDataDeviceInstance();
            notifyData.action = action;

            // Only the trailing bytes are read here; nothing from the fixed header is used.
            var v = GetEventVariableLengthData<CM_NOTIFY_EVENT_DATA_DEVICE_INSTANCE>(EventData, EventDataSize);
            if (v != null)
            {
                notifyData.instanceId = Encoding.Unicode.GetString(v);
            }

            return notifyData;
        }

        /// <summary>
        /// Native callback: picks the event by action group, builds its EventArgs only when that
        /// event has handlers, and runs the handlers before returning. Unlisted actions are
        /// ignored, and 0 is always returned.
        /// </summary>
        private int OnCmNotify(IntPtr hNotify, IntPtr Context, UInt32 Action, IntPtr EventData, Int32 EventDataSize)
        {
            switch (Action)
            {
                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL:
                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL:
                    DeviceInterfaceEventHandler?.Invoke(this, CreateCmNotifyEventDataDeviceInterface((CM_NOTIFY_ACTION)Action, EventData, EventDataSize));
                    break;

                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEQUERYREMOVE:
                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEQUERYREMOVEFAILED:
                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEREMOVEPENDING:
                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEREMOVECOMPLETE:
                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICECUSTOMEVENT:
                    DeviceHandleEventHandler?.Invoke(this, CreateCmNotifyEventDataDeviceHandle((CM_NOTIFY_ACTION)Action, EventData, EventDataSize));
                    break;

                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINSTANCEENUMERATED:
                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINSTANCESTARTED:
                case (UInt32)CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINSTANCEREMOVED:
                    DeviceInstanceEventHandler?.Invoke(this, CreateCmNotifyEventDataDeviceInstance((CM_NOTIFY_ACTION)Action, EventData, EventDataSize));
                    break;
            }

            return 0;
        }
    }

    public class DesktopDeviceInterfaceEventWatcher : DesktopDeviceWatcher
    {
        public DesktopDeviceInterfaceEventWatcher(Guid deviceInterface) : base(deviceInterface)
        {
        }

        /// <summary>
        /// Each add and remove moves the shared count by one, so the native registration lasts from
        /// the first handler added to the last one removed.
        /// </summary>
        public event EventHandler<CmNotifyEventDataDeviceInterface> DeviceInterfaceEvent
        {
            add
            {
                RegisterDevicePnpNotification();

                DeviceInterfaceEventHandler += value;
            }

            remove
            {
                DeviceInterfaceEventHandler -= value;

                UnregisterDevicePnpNotification();
            }
        }
    }

    public class DesktopDeviceHandleEventWatcher : DesktopDeviceWatcher
    {
        public DesktopDeviceHandleEventWatcher(SafeFileHandle fileHandle) : base(fileHandle)
        {
        }

        /// <summary>
        /// Same pairing as the interface watcher, for events about the device behind one handle.
        /// </summary>
        public event EventHandler<CmNotifyEventDataDeviceHandle> DeviceHandleEvent
        {
            add
            {
                RegisterDevicePnpNotification();

                DeviceHandleEventHandler += value;
            }

            remove
            {
                DeviceHandleEventHandler -= value;

                UnregisterDevicePnpNotification();
            }
        }
    }

    public class DesktopDeviceInstanceEventWatcher : DesktopDeviceWatcher
    {
        public DesktopDeviceInstanceEventWatcher(string deviceInstanceId) : base(deviceInstanceId)
        {
        }

        /// <summary>
        /// Same pairing, for events about one device instance ID.
        /// </summary>
        public event EventHandler<CmNotifyEventDataDeviceInstance> DeviceInstanceEvent
        {
            add
            {
                RegisterDevicePnpNotification();

                DeviceInstanceEventHandler += value;
            }

            remove
            {
                DeviceInstanceEventHandler -= value;

                UnregisterDevicePnpNotification();
            }
        }
    }

    /// <summary>
    /// Event data for handle events; data holds the raw bytes after the fixed structure, or null.
    /// </summary>
    public class CmNotifyEventDataDeviceHandle : EventArgs
    {
        public CM_NOTIFY_ACTION action;
        public Guid eventGuid;
        public Int32 NameOffset;
        public byte[] data;
    }

    /// <summary>
    /// symbolicLink is null when the event carried no trailing data.
    /// </summary>
    public class CmNotifyEventDataDeviceInterface : EventArgs
    {
        public CM_NOTIFY_ACTION action;
        public Guid classGuid;
        public string symbolicLink;
    }

    /// <summary>
    /// instanceId is null when no trailing data followed the structure.
    /// </summary>
    public class CmNotifyEventDataDeviceInstance : EventArgs
    {
        public CM_NOTIFY_ACTION action;
        public string instanceId;
    }
}
