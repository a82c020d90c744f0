/*
 * Builds the whole window in code: each job gets a GroupBox around a FlowLayoutPanel, and button
 * clicks call MainController. Bind records, by model property name, how to show a value. After
 * ShowModel, every PropertyChanged runs the matching action, reading the value by reflection.
 * After a connect, the label boxes are filled from the production service. The print flags set by
 * the label buttons are saved, together with model values, as a test record through DBhelper,
 * which also supplies records for Excel export over a chosen date range.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DeviceTesterTool.Helpers;
using DeviceTesterTool.Properties;

namespace DeviceTesterTool
{
    /// <summary>
    /// The main window, built in code: a group of controls for each job, driven by MainController.
    /// </summary>
    public class MainForm : Form, IMainWindow
    {
        /// <summary>
        /// Created last in the constructor. Handlers read it only when clicked, which is after
        /// construction.
        /// </summary>
        private readonly MainController _controller;
        private readonly DBhelper _db = new DBhelper();
        /// <summary>
        /// Property name to display action. Bind fills it during construction, and ShowProperty
        /// runs it.
        /// </summary>
        private readonly Dictionary<string, Action<object>> _bindings = new Dictionary<string, Action<object>>();
        /// <summary>
        /// Keypad buttons by key text, which SignalPhoneKeyButton looks up with the DTMF key. Text
        /// outside "123456789*0#" has no entry.
        /// </summary>
        private readonly Dictionary<string, Button> _keys = new Dictionary<string, Button>();
        private readonly FlowLayoutPanel _layout = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        /// <summary>
        /// Editable, so a port name can be typed. The list is refreshed each time it drops down.
        /// </summary>
        private readonly ComboBox _port = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        private readonly CheckBox _clearSd = new CheckBox { Text = "Clear SD", Name = "Clear SD", AutoSize = true };
        private readonly CheckBox _modemMode = new CheckBox { Text = "Modem mode", Name = "Modem mode", AutoSize = true };
        private readonly Label _status = new Label { Name = "Status", AutoSize = true };
        private readonly ComboBox _type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Name", Width = 160 };
        private readonly FlowLayoutPanel _externalRow = new FlowLayoutPanel { AutoSize = true };
        private readonly TextBox _number = new TextBox();
        private readonly TextBox _command = new TextBox { Width = 250 };
        private readonly TextBox _answer = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 700, Height = 80 };
        /// <summary>
        /// Index order matches boxNames: 0 Serial no, 1 Product, 2 Module, 3 Network, 4 IP mark.
        /// The print, save and ShowLabelData code all index by this position.
        /// </summary>
        private readonly TextBox[] _labelBoxes = Enumerable.Range(0, 5).Select(i => new TextBox { ReadOnly = true, Width = 160 }).ToArray();
        private readonly NumericUpDown _copies = new NumericUpDown { Minimum = 1, Maximum = 99, Width = 50 };
        private readonly ComboBox _service = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = "Choice" };
        private readonly TextBox _user = new TextBox { Text = Environment.UserName };
        private readonly TextBox _comments = new TextBox { Width = 300 };
        private readonly DateTimePicker _from = new DateTimePicker();
        private readonly DateTimePicker _to = new DateTimePicker();
        /// <summary>
        /// Order is outputs, audio, call, tests, configuration. Index 0 and index 2 are used by
        /// position below.
        /// </summary>
        private readonly FlowLayoutPanel[] _deviceGroups;
        private readonly Button _connect;
        private readonly Button _connectAsModem;
        private readonly Button _disconnect;
        private readonly Button _call;
        private readonly Button _lcd;
        /// <summary>
        /// Null until ShowModel runs. SetDeviceOperations checks for that.
        /// </summary>
        private IDeviceModel _model;
        /// <summary>
        /// Reset on each label data fetch, set only on a successful print, and saved with the
        /// record.
        /// </summary>
        private bool _modulPrinted;
        private bool _boxPrinted;

        public MainForm()
        {
            Text = "DeviceTesterTool";
            Size = new Size(820, 900);
            Controls.Add(_layout);

            var connection = Group("Connection");
            Add(connection, "Port", _port).DropDown += (sender, e) =>
            {
                _port.Items.Clear();
                _port.Items.AddRange(SerialPort.GetPortNames());
            };
            connection.Controls.AddRange(new Control[] { _clearSd, _modemMode });
            // ShowLabelData runs after the controller's connect finishes, and returns at once if
            // the model is not connected.
            _connect = AddButton(connection, "Connect", async (sender, e) =>
            {
                await _controller.Connect(_port.Text, _clearSd.Checked, _modemMode.Checked);
                await ShowLabelData();
            });
            _connectAsModem = AddButton(connection, "Connect as modem", async (sender, e) =>
            {
                await _controller.ConnectAsModem(_port.Text);
                await ShowLabelData();
            });
            _disconnect = AddButton(connection, "Disconnect", (sender, e) => _controller.Disconnect());
            connection.Controls.Add(_status);
            Bind("Status", value => _status.Text = (string)value);

            var device = Group("Device");
            // Convert.ToString shows a null as empty and covers the int Button.
            foreach (var property in new[] { "Name", "DeviceImei", "Firmware", "FWReleaseDate", "DeviceTime", "NetworkType", "ActualSigStrength", "Phw", "Button" })
            {
                var label = Add(device, property, new Label { AutoSize = true, MinimumSize = new Size(130, 0), Margin = new Padding(0, 6, 12, 3) });
                Bind(property, value => label.Text = Convert.ToString(value));
            }
            var signal = Add(device, "SignalStrength", new ProgressBar { Maximum = 31 });
            // 99 is "unknown".
            Bind("SignalStrength", value => signal.Value = (int)value > 31 ? 0 : (int)value);
            // Setting SelectedIndex in the DeviceTypes binding also fires this, so the model's
            // subtype follows the first type of each new list.
            Add(device, "Type", _type).SelectedIndexChanged += (sender, e) =>
            {
                if (_type.SelectedItem != null)
                {
                    _model.DeviceSubType = ((ListParameterData)_type.SelectedItem).Name;
                }
            };
            Bind("DeviceTypes", value =>
            {
                _type.Items.Clear();
                // A null list shows as empty and leaves nothing selected.
                _type.Items.AddRange(((string[])value ?? new string[0]).Select(type => new ListParameterData(type)).ToArray());
                _type.SelectedIndex = _type.Items.Count > 0 ? 0 : -1;
            });

            var outputs = Group("Outputs");
            AddButton(outputs, "Output test", (sender, e) => _controller.StartOutputTest());
            AddChecks(outputs, "");
            // Flow break after the last check box, so the external row starts on a new line.
            outputs.SetFlowBreak(outputs.Controls[outputs.Controls.Count - 1], true);
            outputs.Controls.Add(_externalRow);
            AddButton(_externalRow, "External output test", (sender, e) => _controller.StartExternalOutputTest());
            // Check box names such as "OutExt1" match model property names, so Bind links them.
            AddChecks(_externalRow, "Ext");

            var audio = Group("Audio");
            AddButton(audio, "Start audio", (sender, e) => _controller.StartAudioTest());
            AddButton(audio, "Stop audio", (sender, e) => _controller.StopAudioTest());

            var call = Group("Call");
            Add(call, "Number", _number);
            _call = AddButton(call, "Call", async (sender, e) => await _controller.StartCallTest(_number.Text));
            var keypad = new FlowLayoutPanel { Width = 120, Height = 130 };
            foreach (var key in "123456789*0#".Select(key => key.ToString()))
            {
                // Keys do nothing when clicked. They only light up on DTMF events.
                _keys[key] = AddButton(keypad, key, (sender, e) => { });
                _keys[key].Size = new Size(32, 26);
                // Enabled only in call mode through EnableCallModeControls.
                _keys[key].Enabled = false;
            }
            call.Controls.Add(keypad);

            var tests = Group("Tests");
            AddButton(tests, "Power test", async (sender, e) => await _controller.StartPowerTest());
            AddButton(tests, "Memory test", async (sender, e) => await _controller.StartMemTest());
            _lcd = AddButton(tests, "LCD test", async (sender, e) => await _controller.StartLcdTest());

            var configuration = Group("Configuration");
            Add(configuration, "Command", _command);
            AddButton(configuration, "Send", async (sender, e) => _answer.Text = await _controller.SendC2fgCommandToDevice(_command.Text));
            AddButton(configuration, "Read config", async (sender, e) => _answer.Text = await _controller.ReadC2fg());
            AddButton(configuration, "Read PHW", async (sender, e) => _answer.Text = await _controller.GetPhw());
            configuration.Controls.Add(_answer);
            _deviceGroups = new[] { outputs, audio, call, tests, configuration };

            var labels = Group("Labels");
            var boxNames = new[] { "Serial no", "Product", "Module", "Network", "IP mark" };
            for (var i = 0; i < boxNames.Length; i++)
            {
                Add(labels, boxNames[i], _labelBoxes[i]);
            }
            Add(labels, "Copies", _copies);
            AddButton(labels, "Module label", async (sender, e) =>
            {
                // Uses Module (box 2), Serial no (box 0) and the IMEI. The flag is set only when
                // no error text comes back.
                if (Printed(await _controller.PrintModulLabel(_labelBoxes[2].Text, _labelBoxes[0].Text, _model.DeviceImei, (int)_copies.Value)))
                {
                    _modulPrinted = true;
                }
            });
            AddButton(labels, "Box label", async (sender, e) =>
            {
                if (Printed(await _controller.PrintBoxLabel(_labelBoxes[1].Text, _labelBoxes[0].Text, _model.DeviceImei, _labelBoxes[3].Text, _labelBoxes[4].Text, (int)_copies.Value)))
                {
                    _boxPrinted = true;
                }
            });
            // A serial label print is shown but not recorded in any flag.
            AddButton(labels, "Serial label", async (sender, e) => Printed(await _controller.PrintSerialLabel(_labelBoxes[2].Text, _labelBoxes[0].Text)));

            var log = Group("Test log");
            _service.Items.AddRange(new object[] { new ServiceChoice { Choice = "Test", Value = 1 }, new ServiceChoice { Choice = "Servis", Value = 4 } });
            _service.SelectedIndex = 0;
            Add(log, "Service", _service);
            Add(log, "User", _user);
            Add(log, "Comments", _comments);
            // The record takes the current model values, the label boxes, both print flags, and
            // the time as DateTime.Now.Ticks.
            AddButton(log, "Save record", (sender, e) => _db.CreateRecord(_model.Name, _model.DeviceSubType, _model.Firmware, _model.NetworkType, _model.DeviceImei,
                _labelBoxes[0].Text, DateTime.Now.Ticks, _user.Text, (ServiceChoice)_service.SelectedItem, _comments.Text, _labelBoxes[1].Text, _boxPrinted, _modulPrinted, _model.Phw));
            Add(log, "From", _from);
            Add(log, "To", _to);
            AddButton(log, "Export tests", (sender, e) => Export(_db.GetRecordsByTimespan, ExcelUtils.ExportToTestFile));
            AddButton(log, "Service report", (sender, e) => Export(_db.GetServiceRecordsByTimespan, ExcelUtils.ExportToServiceFile));

            // Each GroupBox is sized to its panel's preferred height at the panel's 760 width cap,
            // plus 28 around the panel, which sits 18 pixels down.
            foreach (Control group in _layout.Controls)
            {
                group.Height = group.Controls[0].GetPreferredSize(new Size(760, 0)).Height + 28;
            }
            // Created only after every control exists, since the controller is handed the finished
            // window.
            _controller = new MainController(this);
        }

        /// <summary>
        /// true means the not-connected state: the connection options are on and Disconnect is off.
        /// </summary>
        public void ChangeConnectivity(bool enable)
        {
            foreach (var control in new Control[] { _port, _clearSd, _modemMode, _connect, _connectAsModem })
            {
                control.Enabled = enable;
            }
            _disconnect.Enabled = !enable;
        }

        public void EnableDeviceOperations() => SetDeviceOperations(true);

        public void DisableDeviceOperations(string labelMessage)
        {
            SetDeviceOperations(false);
            _status.Text = labelMessage;
        }

        public void SignalPhoneKeyButton(string data) => _keys[data].BackColor = Color.LightGreen;

        public void ClearKeyPadControl()
        {
            foreach (var key in _keys.Values)
            {
                // Restores the default look after SignalPhoneKeyButton colored a key.
                key.UseVisualStyleBackColor = true;
            }
        }

        /// <summary>
        /// Shows the model's properties as they change, and watches for the device's removal.
        /// </summary>
        public bool ShowModel(IDeviceModel modelDevice)
        {
            // Each call adds another handler. The loop then shows every bound property's current
            // value once.
            _model = modelDevice;
            _model.PropertyChanged += (sender, e) => ShowProperty(e.PropertyName);
            foreach (var property in _bindings.Keys)
            {
                ShowProperty(property);
            }
            // The model disconnects itself when its port is removed, and that reaches ShowProperty
            // as a Connected change.
            _model.ActivatePortListener();
            return true;
        }

        public void EnableConnectionOptions(bool enabled)
        {
            _clearSd.Enabled = enabled;
            _modemMode.Enabled = enabled;
        }

        public void EnableCallModeControls(bool enabled)
        {
            // enabled true enters call mode: the other device groups turn off, and the call group
            // stays on only while connected.
            SetDeviceOperations(!enabled);
            _deviceGroups[2].Enabled = _model.Connected;
            _number.Enabled = !enabled;
            // In call mode the number and Call button are locked and the keypad is enabled.
            // Leaving call mode reverses this.
            _call.Enabled = !enabled;
            foreach (var key in _keys.Values)
            {
                key.Enabled = enabled;
            }
        }

        public void EnablePowerModeControls(bool enable) => SetDeviceOperations(!enable);

        public void ShowExternalTestRows(bool visible) => _externalRow.Visible = visible;

        /// <summary>
        /// Hides the whole Call GroupBox, which is the panel's parent.
        /// </summary>
        public void DialControlsVisibility(bool visible) => _deviceGroups[2].Parent.Visible = visible;

        public void ShowOutputs(bool showAll)
        {
            foreach (var name in new[] { "Out3", "Out4", "In3", "In4" })
            {
                // Controls[name] finds a direct child by Name, so only the on-board checks match.
                // The external ones sit inside _externalRow.
                _deviceGroups[0].Controls[name].Visible = showAll;
            }
        }

        public void ShowLcdButton(bool visible) => _lcd.Visible = visible;

        public void EnableOfflineModeControls()
        {
            foreach (var box in _labelBoxes)
            {
                box.ReadOnly = false;
            }
            // With 41 as the highest stored serial number, the box shows 42.
            _labelBoxes[0].Text = (_db.GetHighestSerialNumber() + 1).ToString();
        }

        private void SetDeviceOperations(bool enabled)
        {
            foreach (var group in _deviceGroups)
            {
                // Groups turn on only when asked and a connected model exists.
                group.Enabled = enabled && _model != null && _model.Connected;
            }
        }

        private void ShowProperty(string property)
        {
            // A lost connection resets the connection controls and locks the device groups before
            // the value is shown.
            if (property == "Connected" && !_model.Connected)
            {
                ChangeConnectivity(true);
                SetDeviceOperations(false);
            }
            if (_bindings.TryGetValue(property, out var show))
            {
                // Reads the property by reflection on the model's runtime type, so the name must
                // match a public property.
                show(_model.GetType().GetProperty(property).GetValue(_model));
            }
        }

        /// <summary>
        /// Fills the label boxes from the production service, unless the operator types them.
        /// </summary>
        private async Task ShowLabelData()
        {
            // In offline mode the operator types the boxes, as EnableOfflineModeControls allows.
            if (!_model.Connected || Settings.Default.OfflineMode)
            {
                return;
            }
            _modulPrinted = _boxPrinted = false;
            var imei = _model.DeviceImei;
            // The HTTP call runs on the thread pool so the window stays responsive.
            var device = await Task.Run(() => DeviceService.GetDevice(imei));
            // Order matches boxNames. On a miss, five nulls clear the boxes.
            var values = device == null ? new string[5] : new[] { device.SerialNo, device.ProductName, device.Module, device.ModuleType, "IP" + device.Ip };
            for (var i = 0; i < values.Length; i++)
            {
                _labelBoxes[i].Text = values[i];
            }
            if (device == null)
            {
                MessageBox.Show("The production service has no label data for IMEI " + imei);
            }
        }

        private static bool Printed(string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                MessageBox.Show(error);
            }
            // Null or empty error text means success.
            return string.IsNullOrEmpty(error);
        }

        private void Export(Func<DateTime, DateTime, IEnumerable<TestRecord>> records, Func<IList<TestRecord>, string, bool> export)
        {
            using (var dialog = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", DefaultExt = "xlsx" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Covers whole days: From at midnight through the last tick of the To day, so
                    // day D to day D+2 spans three full days.
                    export(records(_from.Value.Date, _to.Value.Date.AddDays(1).AddTicks(-1)).ToList(), dialog.FileName);
                }
            }
        }

        private FlowLayoutPanel Group(string text)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, MaximumSize = new Size(760, 0), Location = new Point(6, 18) };
            var group = new GroupBox { Text = text, Width = 770 };
            group.Controls.Add(panel);
            _layout.Controls.Add(group);
            return panel;
        }

        /// <summary>
        /// The Name set here is what ShowOutputs finds controls by.
        /// </summary>
        private static T Add<T>(Control parent, string label, T control) where T : Control
        {
            control.Name = label;
            parent.Controls.Add(new Label { Text = label + ":", AutoSize = true, Margin = new Padding(3, 6, 0, 3) });
            parent.Controls.Add(control);
            return control;
        }

        private static Button AddButton(Control parent, string text, EventHandler click)
        {
            // The button's text doubles as its Name.
            var button = new Button { Text = text, Name = text, AutoSize = true };
            button.Click += click;
            parent.Controls.Add(button);
            return button;
        }

        private void AddChecks(Control parent, string suffix)
        {
            // Yields eight names, Out1 to Out4 then In1 to In4, with the suffix inserted after Out
            // or In.
            foreach (var property in new[] { "Out", "In" }.SelectMany(name => Enumerable.Range(1, 4).Select(n => name + suffix + n)))
            {
                // AutoCheck off, so only the model's values change the check state.
                var box = new CheckBox { Text = property, Name = property, AutoCheck = false, AutoSize = true };
                parent.Controls.Add(box);
                Bind(property, value => box.Checked = (bool)value);
            }
        }

        /// <summary>
        /// A later Bind for the same property replaces the earlier action.
        /// </summary>
        private void Bind(string property, Action<object> show) => _bindings[property] = show;
    }
}
