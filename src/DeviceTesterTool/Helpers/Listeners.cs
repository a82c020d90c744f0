using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;

namespace DeviceTesterTool.Helpers
{
    /// <summary>
    /// Numeric values are fixed, so code that stores or compares them as integers keeps working.
    /// </summary>
    public enum EventType
    {
        Insertion = 0,
        Removal = 1
    }

    /// <summary>
    /// Values are set once in the constructor; private setters keep them read-only outside the
    /// class.
    /// </summary>
    public class USBDeviceInfo
    {
        public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
        {
            DeviceID = deviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
        }
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string Description { get; private set; }
    }
    public class PortsChangedArgs : EventArgs
    {
        private readonly EventType _eventType;
        private readonly List<USBDeviceInfo> _devices;

        public PortsChangedArgs(EventType eventType, List<USBDeviceInfo> devices)
        {
            _eventType = eventType;
            _devices = devices;
        }

        /// <summary>
        /// Returns the same list given to the constructor, not a copy, so later changes to it show
        /// through here.
        /// </summary>
        public List<USBDeviceInfo> SerialPorts => _devices;

        public EventType EventType => _eventType;
    }
}
