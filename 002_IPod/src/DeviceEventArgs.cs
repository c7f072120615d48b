/*
 * Event data that passes one Device to handlers, and its settable property lets the device be
 * replaced after construction.
 */
using System;

namespace IPod
{    
    public class DeviceEventArgs : EventArgs
    {
        Device _device;

        public Device Device
        {
            get { return _device; }
            set { _device = value; }
        }

        public DeviceEventArgs(Device device)
        {
            _device = device;
        }
    }
}
