/*
 * Exercises the desktop adapter, its factory and the three notification watchers by rewriting the
 * device list file and waiting for the callbacks that follow. Every test starts from the
 * three-device list, so both class devices and one device of another class are present. Events are
 * gathered in semaphores or blocking collections and awaited with a five-second limit, so a lost
 * notification fails the test instead of hanging it. Some tests register a second watcher after
 * the one under test and wait on it, relying on callback order to know the first watcher has
 * already seen the change.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TbtDeviceAdapter;
using ThunderboltDesktopDeviceAdapter;
using Xunit;

namespace ThunderboltDesktopDeviceAdapter.Tests
{
    // Runs the library against the stand-in of stubs/, whose present devices are the lines of the file named by STUB_DEVICES.
    // The tests of one class run one at a time, as that file is the process's one device bus.
    public class DesktopDeviceAdapterTests
    {
        private static readonly Guid TbtClass = new Guid("b1c5e3a2-7d4f-4e2a-9c61-3f0a8d5e2b17");
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// The GUID ending each path is the class that enumeration filters on, so Other, whose path
        /// ends in a different GUID, must never be listed; FirstInstanceId names the same device as
        /// FirstPath.
        /// </summary>
        private const string FirstPath = @"\\?\PCI#VEN_8086&DEV_15EF#4&1a2b&0&00E0#{b1c5e3a2-7d4f-4e2a-9c61-3f0a8d5e2b17}";
        private const string FirstInstanceId = @"PCI\VEN_8086&DEV_15EF\4&1a2b&0&00E0";
        private const string SecondPath = @"\\?\PCI#VEN_8086&DEV_1137#4&2b3c&0&00E1#{b1c5e3a2-7d4f-4e2a-9c61-3f0a8d5e2b17}";
        /// <summary>
        /// Each device line is path, name and location separated by tabs; the full name is expected
        /// to be name and location joined by a dash.
        /// </summary>
        private const string First = FirstPath + "\tThunderbolt Controller 15EF\tPCI bus 5";
        private const string Second = SecondPath + "\tThunderbolt Controller 1137\tPCI bus 7";
        private const string Other = @"\\?\PCI#VEN_8086&DEV_9A1B#3&1158&0&68#{6a2f1c4e-3b8d-4f07-a915-2e7c0d4b8f63}" + "\tUSB4 Host Router\tPCI bus 0";

        /// <summary>
        /// xUnit creates a new instance for each test, so this resets the device list before every
        /// test.
        /// </summary>
        public DesktopDeviceAdapterTests()
        {
            Plug(First, Second, Other);
        }

        // Replaces the device file whole, so that the stand-in never reads half of it
        private static void Plug(params string[] lines)
        {
            // STUB_DEVICES must name a writable file; when it is unset the move is given a null
            // destination and throws.
            string file = Environment.GetEnvironmentVariable("STUB_DEVICES");
            File.WriteAllLines(file + ".new", lines);
            File.Move(file + ".new", file, true);
        }

        private static T Next<T>(BlockingCollection<T> events)
        {
            // TryTake waits up to Timeout, and a false result fails the assertion, so a missing
            // event ends the test after five seconds.
            Assert.True(events.TryTake(out T item, Timeout));
            return item;
        }

        [Fact]
        public void GetDeviceAdapters_ListsThePresentDevicesOfTheClass()
        {
            // Other has a different class, so only two of the three lines come back, in file
            // order.
            var adapters = new DesktopDeviceAdaptersFactory(TbtClass).GetDeviceAdapters();

            Assert.Equal(new[] { FirstPath, SecondPath }, adapters.Select(a => a.GetDevicePath()));
            Assert.Equal(new[] { "Thunderbolt Controller 15EF", "Thunderbolt Controller 1137" }, adapters.Select(a => a.GetDeviceName()));
            Assert.Equal(new[] { "PCI bus 5", "PCI bus 7" }, adapters.Select(a => a.GetDeviceLocation()));
            Assert.Equal("Thunderbolt Controller 15EF - PCI bus 5", adapters[0].GetFullName());
        }

        [Fact]
        public void CreateAdapter_OpensAPresentDevice_CountsItsReferences_AndTellsItsRemoval()
        {
            // CreateAdapter takes a known path, so the device does not need to be enumerated
            // first.
            IDeviceAdapter adapter = new DesktopDeviceAdaptersFactory(TbtClass).CreateAdapter(FirstPath, "TBT", "PCI bus 5");
            var removed = new SemaphoreSlim(0);
            adapter.DeviceRemoved += (sender, e) => removed.Release();

            Assert.Equal(OpenStatus.STATUS_TBT_SUCCESS, adapter.Open());
            Assert.Equal(OpenStatus.STATUS_TBT_SUCCESS, adapter.Open());
            // Each successful Open adds one reference, so two Opens give a count of 2.
            Assert.Equal(2, adapter.GetRefCount());
            // Dropping First raises DeviceRemoved even though two references are held, and the
            // count then falls only by one per Close.
            Plug(Second, Other);
            Assert.True(removed.Wait(Timeout));
            adapter.Close();
            Assert.Equal(1, adapter.GetRefCount());
            adapter.Close();
            Assert.Equal(0, adapter.GetRefCount());
            adapter.Dispose();
        }

        [Fact]
        public void Open_OfAPathNotPresent_IsDeviceNotFound_AndIoControlSaysWhy()
        {
            // Changing the device id gives a path absent from the list, so Open reports not found
            // and takes no reference.
            IDeviceAdapter adapter = new DesktopDeviceAdaptersFactory(TbtClass).CreateAdapter(FirstPath.Replace("15EF", "0000"), "TBT", "none");

            Assert.Equal(OpenStatus.STATUS_TBT_DEVICE_NOT_FOUND, adapter.Open());
            Assert.Equal(0, adapter.GetRefCount());
            // IoControl on the missing path fails and leaves the file-not-found code as the last
            // error, not zero.
            Assert.False(adapter.IoControl(new IoctlCode(0x222000), IntPtr.Zero, 0, IntPtr.Zero, 0));
            Assert.Equal(2, adapter.GetLastError());    // ERROR_FILE_NOT_FOUND
        }

        [Fact]
        public void IoControl_SendsABufferAndGetsItBack_OpeningTheDeviceForTheCall_AlsoFromTwoThreadsAtOnce()
        {
            IDeviceAdapter adapter = new DesktopDeviceAdaptersFactory(TbtClass).CreateAdapter(FirstPath, "TBT", "PCI bus 5");
            byte[] request = { 1, 2, 3, 4 }, reply = new byte[4];
            IntPtr inBuffer = Marshal.AllocHGlobal(4), outBuffer = Marshal.AllocHGlobal(4);
            Marshal.Copy(request, 0, inBuffer, 4);

            // With no prior Open, IoControl opens the device just for this call and releases it
            // again, which is why the count is back at 0; the device echoes the four bytes into
            // the out buffer.
            Assert.True(adapter.IoControl(new IoctlCode(0x222000), inBuffer, 4, outBuffer, 4));
            Marshal.Copy(outBuffer, reply, 0, 4);
            Assert.Equal(request, reply);
            Assert.Equal(0, adapter.GetRefCount());
            Marshal.FreeHGlobal(inBuffer);
            Marshal.FreeHGlobal(outBuffer);

            // Two threads calling at once, while the adapter is not yet open: every call reaches the device
            var ready = new Barrier(2);
            // The barrier releases both tasks together so their 2 × 500 = 1000 calls overlap; each
            // call opens and releases the device itself, and All stops at the first failure.
            var calls = Enumerable.Range(0, 2).Select(_ => Task.Run(() =>
            {
                ready.SignalAndWait();
                return Enumerable.Range(0, 500).All(call => adapter.IoControl(new IoctlCode(0x222000), IntPtr.Zero, 0, IntPtr.Zero, 0));
            })).ToArray();
            // Result blocks until each task ends; a count of 0 afterwards shows every per-call
            // open was released.
            Assert.All(calls, call => Assert.True(call.Result));
            Assert.Equal(0, adapter.GetRefCount());
        }

        [Fact]
        public void OpenedAdapter_RaisesRemovedAndAddedForItsOwnDevice_AndNothingAfterDispose()
        {
            // The first adapter is the one for FirstPath, because the list keeps file order.
            IDeviceAdapter adapter = new DesktopDeviceAdaptersFactory(TbtClass).GetDeviceAdapters()[0];
            var added = new SemaphoreSlim(0);
            var removed = new SemaphoreSlim(0);
            adapter.DeviceAdded += (sender, e) => added.Release();
            adapter.DeviceRemoved += (sender, e) => removed.Release();
            Assert.Equal(OpenStatus.STATUS_TBT_SUCCESS, adapter.Open());

            // The stand-in calls back in the order of registration: the adapter's watcher is called before this one
            var later = new BlockingCollection<CmNotifyEventDataDeviceInterface>();
            var watcher = new DesktopDeviceInterfaceEventWatcher(TbtClass);
            watcher.DeviceInterfaceEvent += (sender, e) => later.Add(e);

            // Removing Second, which this adapter does not own, must not raise DeviceRemoved, and
            // waiting on the later watcher proves the adapter has already seen the change.
            Plug(First, Other);
            Next(later);
            Assert.Equal(0, removed.CurrentCount);
            // Now First itself goes, so DeviceRemoved must fire.
            Plug(Other);
            Next(later);
            Assert.True(removed.Wait(Timeout));
            // The reference still held opens the device again once it is back
            Assert.False(adapter.IoControl(new IoctlCode(0x222000), IntPtr.Zero, 0, IntPtr.Zero, 0));
            // Putting First back raises DeviceAdded, IoControl succeeds again through the reopened
            // device, and the count stays at the 1 taken by Open.
            Plug(First, Other);
            Next(later);
            Assert.True(added.Wait(Timeout));
            Assert.True(adapter.IoControl(new IoctlCode(0x222000), IntPtr.Zero, 0, IntPtr.Zero, 0));
            Assert.Equal(1, adapter.GetRefCount());

            adapter.Close();
            adapter.Dispose();
            // After Close and Dispose, removing and re-adding First must raise neither event; a
            // sum of 0 means neither semaphore was released.
            Plug(Other);
            Next(later);
            Plug(First, Other);
            Next(later);
            Assert.Equal(0, removed.CurrentCount + added.CurrentCount);
            watcher.Dispose();
        }

        [Fact]
        public void InterfaceWatcher_ReportsArrivalAndRemoval_WithClassAndSymbolicLink()
        {
            var events = new BlockingCollection<CmNotifyEventDataDeviceInterface>();
            var watcher = new DesktopDeviceInterfaceEventWatcher(TbtClass);
            watcher.DeviceInterfaceEvent += (sender, e) => events.Add(e);
            // The extra no-op handler checks that a watcher with two subscribers still delivers to
            // the first.
            watcher.DeviceInterfaceEvent += (sender, e) => { };

            // Removing Second gives one removal event, and putting it back gives one arrival
            // carrying its class and symbolic link.
            Plug(First, Other);
            var removal = Next(events);
            Plug(First, Second, Other);
            var arrival = Next(events);
            watcher.Dispose();

            // Nothing comes after Dispose: the stand-in calls back in the order of registration
            var later = new BlockingCollection<CmNotifyEventDataDeviceInterface>();
            var laterWatcher = new DesktopDeviceInterfaceEventWatcher(TbtClass);
            laterWatcher.DeviceInterfaceEvent += (sender, e) => later.Add(e);
            Plug(First, Other);
            Next(later);
            laterWatcher.Dispose();
            // Disposing watcher a second time requires Dispose to tolerate repeated calls.
            watcher.Dispose();
            // laterWatcher, registered after watcher, saw the last removal, so a still-live
            // watcher would already have added it to events.
            Assert.Empty(events);

            Assert.Equal(CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL, removal.action);
            Assert.Equal(CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL, arrival.action);
            Assert.Equal(TbtClass, arrival.classGuid);
            // The strings may carry trailing NUL characters, so they are trimmed before comparing.
            Assert.Equal(SecondPath, arrival.symbolicLink.TrimEnd('\0'));
        }

        [Fact]
        public void HandleWatcher_ReportsRemoveCompleteWhenTheDeviceOfTheHandleGoes()
        {
            var events = new BlockingCollection<CmNotifyEventDataDeviceHandle>();
            // The handle is opened directly on FirstPath, and the using declaration disposes it at
            // the end of the test, after the watcher.
            using var handle = NativeMethods.SafeCreateFile(FirstPath, NativeMethods.CreateFile.GENERIC_READ_WRITE,
                NativeMethods.CreateFile.FILE_SHARE_READ_WRITE, IntPtr.Zero, NativeMethods.CreateFile.OPEN_EXISTING, 0, IntPtr.Zero);
            var watcher = new DesktopDeviceHandleEventWatcher(handle);
            watcher.DeviceHandleEvent += (sender, e) => events.Add(e);

            // Removing First while its handle is open yields a remove-complete event for that
            // handle.
            Plug(Second, Other);
            Assert.Equal(CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEREMOVECOMPLETE, Next(events).action);
            watcher.Dispose();
        }

        [Fact]
        public void InstanceWatcher_ReportsTheInstanceStartedAndRemoved_WithItsId()
        {
            var events = new BlockingCollection<CmNotifyEventDataDeviceInstance>();
            // This filter is the instance id, not a path; removal reports the instance removed,
            // and the return reports it started, with its id.
            var watcher = new DesktopDeviceInstanceEventWatcher(FirstInstanceId);
            watcher.DeviceInstanceEvent += (sender, e) => events.Add(e);

            Plug(Second, Other);
            var removed = Next(events);
            Plug(First, Second, Other);
            var started = Next(events);
            watcher.Dispose();

            Assert.Equal(CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINSTANCEREMOVED, removed.action);
            Assert.Equal(CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINSTANCESTARTED, started.action);
            Assert.Equal(FirstInstanceId, started.instanceId.TrimEnd('\0'));
        }
    }
}
