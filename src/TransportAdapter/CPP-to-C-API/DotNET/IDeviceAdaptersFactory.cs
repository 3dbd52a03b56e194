using System;
using System.Collections.Generic;

namespace TbtDeviceAdapter
{
    // Creates the TBT Device Adapters of a TBT device class
    public interface IDeviceAdaptersFactory
    {
        /// <summary>
        /// Returns a list of TBT Device Adapters for the present TBT devices
        /// </summary>
        List<IDeviceAdapter> GetDeviceAdapters();

        /// <summary>
        /// Returns a TBT Device Adapter for a known TBT device
        /// </summary>
        IDeviceAdapter CreateAdapter(string devicePath, string driverName, string deviceLocation);
    }
}
