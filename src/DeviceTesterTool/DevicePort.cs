using System.IO.Ports;

namespace DeviceTesterTool
{
    /// <summary>
    /// The device's USB serial port, 115200 baud 8N1.
    /// </summary>
    public class DevicePort : IDeviceConnection
    {
        private readonly SerialPort _port;

        public DevicePort(string portName)
        {
            _port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
        }

        public string PortName => _port.PortName;

        public void Open() => _port.Open();

        public void Close() => _port.Close();

        public void Dispose() => _port.Dispose();

        /// <summary>
        /// Reads up to value, which is left out; the timeout is in milliseconds.
        /// </summary>
        public string ReadTo(string value, int timeout)
        {
            _port.ReadTimeout = timeout;
            return _port.ReadTo(value);
        }

        public void Write(string text) => _port.Write(text);

        public void ClearBuffer() => _port.DiscardInBuffer();

        public string ReadExisting() => _port.ReadExisting();
    }
}
