/*
 * Builds adapters for the interface class whose GUID is the first command-line argument. For each
 * device it prints the name and path, opens it, and sends one buffered I/O control with a
 * four-byte request, then prints the reply bytes or the error. It then subscribes to each device's
 * arrival and removal and waits for Enter. After that every adapter is closed and disposed, and
 * the two unmanaged buffers are freed. The buffers are allocated once and shared by every device,
 * so they must outlive both loops.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TbtDeviceAdapter;
using ThunderboltDesktopDeviceAdapter;

namespace Example
{
    // Lists the TBT devices of an interface class, opens each, sends it one I/O control
    // and prints their arrival and removal until Enter is pressed
    class Program
    {
        static void Main(string[] args)
        {
            // The Guid constructor throws FormatException unless the first argument is a GUID
            // string.
            DesktopDeviceAdaptersFactory factory = new DesktopDeviceAdaptersFactory(new Guid(args[0]));
            List<IDeviceAdapter> adapters = factory.GetDeviceAdapters();
            byte[] request = { 0x54, 0x42, 0x54, 0x21 };
            IntPtr inBuffer = Marshal.AllocHGlobal(request.Length);
            IntPtr outBuffer = Marshal.AllocHGlobal(request.Length);
            Marshal.Copy(request, 0, inBuffer, request.Length);

            foreach (IDeviceAdapter adapter in adapters)
            {
                Console.WriteLine(adapter.GetFullName() + ": " + adapter.GetDevicePath());
                Console.WriteLine("  Open: " + adapter.Open());

                // CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, METHOD_BUFFERED, FILE_ANY_ACCESS)
                byte[] reply = new byte[request.Length];
                // The out buffer is as long as the request, and on success the whole of it is
                // copied back, because IoControl does not surface how many bytes the device
                // actually returned.
                if (adapter.IoControl(new IoctlCode(0x222000), inBuffer, (uint)request.Length, outBuffer, (uint)reply.Length))
                {
                    Marshal.Copy(outBuffer, reply, 0, reply.Length);
                    Console.WriteLine("  IoControl returned " + BitConverter.ToString(reply));
                }
                else
                {
                    Console.WriteLine("  IoControl failed with error " + adapter.GetLastError());
                }

                // Handlers are attached only after the I/O control, so they see changes from this
                // point on; the sender is the adapter whose device changed.
                adapter.DeviceAdded += (sender, e) => Console.WriteLine("DeviceAdded: " + ((IDeviceAdapter)sender).GetFullName());
                adapter.DeviceRemoved += (sender, e) => Console.WriteLine("DeviceRemoved: " + ((IDeviceAdapter)sender).GetFullName());
            }

            Console.WriteLine("Waiting for devices to arrive or go away; press Enter to stop");
            Console.ReadLine();

            // Close comes before Dispose so the reference taken by Open is released first.
            foreach (IDeviceAdapter adapter in adapters)
            {
                adapter.Close();
                adapter.Dispose();
            }
            Marshal.FreeHGlobal(inBuffer);
            Marshal.FreeHGlobal(outBuffer);
        }
    }
}
