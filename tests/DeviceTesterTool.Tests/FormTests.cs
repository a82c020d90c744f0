using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Com.SharpZebra.Printing;
using DeviceTesterTool.Helpers;
using DeviceTesterTool.Properties;
using Xunit;

namespace DeviceTesterTool.Tests
{
    /// <summary>
    /// The main window as Program makes it, under Xvfb, the label data it shows, and labels that no
    /// printer takes.
    /// </summary>
    public class FormTests : IClassFixture<StandIns>
    {
        private readonly StandIns _standIns;

        public FormTests(StandIns standIns)
        {
            _standIns = standIns;
            // The constructor runs before each test, so this folder is set before any form or
            // DBhelper in the test is made.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestLogTests.Folder);
        }

        /// <summary>
        /// Leaves the test's own synchronization context in place, where its awaits go on.
        /// </summary>
        public static MainForm NewForm()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Application.EnableVisualStyles();
            return new MainForm();
        }

        /// <summary>
        /// Searches nested containers too, and Single throws when no control or more than one
        /// control has the name, so a renamed or duplicated control fails the test.
        /// </summary>
        public static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

        [Fact]
        public void StartsShowingTheModelInTheDisconnectedLayout()
        {
            using (var form = NewForm())
            {
                Assert.Equal("Disconnected", Find(form, "Status").Text);
                // The control's name is the assertion message, so a failure says which control was
                // in the wrong state.
                Assert.All(new[] { "Port", "Clear SD", "Modem mode", "Connect", "Connect as modem" }, name => Assert.True(Find(form, name).Enabled, name));
                Assert.All(new[] { "Disconnect", "Output test", "Start audio", "Call", "Power test", "Send" }, name => Assert.False(Find(form, name).Enabled, name));
            }
        }

        [Fact]
        public async Task ConnectingEnablesOperations()
        {
            var controller = new MainController(NewForm());

            // Here Connect takes the port name and the two flags, and the controller builds the
            // model and port from them.
            await controller.Connect(_standIns.Device(), false, false);
            Assert.True(controller.OperationsEnabled);
            controller.Disconnect();
            Assert.False(controller.OperationsEnabled);
            await controller.ConnectAsModem(_standIns.Device());
            Assert.True(controller.OperationsEnabled);
            controller.Disconnect();
        }

        [Fact]
        public async Task LabelsTimeOutWhenNoPrinterTakesThem()
        {
            var controller = new MainController(NewForm());

            Assert.Equal(Resources.ErrorPrintingLabel, await controller.PrintModulLabel("GSW2 modul LTE", "100234", "356938035643809", 1));
            // No job is left in the queue afterwards, so a label that times out does not print
            // later when a printer appears.
            Assert.Equal(0, PrinterUtils.CheckPrinterQueue("ZebraSmall"));
            // The serial label reports the same failure as the plain text "error", not the
            // resource text.
            Assert.Equal("error", await controller.PrintSerialLabel("GSW2 modul", "100234"));
        }

        [Fact]
        public void LabelDataComesFromTheServiceOrTheOperator()
        {
            // Serves devices.json from the test output folder on the URL that is ServiceUrl's
            // default.
            _standIns.Start("service", "mono", StandIns.Exe + " service http://localhost:5080/ " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.json"));
            Assert.True(SpinWait.SpinUntil(() => DeviceService.GetDevice("356938035643809") != null, 10000));

            var device = DeviceService.GetDevice("490154203237518");
            Assert.Equal(("100235", "ZEUS4 Asset Tracker", "ZEUS4 modul 2G", "ZEUS4", 54), (device.SerialNo, device.ProductName, device.Module, device.TypeName, device.Ip));
            Assert.Null(DeviceService.GetDevice("111111111111111"));

            new DBhelper().CreateRecord("GSW2", "2.4.7", "111", "1041", DateTime.Now.Ticks, "ana", "Test", "", false);
            using (var form = NewForm())
            {
                form.EnableOfflineModeControls();

                var serial = (TextBox)Find(form, "Serial no");
                // The offline layout shows 1042, one past the 1041 in the record just stored, and
                // leaves the field editable.
                Assert.Equal(("1042", false), (serial.Text, serial.ReadOnly));
            }
        }
    }
}
