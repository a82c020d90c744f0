using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DeviceTesterTool.Helpers;
using Xunit;

namespace DeviceTesterTool.Tests
{
    /// <summary>
    /// The main window as Program makes it, under Xvfb, and the label data it shows.
    /// </summary>
    public class FormTests : IClassFixture<StandIns>
    {
        private readonly StandIns _standIns;

        public FormTests(StandIns standIns)
        {
            _standIns = standIns;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestLogTests.Folder);
        }

        public static MainForm NewForm()
        {
            Application.EnableVisualStyles();
            return new MainForm();
        }

        public static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

        [Fact]
        public void StartsShowingTheModelInTheDisconnectedLayout()
        {
            using (var form = NewForm())
            {
                Assert.Equal("Disconnected", Find(form, "Status").Text);
                Assert.All(new[] { "Port", "Clear SD", "Modem mode", "Connect", "Connect as modem" }, name => Assert.True(Find(form, name).Enabled, name));
                Assert.All(new[] { "Disconnect", "Output test", "Start audio", "Call", "Power test", "Send" }, name => Assert.False(Find(form, name).Enabled, name));
            }
        }

        [Fact]
        public void LabelDataComesFromTheServiceOrTheOperator()
        {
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
                Assert.Equal(("1042", false), (serial.Text, serial.ReadOnly));
            }
        }
    }
}
