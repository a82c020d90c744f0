/*
 * Reports serial ports that appear or disappear, by polling port names on a timer. Start arms a
 * 1000 ms System.Timers.Timer. Each tick calls Poll, which compares a fresh name list with the
 * snapshot held in _ports. It raises an Insertion event and then a Removal event, each carrying a
 * PortsChangedArgs list of USBDeviceInfo entries, and then replaces the snapshot. Ticks run on
 * thread-pool threads, so PortsChanged handlers are not called on the UI thread.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;
using System.IO.Ports;
using System.Linq;

namespace DeviceTesterTool.Helpers
{
    public enum EventType
    {
        /// <summary>
        /// Values are explicit, so the numbers stay fixed if members are reordered.
        /// </summary>
        Insertion = 0,
        Removal = 1
    }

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

        public List<USBDeviceInfo> SerialPorts => _devices;

        public EventType EventType => _eventType;
    }

    /// <summary>
    /// Polls SerialPort.GetPortNames once a second and raises PortsChanged for the ports that came
    /// and the ports that went; System.Management's event watchers do not run under Mono.
    /// </summary>
    public class PortListener
    {
        private readonly System.Timers.Timer _timer = new System.Timers.Timer(1000);
        /// <summary>
        /// The snapshot is taken at construction, so ports already present before Start are never
        /// reported as insertions.
        /// </summary>
        private string[] _ports = SerialPort.GetPortNames();

        public event EventHandler<PortsChangedArgs> PortsChanged;

        public PortListener()
        {
            _timer.Elapsed += (sender, e) => Poll();
        }

        public void Start() => _timer.Start();

        private void Poll()
        {
            var ports = SerialPort.GetPortNames();
            // Except is a set difference. With a snapshot of {COM1, COM3} and a fresh list of
            // {COM1, COM4}, the Insertion event carries COM4 and the Removal event carries COM3.
            RaiseChange(EventType.Insertion, ports.Except(_ports));
            RaiseChange(EventType.Removal, _ports.Except(ports));
            // The snapshot is replaced only after both events are raised, so the next tick diffs
            // against this tick's list.
            _ports = ports;
        }

        private void RaiseChange(EventType eventType, IEnumerable<string> ports)
        {
            // A bare port name fills both DeviceID and PnpDeviceID.
            var devices = ports.Select(port => new USBDeviceInfo(port, port, "Serial port")).ToList();
            // An empty difference raises no event, so quiet ticks produce nothing.
            if (devices.Count > 0)
            {
                PortsChanged.Raise(this, new PortsChangedArgs(eventType, devices));
            }
        }
    }
}
