using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DeviceTesterTool.Tests
{
    /// <summary>
    /// Starts stand-ins for one test class and stops them, by process id, when it ends: socat gives
    /// each device a new /dev/ttyUSB link, which SerialPort.GetPortNames lists.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandIn.exe");
        private static int _nextPort = 20;
        private readonly Dictionary<string, Process> _processes = new Dictionary<string, Process>();
        private readonly Dictionary<string, List<string>> _errors = new Dictionary<string, List<string>>();

        /// <summary>
        /// A device stand-in; commas and quotes in its options are escaped for socat.
        /// </summary>
        public string Device(string options = "")
        {
            return Serve("SYSTEM:mono " + Exe + " device " + options.Replace(",", "\\,").Replace("'", "\\'"));
        }

        /// <summary>
        /// A port where nothing answers.
        /// </summary>
        public string Silent()
        {
            return Serve("SYSTEM:cat >/dev/null");
        }

        /// <summary>
        /// What the stand-in behind the port wrote to standard error, once it has written line.
        /// </summary>
        public string[] Errors(string port, string line)
        {
            SpinWait.SpinUntil(() => { lock (_errors[port]) { return _errors[port].Contains(line); } }, 5000);
            lock (_errors[port])
            {
                return _errors[port].ToArray();
            }
        }

        /// <summary>
        /// Starts the process under key, unless one runs there already.
        /// </summary>
        public Process Start(string key, string file, string arguments)
        {
            if (_processes.ContainsKey(key))
            {
                return _processes[key];
            }
            var process = new Process { StartInfo = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true } };
            var errors = _errors[key] = new List<string>();
            process.ErrorDataReceived += (sender, e) => { lock (errors) { errors.Add(e.Data); } };
            process.Start();
            process.BeginErrorReadLine();
            return _processes[key] = process;
        }

        /// <summary>
        /// Ends the process with SIGTERM, so that socat removes its link.
        /// </summary>
        public void Stop(string key)
        {
            Process.Start("kill", _processes[key].Id.ToString()).WaitForExit();
            _processes[key].WaitForExit(5000);
            _processes.Remove(key);
        }

        public void Dispose()
        {
            foreach (var key in new List<string>(_processes.Keys))
            {
                Stop(key);
            }
        }

        private string Serve(string address)
        {
            var port = "/dev/ttyUSB" + Interlocked.Increment(ref _nextPort);
            Start(port, "socat", string.Format("pty,raw,echo=0,link={0} \"{1}\"", port, address));
            for (var waited = 0; !File.Exists(port) && waited < 10000; waited += 50)
            {
                Thread.Sleep(50);
            }
            return port;
        }
    }
}
