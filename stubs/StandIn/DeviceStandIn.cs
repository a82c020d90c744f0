// Stand-in for the tracking device: a GPS tracker with a cellular modem on a USB serial port, which
// these machines lack. It plays one device on standard input and output (socat gives it a
// pseudo-terminal as its serial port), answering shared/device-protocol.md from its own state. The
// test tone "plays" as a line "tone on" or "tone off" on standard error; nothing presses its button.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace StandIn
{
    internal class DeviceStandIn
    {
        private readonly Stream _output = Console.OpenStandardOutput();
        private readonly string _name = "GSW2";
        private readonly string _imei = "356938035643809";
        private readonly bool _network = true;
        private readonly string[] _failing = new string[0];
        private readonly bool[] _outputs = new bool[5];
        private readonly bool[] _externalOutputs = new bool[5];
        private readonly Dictionary<string, string> _config = new Dictionary<string, string>
        {
            { "APN", "internet" }, { "SERVER", "localhost:5000" }, { "INTERVAL", "60" }, { "PHW", "PCB 3.2" }
        };
        private readonly int _button = 0;
        private bool _modem;

        public DeviceStandIn(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--name": _name = args[++i]; break;
                    case "--imei": _imei = args[++i]; break;
                    case "--no-network": _network = false; break;
                    case "--fail": _failing = args[++i].ToUpper().Split(','); break;
                }
            }
        }

        /// <summary>
        /// Reads a character at a time: a line ends at "\r" or "\n", and empty lines are ignored.
        /// </summary>
        public void Run()
        {
            var input = Console.OpenStandardInput();
            var line = new StringBuilder();
            for (var b = input.ReadByte(); b >= 0; b = input.ReadByte())
            {
                if (b != '\r' && b != '\n')
                {
                    line.Append((char)b);
                    continue;
                }
                var command = line.ToString().Trim();
                line.Clear();
                if (command.Length > 0)
                {
                    var answer = new List<string>();
                    var end = Answer(command, answer);
                    answer.Add(end);
                    Send(answer);
                }
            }
        }

        /// <summary>
        /// Adds the answer's lines and returns its last one: OK, ERROR, BUSY or NO ANSWER.
        /// </summary>
        private string Answer(string command, List<string> lines)
        {
            var split = command.IndexOf('=');
            var head = split < 0 ? command : command.Substring(0, split);
            var argument = split < 0 ? "" : command.Substring(split + 1);
            var external = _name.Contains("GSW2");
            switch (head)
            {
                case "AT":
                    return "OK";
                case "AT+CGSN":
                    lines.Add(_imei);
                    return "OK";
                case "AT+CGMR":
                    lines.Add("TRK-MODEM 2.1");
                    return "OK";
                case "AT+CSQ":
                    // The signal answer is a fixed 21,99, whereas a real modem reports what it
                    // currently receives; on the usual scale 21 is -113 + 2 × 21 = -71 dBm, and 99
                    // means the bit error rate is unknown.
                    lines.Add("+CSQ: 21,99");
                    return "OK";
                case "AT+COPS?":
                    // The operator answer is fixed, with access technology 7 (E-UTRAN), whereas a
                    // real modem names the network it is registered on; without network the answer
                    // holds only the mode.
                    lines.Add(_network ? "+COPS: 0,0,\"StandIn\",7" : "+COPS: 0");
                    return "OK";
            }
            if (head.StartsWith("ATD") && head.EndsWith(";"))
            {
                return Dial(head.Substring(3, head.Length - 4));
            }
            if (_modem)
            {
                return "ERROR";
            }
            switch (head)
            {
                case "AT+INFO?":
                    lines.Add("NAME: " + _name);
                    lines.Add("FW: 2.4.7");
                    lines.Add("FWDATE: 2026-10-05");
                    lines.Add("TIME: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    lines.Add("TYPES: " + _name + " 2G," + _name + " LTE");
                    lines.Add("PHW: " + _config["PHW"]);
                    return "OK";
                case "AT+SDCLR":
                    Console.Error.WriteLine("sd card cleared");
                    return "OK";
                case "AT+MODEM":
                    _modem = true;
                    return "OK";
                case "AT+OUT":
                    return SetOutput(_outputs, argument);
                case "AT+IN?":
                    lines.Add("+IN: " + Inputs(_outputs) + "," + _button);
                    return "OK";
                case "AT+OUTEXT":
                    return external ? SetOutput(_externalOutputs, argument) : "ERROR";
                case "AT+INEXT?":
                    if (external)
                    {
                        lines.Add("+INEXT: " + Inputs(_externalOutputs));
                    }
                    return external ? "OK" : "ERROR";
                case "AT+AUDIO":
                    if (argument != "0" && argument != "1")
                    {
                        return "ERROR";
                    }
                    Console.Error.WriteLine(argument == "1" ? "tone on" : "tone off");
                    return "OK";
                case "AT+PWR":
                case "AT+MEM":
                case "AT+LCD":
                    var passes = head != "AT+LCD" || _name.Contains("SOLO KP");
                    return passes && !_failing.Contains(head.Substring(3)) ? "OK" : "ERROR";
                case "AT+C2FG?":
                    lines.AddRange(_config.Select(setting => setting.Key + "=" + setting.Value));
                    return "OK";
                case "AT+C2FG":
                    return Configure(argument, lines);
                case "AT+PHW?":
                    lines.Add("+PHW: " + _config["PHW"]);
                    return "OK";
            }
            return "ERROR";
        }

        /// <summary>
        /// The test jig wires each output to the input of the same number.
        /// </summary>
        private static string Inputs(bool[] outputs)
        {
            return string.Join(",", outputs.Skip(1).Select(on => on ? "1" : "0"));
        }

        private static string SetOutput(bool[] outputs, string argument)
        {
            var parts = argument.Split(',');
            int n;
            if (parts.Length != 2 || !int.TryParse(parts[0], out n) || n < 1 || n > 4 || (parts[1] != "0" && parts[1] != "1"))
            {
                return "ERROR";
            }
            outputs[n] = parts[1] == "1";
            return "OK";
        }

        /// <summary>
        /// "key" reads a setting, "key=value" stores it; both answer "key=value".
        /// </summary>
        private string Configure(string argument, List<string> lines)
        {
            var split = argument.IndexOf('=');
            var key = split < 0 ? argument : argument.Substring(0, split);
            if (split >= 0)
            {
                _config[key] = argument.Substring(split + 1);
            }
            else if (!_config.ContainsKey(key))
            {
                return "ERROR";
            }
            lines.Add(key + "=" + _config[key]);
            return "OK";
        }

        /// <summary>
        /// The far phone answers, presses the dialled number's keys, one each 300 ms, and hangs up.
        /// </summary>
        private string Dial(string number)
        {
            if (!_network)
            {
                return "NO ANSWER";
            }
            var keys = number.Where(key => "0123456789*#".IndexOf(key) >= 0).ToArray();
            new Thread(() =>
            {
                foreach (var key in keys)
                {
                    Thread.Sleep(300);
                    Send(new[] { "+DTMF: " + key });
                }
                Send(new[] { "NO CARRIER" });
            }) { IsBackground = true }.Start();
            return "OK";
        }

        private void Send(IEnumerable<string> lines)
        {
            var data = Encoding.ASCII.GetBytes(string.Concat(lines.Select(line => line + "\r\n")));
            lock (_output)
            {
                _output.Write(data, 0, data.Length);
                _output.Flush();
            }
        }
    }
}
