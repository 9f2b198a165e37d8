/*
 * Holds the loaded device objects and finds one by name or by native handle with a linear scan;
 * each lookup returns the first match in list order, or null when none matches.
 */
using System;
using System.Collections.Generic;

namespace HBDotNet
{
    internal class DeviceList : List<HBDeviceBase>
    {
        public HBDeviceBase GetDeviceByName(string deviceName)
        {
            for (int index = 0; index < Count; index++)
            {
                HBDeviceBase device = this[index];
                if (device.Name == deviceName)
                {
                    return device;
                }
            }
            return null;
        }

        public HBDeviceBase GetDeviceByHandle(IntPtr deviceHandle)
        {
            for (int index = 0; index < Count; index++)
            {
                HBDeviceBase device = this[index];
                // Devices not yet bound by HBDeviceInit still hold IntPtr.Zero, so a zero handle
                // matches the first such device.
                if (device.DeviceHandle == deviceHandle)
                {
                    return device;
                }
            }
            return null;
        }
    }
}
