/*
 * Holds the device's state in a store keyed by property name, exposed as bindable properties, and
 * drives the device with AT commands over a DevicePort. Most operations go through Run, which
 * refuses to start while another is in progress, and then through Io, which chains the work onto
 * one task queue on the thread pool so that port traffic runs one job at a time. Inside a job,
 * Command writes a line and collects reply lines until OK, and any exception becomes the
 * operation's error answer. Setters raise PropertyChanged through Post. Connect or ConnectAsModem
 * must open a port before any Command, because Command writes to DeviceConnection.
 */
using DeviceTesterTool.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DeviceTesterTool
{
    /// <summary>
    /// The tracking device on its serial port, spoken to as shared/device-protocol.md describes.
    /// Serial I/O runs on the thread pool; PropertyChanged is raised on the context the model was
    /// made on.
    /// </summary>
    public class DeviceModel : IDeviceModel
    {
        /// <summary>
        /// Timeouts in milliseconds, passed to DevicePort.ReadTo for each reply line. Self tests
        /// wait longer per line, and calls longer still, because they run in real time.
        /// </summary>
        private const int READ_TIMEOUT = 3000;
        private const int TEST_TIMEOUT = 15000;
        private const int CALL_TIMEOUT = 60000;
        /// <summary>
        /// Maps the fourth AT+COPS? field to a display name, for example "7" to "LTE". Any other
        /// code leaves NetworkType empty.
        /// </summary>
        private static readonly Dictionary<string, string> _networkTypes = new Dictionary<string, string>
        {
            { "0", "2G" }, { "2", "3G" }, { "7", "LTE" }, { "9", "NB-IoT" }
        };
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        /// <summary>
        /// Backing store for every Get/Set property, keyed by property name. A missing key reads as
        /// default(T): false, 0 or null.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        /// <summary>
        /// Guards the read-and-replace of _queue, so two callers cannot both chain onto the same
        /// tail.
        /// </summary>
        private readonly object _ioLock = new object();
        /// <summary>
        /// Tail of the chain of port jobs. Each new job continues from it and then becomes the new
        /// tail.
        /// </summary>
        private Task _queue = Task.CompletedTask;
        private PortListener _portListener;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Out1 { get => Get<bool>(); set => Set(value); }
        public bool Out2 { get => Get<bool>(); set => Set(value); }
        public bool Out3 { get => Get<bool>(); set => Set(value); }
        public bool Out4 { get => Get<bool>(); set => Set(value); }
        public bool OutExt1 { get => Get<bool>(); set => Set(value); }
        public bool OutExt2 { get => Get<bool>(); set => Set(value); }
        public bool OutExt3 { get => Get<bool>(); set => Set(value); }
        public bool OutExt4 { get => Get<bool>(); set => Set(value); }
        public bool In1 { get => Get<bool>(); set => Set(value); }
        public bool In2 { get => Get<bool>(); set => Set(value); }
        public bool In3 { get => Get<bool>(); set => Set(value); }
        public bool In4 { get => Get<bool>(); set => Set(value); }
        public bool InExt1 { get => Get<bool>(); set => Set(value); }
        public bool InExt2 { get => Get<bool>(); set => Set(value); }
        public bool InExt3 { get => Get<bool>(); set => Set(value); }
        public bool InExt4 { get => Get<bool>(); set => Set(value); }
        public int Button { get => Get<int>(); set => Set(value); }
        public string[] DeviceTypes { get => Get<string[]>(); private set => Set(value); }
        public string DeviceImei { get => Get<string>(); private set => Set(value); }
        public string DeviceTime { get => Get<string>(); private set => Set(value); }
        public string Firmware { get => Get<string>(); private set => Set(value); }
        public string FWReleaseDate { get => Get<string>(); private set => Set(value); }
        public string Name { get => Get<string>(); private set => Set(value); }
        public string DeviceSubType { get => Get<string>(); set => Set(value); }
        public string Status { get => Get<string>(); private set => Set(value); }
        public string NetworkType { get => Get<string>(); private set => Set(value); }
        public string C2fg { get => Get<string>(); private set => Set(value); }
        public string Phw { get => Get<string>(); private set => Set(value); }
        public int SignalStrength { get => Get<int>(); private set => Set(value); }
        public string ActualSigStrength { get => Get<string>(); private set => Set(value); }
        public bool OperationInProgress { get => Get<bool>(); private set => Set(value); }
        public bool Connected { get => Get<bool>(); private set => Set(value); }
        public DevicePort DeviceConnection { get; private set; }

        /// <summary>
        /// Runs on the caller's thread rather than through the queue, so it can close the port
        /// while a job is still reading.
        /// </summary>
        public void Disconnect()
        {
            DeviceConnection?.Close();
            Connected = false;
            Status = "Disconnected";
        }

        public Task<string> Connect(DevicePort deviceConnection, bool clearSd, bool modemMode)
        {
            return Run(() =>
            {
                Open(deviceConnection);
                // Each reply line "KEY: value" becomes a dictionary entry keyed by the text before
                // the first colon. "FW: 1.2" gives key "FW" and value "1.2". A line without a
                // colon, a repeated key, or a missing key below throws, which ends the connect
                // with that message and closes the port through Failed.
                var info = Command("AT+INFO?").ToDictionary(line => line.Substring(0, line.IndexOf(':')), Value);
                Name = info["NAME"];
                Firmware = info["FW"];
                FWReleaseDate = info["FWDATE"];
                DeviceTime = info["TIME"];
                DeviceTypes = info["TYPES"].Split(',');
                // Split returns at least one element, so index 0 always exists, even for an empty
                // TYPES value.
                DeviceSubType = DeviceTypes[0];
                Phw = info["PHW"];
                ReadModem(false);
                if (clearSd)
                {
                    Command("AT+SDCLR");
                }
                if (modemMode)
                {
                    Command("AT+MODEM");
                }
                // Success answers null. Callers read any non-null answer as error text.
                return MarkConnected();
            }, error => Failed(deviceConnection, error));
        }

        public Task<string> ConnectAsModem(DevicePort deviceConnection)
        {
            return Run(() =>
            {
                // Probes the port for an OK reply before opening it. If no OK comes back, the
                // answer is "Timeout" and the port is left closed.
                if (!ComPortUtils.WriteToPortUntilResponse(deviceConnection.PortName, 5000, 3, "AT\r", "OK").Result)
                {
                    return "Timeout";
                }
                Open(deviceConnection);
                Name = "Modem";
                DeviceTypes = new string[0];
                ReadModem(true);
                return MarkConnected();
            }, error => Failed(deviceConnection, error));
        }

        public Task<string> StartCallTest(string phoneNumber, Action<string> dtmfEventCallBack)
        {
            return Run(() =>
            {
                // Waits for the OK to the dial command. After that, the loop reads call events
                // until the line "NO CARRIER" ends the call.
                Command("ATD" + phoneNumber + ";", CALL_TIMEOUT);
                // Any gap longer than CALL_TIMEOUT between lines throws a timeout, which ends the
                // call test with "Timeout". OperationInProgress stays set for the whole call.
                for (var line = ReadLine(CALL_TIMEOUT); line != "NO CARRIER"; line = ReadLine(CALL_TIMEOUT))
                {
                    if (line.StartsWith("+DTMF:"))
                    {
                        var key = Value(line);
                        // Posts to the model's context so that the callback can touch UI controls.
                        // Lines other than +DTMF are skipped.
                        Post(() => dtmfEventCallBack(key));
                    }
                }
                return "";
            }, error => error);
        }

        public Task<string> SendC2fgCommandToDevice(string command)
        {
            return Run(() => string.Join("\r\n", Command("AT+C2FG=" + command)), error => error);
        }

        public Task<string> ReadC2fg()
        {
            // Stores the joined reply in C2fg and also returns it as the answer.
            return Run(() => C2fg = string.Join("\r\n", Command("AT+C2FG?")), error => error);
        }

        public Task<string> GetPhw()
        {
            return Run(() => Phw = Value(Command("AT+PHW?")[0]), error => error);
        }

        public Task<bool> StartPowerTest() => SelfTest("AT+PWR");

        public Task<bool> StartMemTest() => SelfTest("AT+MEM");

        public Task<bool> StartLcdTest() => SelfTest("AT+LCD");

        /// <summary>
        /// The bool result only gives Run its type. Errors end up in Status through ShowError.
        /// </summary>
        public Task StartOutputTest() => Run(() => OutputTest(""), ShowError);

        public Task StartExternalOutputTest() => Run(() => OutputTest("Ext"), ShowError);

        /// <summary>
        /// Any() only turns the reply into a bool. The task is discarded, so a failure shows only
        /// in Status.
        /// </summary>
        public void StartAudioTest() => _ = Run(() => Command("AT+AUDIO=1").Any(), ShowError);

        /// <summary>
        /// Runs even while the start of the audio test is in progress, after it on the port.
        /// </summary>
        public void StopAudioTest() => _ = Io(() => Command("AT+AUDIO=0").Any(), ShowError);

        /// <summary>
        /// Disconnects, with Status "Device removed", when the connected device's port disappears.
        /// </summary>
        public void ActivatePortListener()
        {
            // Each call creates and starts another listener.
            _portListener = new PortListener();
            _portListener.PortsChanged += (sender, e) =>
            {
                // Acts only on a removal that includes the connected port's name. Status is
                // written after Disconnect so that "Device removed" replaces "Disconnected".
                if (e.EventType == EventType.Removal && Connected && e.SerialPorts.Any(port => port.DeviceID == DeviceConnection.PortName))
                {
                    Disconnect();
                    Status = "Device removed";
                }
            };
            _portListener.Start();
        }

        /// <summary>
        /// Switches each output on and off in turn, reading the inputs after each step.
        /// </summary>
        private bool OutputTest(string suffix)
        {
            // Eight steps in all: output 1 on, then off, then output 2, and so on. The inputs are
            // read after every step.
            for (var n = 1; n <= 4; n++)
            {
                foreach (var on in new[] { true, false })
                {
                    // With suffix "Ext", output 2 switched on sends "AT+OUTEXT=2,1".
                    Command(string.Format("AT+OUT{0}={1},{2}", suffix.ToUpper(), n, on ? 1 : 0));
                    // The explicit name, such as "OutExt2", matches a property name, so bindings
                    // for that property are notified.
                    Set(on, "Out" + suffix + n);
                    // A reply of "+IN: 1,0,0,0,2" sets In1 true, In2 to In4 false, and Button to
                    // 2. Fewer than four fields throws, which ends the test with an error in
                    // Status.
                    var inputs = Value(Command("AT+IN" + suffix.ToUpper() + "?")[0]).Split(',');
                    for (var i = 0; i < 4; i++)
                    {
                        Set(inputs[i] == "1", "In" + suffix + (i + 1));
                    }
                    if (inputs.Length > 4)
                    {
                        Button = int.Parse(inputs[4]);
                    }
                }
            }
            return true;
        }

        private Task<bool> SelfTest(string command)
        {
            // True once the command ends in OK. An error reply, a timeout or a busy model gives
            // false through fail.
            return Run(() => Command(command, TEST_TIMEOUT) != null, error => false);
        }

        private void ReadModem(bool firmware)
        {
            // The first reply line is taken whole as the IMEI, with no "key:" prefix removed.
            DeviceImei = Command("AT+CGSN")[0];
            if (firmware)
            {
                Firmware = Command("AT+CGMR")[0];
            }
            // "+CSQ: 20,99" gives "20,99", and the first field gives rssi 20.
            var rssi = int.Parse(Value(Command("AT+CSQ")[0]).Split(',')[0]);
            SignalStrength = rssi;
            // rssi 20 gives -113 + 40 = -73 dBm. The value 99 is shown as "unknown".
            ActualSigStrength = rssi == 99 ? "unknown" : (-113 + 2 * rssi) + " dBm";
            var cops = Value(Command("AT+COPS?")[0]).Split(',');
            NetworkType = cops.Length > 3 && _networkTypes.ContainsKey(cops[3]) ? _networkTypes[cops[3]] : "";
        }

        private void Open(DevicePort deviceConnection)
        {
            // Set before opening, so that Command, Disconnect and the port listener all see this
            // port.
            DeviceConnection = deviceConnection;
            deviceConnection.Open();
        }

        private string MarkConnected()
        {
            Connected = true;
            Status = "Connected";
            return null;
        }

        /// <summary>
        /// Closes the port and passes the text through. Connected and Status are left as they were.
        /// </summary>
        private static string Failed(DevicePort deviceConnection, string error)
        {
            deviceConnection.Close();
            return error;
        }

        private bool ShowError(string error)
        {
            Status = error;
            return false;
        }

        /// <summary>
        /// Sends one command and answers the lines before OK; ERROR, BUSY or NO ANSWER throw.
        /// </summary>
        private List<string> Command(string command, int timeout = READ_TIMEOUT)
        {
            // Replies are read line by line up to CRLF and then trimmed. Blank lines are dropped,
            // and a terminating reply ends the loop.
            DeviceConnection.Write(command + "\r");
            var lines = new List<string>();
            for (var line = ReadLine(timeout); line != "OK"; line = ReadLine(timeout))
            {
                if (line == "ERROR" || line == "BUSY" || line == "NO ANSWER")
                {
                    // The exception's message (the reply text) becomes the operation's error
                    // answer through Io's fail.
                    throw new InvalidOperationException(line);
                }
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }

        private string ReadLine(int timeout) => DeviceConnection.ReadTo("\r\n", timeout).Trim();

        /// <summary>
        /// Text after the first colon, trimmed. A line without a colon is returned whole, since
        /// IndexOf gives -1 and Substring starts at 0.
        /// </summary>
        private static string Value(string line) => line.Substring(line.IndexOf(':') + 1).Trim();

        /// <summary>
        /// Runs one operation on the thread pool while OperationInProgress is set; fail turns an
        /// error text ("Timeout" for a timeout) into the operation's answer.
        /// </summary>
        private async Task<T> Run<T>(Func<T> work, Func<string, T> fail)
        {
            // The check and the set both run on the caller's thread before the first await. A
            // second call that arrives while the flag is set fails at once and is not queued.
            if (OperationInProgress)
            {
                return fail("Another operation is in progress");
            }
            OperationInProgress = true;
            try
            {
                // Awaiting resumes on the caller's context, so the flag is cleared there after the
                // job finishes, whatever its outcome.
                return await Io(work, fail);
            }
            finally
            {
                OperationInProgress = false;
            }
        }

        /// <summary>
        /// Queues work for the port, on the thread pool, after the work queued before it.
        /// </summary>
        private Task<T> Io<T>(Func<T> work, Func<string, T> fail)
        {
            lock (_ioLock)
            {
                // ContinueWith runs after the previous job completes, whatever its outcome.
                // TaskScheduler.Default keeps port I/O off the UI thread.
                var task = _queue.ContinueWith(previous =>
                {
                    try
                    {
                        return work();
                    }
                    catch (Exception ex)
                    {
                        // A serial read timeout becomes the text "Timeout". Any other exception
                        // passes on its message.
                        return fail(ex is TimeoutException ? "Timeout" : ex.Message);
                    }
                }, TaskScheduler.Default);
                _queue = task;
                return task;
            }
        }

        /// <summary>
        /// CallerMemberName supplies the property name when this is called from a property
        /// accessor.
        /// </summary>
        private T Get<T>([CallerMemberName] string name = null)
        {
            lock (_values)
            {
                return _values.TryGetValue(name, out var value) ? (T)value : default(T);
            }
        }

        private void Set<T>(T value, [CallerMemberName] string name = null)
        {
            lock (_values)
            {
                // Unchanged values raise no event. Get takes the same lock again, which Monitor
                // allows for the owning thread.
                if (EqualityComparer<T>.Default.Equals(Get<T>(name), value))
                {
                    return;
                }
                _values[name] = value;
            }
            // Raised outside the lock and through Post, so handlers run on the model's creation
            // context.
            Post(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)));
        }

        private void Post(Action action)
        {
            // With no captured context, the action runs at once on the current thread, which may
            // be a thread-pool thread.
            if (_context == null)
            {
                action();
            }
            else
            {
                _context.Post(state => action(), null);
            }
        }
    }
}
