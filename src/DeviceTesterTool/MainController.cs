/*
 * Sits between a main window view and a device model, passing connect, disconnect, test and
 * command requests to the model and updating the view's controls from the result. Most device
 * operations return at once while the model reports an operation in progress, so a second request
 * is dropped rather than queued. Connecting disables operations, awaits the model, and then either
 * disconnects and shows the returned error text or enables operations and shows feature rows
 * chosen from the device name. Label printing clears a configured printer's queue, spools ZPL
 * bytes, then polls the queue against a timeout, returning an error string where empty means
 * success.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DeviceTesterTool.Properties;
using Com.SharpZebra.Printing;
using Com.SharpZebra.Commands;

namespace DeviceTesterTool
{
    public class MainController : IMainController
    {
        /// <summary>
        /// Ten thousand milliseconds. Each print method races its queue poll against this delay, so
        /// a job still queued after ten seconds is reported as a printing error.
        /// </summary>
        private const int PRINT_TIMEOUT = 1000 * 10;    //TIMEOUT OF PRINTING
        private IDeviceModel _modelDevice;
        private IMainWindow _mainView;
        private bool _operationsEnabled;
        /// <summary>
        /// The private setter ANDs the value with the model's Connected flag. Assigning true while
        /// the model is not connected therefore stores false.
        /// </summary>
        public bool OperationsEnabled
        {
            get
            {
                return _operationsEnabled;
            }
            private set
            {
                _operationsEnabled = value && _modelDevice.Connected;
            }
        }
        public bool PrintProgress { get; set; }
        
        /// <summary>
        /// The null-conditional access yields null instead of throwing when no model is assigned.
        /// </summary>
        public DevicePort DeviceConnection
        {
            get
            {
                return _modelDevice?.DeviceConnection;
            }
        }

        /// <summary>
        /// Builds its own device model, then puts the view into the disconnected layout before
        /// anything else runs. If the view returns false from ShowModel, the connection options
        /// stay disabled.
        /// </summary>
        public MainController(IMainWindow mainView)
        {
            _mainView = mainView;
            _modelDevice = new DeviceModel();
            Disconnect();
            if (!_mainView.ShowModel(_modelDevice))
            {
                _mainView.EnableConnectionOptions(false);
            }
        }

        /// <summary>
        /// The model's Connect result is read as an error message: null means success, and any
        /// other string is shown after disconnecting.
        /// </summary>
        public async Task Connect(string connPort, bool clearSd, bool modemMode)
        {
            if (_modelDevice.OperationInProgress) return;
            if (string.IsNullOrEmpty(connPort))
            {
                MessageBox.Show(Resources.ErrorNoPortsFound);
                return;
            }
            try
            {
                // Operations are switched off before the await so nothing else can act on the
                // device while the connection is pending.
                OperationsEnabled = false;
                _mainView.DisableDeviceOperations("Connecting");
                string connectionResult = await _modelDevice.Connect(new DevicePort(connPort), clearSd, modemMode);
                if (connectionResult != null)
                {
                    Disconnect();
                    MessageBox.Show(connectionResult);
                }
                else
                {
                    OperationsEnabled = true;
                    _mainView.EnableDeviceOperations();
                    // ChangeConnectivity receives the negation of Connected, so a successful
                    // connection passes false. Disconnect passes true, which selects the
                    // disconnected layout.
                    _mainView.ChangeConnectivity(!_modelDevice.Connected);
                    // Feature rows, outputs and the LCD button are picked by substring checks on
                    // the device name. Unlike Disconnect, this branch calls Contains without a
                    // null check on Name.
                    _mainView.ShowExternalTestRows(_modelDevice.Name.Contains("GSW2"));
                    _mainView.ShowOutputs(_modelDevice.Name.Contains("ZEUS4"));
                    _mainView.ShowLcdButton(_modelDevice.Name.Contains("SOLO KP"));
                    if (Settings.Default.OfflineMode)
                    {
                        _mainView.EnableOfflineModeControls();
                    }
                }
                // Runs after either branch but acts only on a live connection with no network
                // type. Answering No drops the connection; answering Yes keeps it.
                if (_modelDevice.Connected && string.IsNullOrEmpty(_modelDevice.NetworkType) && MessageBox.Show(Resources.WarningCannotDetermineModulTypeQ, Resources.Warning, MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Any exception is shown as its message and followed by a disconnect. Disconnect
                // itself does nothing while the model still reports an operation in progress.
                MessageBox.Show(ex.Message);
                Disconnect();
            }
        }
        /// <summary>
        /// Same flow as Connect, including the post-connect view setup and the network-type prompt;
        /// only the model call differs.
        /// </summary>
        public async Task ConnectAsModem(string connPort)
        {
            if (_modelDevice.OperationInProgress) return;
            if (string.IsNullOrEmpty(connPort))
            {
                MessageBox.Show(Resources.ErrorNoPortsFound);
                return;
            }
            try
            {
                OperationsEnabled = false;
                _mainView.DisableDeviceOperations("Connecting");
                string connectionResult = await _modelDevice.ConnectAsModem(new DevicePort(connPort));
                if (connectionResult != null)
                {
                    Disconnect();
                    MessageBox.Show(connectionResult);
                }
                else
                {
                    OperationsEnabled = true;
                    _mainView.EnableDeviceOperations();
                    _mainView.ChangeConnectivity(!_modelDevice.Connected);
                    _mainView.ShowExternalTestRows(_modelDevice.Name.Contains("GSW2"));
                    _mainView.ShowOutputs(_modelDevice.Name.Contains("ZEUS4"));
                    _mainView.ShowLcdButton(_modelDevice.Name.Contains("SOLO KP"));
                    if (Settings.Default.OfflineMode)
                    {
                        _mainView.EnableOfflineModeControls();
                    }
                }
                if (_modelDevice.Connected && string.IsNullOrEmpty(_modelDevice.NetworkType) && MessageBox.Show(Resources.WarningCannotDetermineModulTypeQ, Resources.Warning, MessageBoxButtons.YesNo) == DialogResult.No)
                {
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Disconnect();
            }
        }
        /// <summary>
        /// Returns early while an operation runs, so the connection is not torn down mid-operation.
        /// Otherwise it disconnects the model, clears OperationsEnabled and restores the
        /// disconnected layout.
        /// </summary>
        public void Disconnect()
        {
            if (_modelDevice.OperationInProgress) return;
            _modelDevice.Disconnect();
            OperationsEnabled = false;
            _mainView.ChangeConnectivity(true);
            _mainView.EnableDeviceOperations();
            // The IsNullOrEmpty check comes first so Contains is never called on a null name.
            _mainView.ShowExternalTestRows(!string.IsNullOrEmpty(_modelDevice.Name) && _modelDevice.Name.Contains("GSW2"));
        }
        public void StartOutputTest()
        {
            if (!_modelDevice.OperationInProgress)
            {
                _modelDevice.StartOutputTest();
            }
        }
        public void StartExternalOutputTest()
        {
            if (!_modelDevice.OperationInProgress)
            {
                _modelDevice.StartExternalOutputTest();
            }
        }
        public void StartAudioTest()
        {
            if (!_modelDevice.OperationInProgress)
            {
                _modelDevice.StartAudioTest();
            }
        }

        /// <summary>
        /// Has no in-progress guard, so the request reaches the model even while an operation is
        /// running.
        /// </summary>
        public void StopAudioTest()
        {
            _modelDevice.StopAudioTest();
        }
        /// <summary>
        /// Call-mode controls stay enabled for the whole test. Each piece of data the model reports
        /// through the callback is passed to the view's phone-key signal. An empty error string
        /// counts as success, and the keypad is cleared afterwards either way.
        /// </summary>
        public async Task StartCallTest(string phoneNumber)
        {
            if (_modelDevice.OperationInProgress || string.IsNullOrEmpty(phoneNumber)) return;
            _mainView.EnableCallModeControls(true);
            string errors = await _modelDevice.StartCallTest(phoneNumber, data => { _mainView.SignalPhoneKeyButton(data); });
            if (!string.IsNullOrEmpty(errors))
            {
                MessageBox.Show(errors);
            }
            _mainView.ClearKeyPadControl();
            _mainView.EnableCallModeControls(false);
        }
        /// <summary>
        /// The model's boolean result decides which message box appears. The power-mode controls
        /// stay enabled only while the await is pending.
        /// </summary>
        public async Task StartPowerTest()
        {
            bool testSuccessful = false;

            if (_modelDevice.OperationInProgress) return;
            _mainView.EnablePowerModeControls(true);
    
            if (await _modelDevice.StartPowerTest())
            {
                testSuccessful = true;
            }
            else
            {
                testSuccessful = false;
            }
            _mainView.EnablePowerModeControls(false);

            if(testSuccessful == false)
            {
                MessageBox.Show("Power test fail");
            }
            else
            {
                MessageBox.Show("Power test success");
            }
        }

        /// <summary>
        /// Reuses the power-mode controls as its busy indicator for the memory test.
        /// </summary>
        public async Task StartMemTest()
        {
            bool testSuccessful = false;

            if (_modelDevice.OperationInProgress) return;
            _mainView.EnablePowerModeControls(true);

            if (await _modelDevice.StartMemTest())
            {
                testSuccessful = true;
            }
            else
            {
                testSuccessful = false;
            }
            _mainView.EnablePowerModeControls(false);

            if (testSuccessful == false)
            {
                MessageBox.Show("Mem test fail");
            }
            else
            {
                MessageBox.Show("Mem test success");

            }
        }
        /// <summary>
        /// Sends the command, then reads the device again through GetPhw and discards that result,
        /// returning only the command's answer. While busy it returns an empty string, which
        /// callers cannot tell apart from an empty answer.
        /// </summary>
        public async Task<string> SendC2fgCommandToDevice(string command)
        {
            string answer;

            if (_modelDevice.OperationInProgress) return "";

            answer = await _modelDevice.SendC2fgCommandToDevice(command);
            await _modelDevice.GetPhw();

            return answer;
        }

        public async Task<string> GetPhw()
        {
            if (_modelDevice.OperationInProgress) return "";

            return await _modelDevice.GetPhw();
        }

        /// <summary>
        /// Reuses the power-mode controls as its busy indicator for the LCD test.
        /// </summary>
        public async Task StartLcdTest()
        {
            bool testSuccessful = false;
            if (_modelDevice.OperationInProgress) return;
            _mainView.EnablePowerModeControls(true);
            if (await _modelDevice.StartLcdTest())
            {
                testSuccessful = true;
            }
            else
            {
                testSuccessful = false;
            }
            _mainView.EnablePowerModeControls(false);
            if (testSuccessful == false)
            {
                MessageBox.Show("LCD TEST ERROR");
            }
            else
            {
                MessageBox.Show("LCD TEST DONE");
            }
        }
        /// <summary>
        /// The counter starts at 1 so the loop checks the queue at least once. It then polls once a
        /// second until the queue count drops to zero or below. The loop has no limit of its own;
        /// callers cap the wait with PRINT_TIMEOUT.
        /// </summary>
        private async Task PollQueue(string printer)
        {
            var pq = 1;
            while (pq > 0)
            {
                pq = PrinterUtils.CheckPrinterQueue(printer);
                await Task.Delay(1000);
            }
        }
        
        /// <summary>
        /// Spooling runs on a thread-pool task. The closure sets err, which stays empty on success.
        /// PrintProgress is true from the start of the job until the finally block.
        /// </summary>
        public async Task<string> PrintModulLabel(string modul, string sn, string imei, int copies)
        {
            var printer = Settings.Default.Printer1;
            var err = "";
            await Task.Run(async () =>
            {
                PrintProgress = true;
                try
                {
                    
                    // Clearing the queue first means the following poll waits only for this
                    // label's job.
                    PrinterUtils.ClearPrinterQueue(printer);
                    var pSettings = new PrinterSettings { PrinterName = printer };
                    var buffer    = new List<byte>();
                    buffer.AddRange(ZPLCommands.DeviceLabelSmallWrite(0, modul, sn, imei, true, (int)Settings.Default.YOffsetModul));
                    buffer.AddRange(ZPLCommands.PrintBuffer(copies));
                    var printService = new SpoolPrinter(pSettings);
                    printService.Print(buffer.ToArray());
                    
                    var t = PollQueue(printer);
                    // WhenAny returns whichever task finishes first. If that is not the poll task,
                    // the ten-second delay won with jobs still queued, and the label is reported
                    // as failed.
                    if (await Task.WhenAny(t, Task.Delay(PRINT_TIMEOUT)) != t)
                    {
                        err = Resources.ErrorPrintingLabel;
                    }
                }
                catch(Exception exc)
                {
                    err = exc.Message;
                }
                finally
                {
                    PrintProgress = false;
                    // Clearing the queue again removes any job that outlived the timeout, so the
                    // next print starts from an empty queue.
                    PrinterUtils.ClearPrinterQueue(printer);
                }
            });
            return err;
        }
        /// <summary>
        /// Follows the same clear, spool, poll and clear sequence as the module label, but sends a
        /// large label to the second configured printer with the box Y offset.
        /// </summary>
        public async Task<string> PrintBoxLabel(string product, string sn, string imei, string network, string ipMark, int copies)
        {
            var printer = Settings.Default.Printer2;
            var err = "";
            await Task.Run(async () =>
            {
                PrintProgress = true;
                try
                {
                    PrinterUtils.ClearPrinterQueue(printer);
                    var pSettings = new PrinterSettings { PrinterName = printer };
                    var printService = new SpoolPrinter(pSettings);
                    var buffer = new List<byte>();
                    buffer.AddRange(ZPLCommands.DeviceLabelBigWrite(product, sn, imei, network, ipMark, false, (int)Settings.Default.YOffsetBox));
                    buffer.AddRange(ZPLCommands.PrintBuffer(copies));
                    printService.Print(buffer.ToArray());
                    
                    var t = PollQueue(printer);
                    if (await Task.WhenAny(t, Task.Delay(PRINT_TIMEOUT)) != t)
                    {
                        err = Resources.ErrorPrintingLabel;
                    }
                }
                catch (Exception exc)
                {
                    err = exc.Message;
                }
                finally
                {
                    PrintProgress = false;
                    PrinterUtils.ClearPrinterQueue(printer);
                }
            });
            return err;
        }
        
        public async Task<string> PrintSerialLabel(string modul, string sn)
        {
            var err = "";

            var printer = Settings.Default.Printer1;
            // Base position 14,6 shifted by the configured offsets. For example, an XOffset of 3
            // and a YOffset of -2 give 17,4.
            var xPos    = 14;
            var yPos    = 6;

            xPos += (int)Settings.Default.XOffset;
            yPos += (int)Settings.Default.YOffset;

            // Unlike the other print methods, this one does not set PrintProgress.
            await Task.Run(async () =>
            {
                try
                {
                    PrinterUtils.ClearPrinterQueue(printer);
                    var pSettings = new PrinterSettings { PrinterName = printer };

                    var buffer = new List<byte>();
                    // Trailing whitespace is trimmed from the module text. The timestamp is the
                    // current UTC time to the minute, formatted as year-month-day, then T,
                    // hour:minute and Z.
                    buffer.AddRange(ZPLCommands.DeviceLabelSerialWrite(
                        modul.TrimEnd(), 
                        sn, 
                        DateTime.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'"), 
                        xPos, 
                        yPos));
                    buffer.AddRange(ZPLCommands.PrintBuffer(1));

                    var printService = new SpoolPrinter(pSettings);
                    printService.Print(buffer.ToArray());

                    Task t = PollQueue(printer);
                    if (await Task.WhenAny(t, Task.Delay(PRINT_TIMEOUT)) != t)
                    {
                        // A timeout yields the literal text "error" instead of the resource
                        // message used by the other print methods.
                        err = "error";
                    }
                }
                catch (Exception exc)
                {
                    err = exc.Message;
                }
                finally
                {
                    PrinterUtils.ClearPrinterQueue(printer);
                }
            });
            return err;
        }

        /// <summary>
        /// Returns an empty string while another operation is in progress; otherwise it returns
        /// whatever the model reads.
        /// </summary>
        public async Task<string> ReadC2fg()
        {
            if (_modelDevice.OperationInProgress) return "";

            return await _modelDevice.ReadC2fg();
        }
    }
}
