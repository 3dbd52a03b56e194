/*
 * Wraps a 32-bit I/O control code for IoControl; m_code is public and mutable, so the code sent is
 * whatever it holds at the call.
 */
using System;

namespace TbtDeviceAdapter
{
    // An I/O control code sent to a TBT device
    public class IoctlCode
    {
        /// <summary>
        /// The control code handed to the device
        /// </summary>
        public UInt32 m_code;

        /// <summary>
        /// Constructor for an I/O control code
        /// </summary>
        /// <param name="code">The control code</param>
        public IoctlCode(UInt32 code)
        {
            m_code = code;
        }
    }
}
