using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DeviceTesterTool.Helpers;
using Xunit;

namespace DeviceTesterTool.Tests
{
    /// <summary>
    /// The device jobs through DeviceModel, DevicePort and ComPortUtils, against the device stand-in.
    /// </summary>
    public class DeviceTests : IClassFixture<StandIns>
    {
        private readonly StandIns _standIns;

        public DeviceTests(StandIns standIns)
        {
            _standIns = standIns;
        }

        /// <summary>
        /// Made without a context, the model raises PropertyChanged on its own thread, in order.
        /// </summary>
        private static DeviceModel NewModel()
        {
            // This applies only to the calling thread, so it has to happen before the model is
            // made and before the test's first await.
            SynchronizationContext.SetSynchronizationContext(null);
            return new DeviceModel();
        }

        [Fact]
        public async Task ConnectReadsTheDeviceAndItsModem()
        {
            var model = NewModel();

            // The two false flags leave out clearing the SD card and modem mode; the next test
            // turns both on.
            Assert.Null(await model.Connect(new DevicePort(_standIns.Device("--imei 490154203237518")), false, false));

            Assert.Equal(("GSW2", "490154203237518", "2.4.7", "2026-10-05"), (model.Name, model.DeviceImei, model.Firmware, model.FWReleaseDate));
            Assert.Equal(DateTime.Now, DateTime.Parse(model.DeviceTime), TimeSpan.FromMinutes(1));
            Assert.Equal(new[] { "GSW2 2G", "GSW2 LTE" }, model.DeviceTypes);
            Assert.Equal(("GSW2 2G", "LTE", 21, "-71 dBm"), (model.DeviceSubType, model.NetworkType, model.SignalStrength, model.ActualSigStrength));
            Assert.Equal((true, "Connected", "PCB 3.2"), (model.Connected, model.Status, model.Phw));
        }

        [Fact]
        public async Task ConnectWithSdClearAndModemModeLeavesAModem()
        {
            var port = _standIns.Device();
            var model = NewModel();

            Assert.Null(await model.Connect(new DevicePort(port), true, true));
            model.Disconnect();

            Assert.Contains("sd card cleared", _standIns.Errors(port, "sd card cleared"));
            Assert.Equal("ERROR", await model.Connect(new DevicePort(port), false, false));
            Assert.False(model.Connected);
            Assert.Null(await model.ConnectAsModem(new DevicePort(port)));
            Assert.Equal(("Modem", "TRK-MODEM 2.1"), (model.Name, model.Firmware));
        }

        [Fact]
        public async Task ConnectWithoutNetworkLeavesNetworkTypeEmpty()
        {
            var model = NewModel();

            Assert.Null(await model.Connect(new DevicePort(_standIns.Device("--no-network")), false, false));

            // Without network the operator answer carries no access technology, and the model
            // reports an empty string rather than null.
            Assert.Equal("", model.NetworkType);
        }

        [Fact]
        public async Task ConnectAsModemReadsTheModem()
        {
            var model = NewModel();

            Assert.Null(await model.ConnectAsModem(new DevicePort(_standIns.Device("--imei 490154203237518"))));

            Assert.Equal(("Modem", "490154203237518", "TRK-MODEM 2.1"), (model.Name, model.DeviceImei, model.Firmware));
            Assert.Equal((21, "-71 dBm", "LTE", true), (model.SignalStrength, model.ActualSigStrength, model.NetworkType, model.Connected));
            // Assert.Empty fails on null, so this also checks that a modem connection leaves an
            // empty list, not a missing one.
            Assert.Empty(model.DeviceTypes);
        }

        [Fact]
        public async Task ConnectingWhereNothingAnswersTimesOut()
        {
            var port = _standIns.Silent();
            var model = NewModel();

            // Both connect paths report a port that never answers with the same "Timeout" text.
            Assert.Equal("Timeout", await model.Connect(new DevicePort(port), false, false));
            Assert.False(model.Connected);
            Assert.Equal("Timeout", await model.ConnectAsModem(new DevicePort(port)));
        }

        [Fact]
        public async Task OutputTestsLeaveInputsFollowingOutputs()
        {
            var model = NewModel();
            var changes = new List<string>();
            // Each change is recorded as "Name=Value", with the value read by reflection while the
            // event is being raised, so the list shows every intermediate value in the order it
            // was set.
            model.PropertyChanged += (sender, e) => changes.Add(e.PropertyName + "=" + typeof(DeviceModel).GetProperty(e.PropertyName).GetValue(model));
            await model.Connect(new DevicePort(_standIns.Device()), false, false);

            await model.StartOutputTest();
            await model.StartExternalOutputTest();

            // Both sides compare as "True"/"False", because concatenating a bool gives those
            // capitalised words. Only the In* and Out* changes are kept, so Status and other
            // properties don't affect the order.
            Assert.Equal(Steps("").Concat(Steps("Ext")), changes.Where(change => change.StartsWith("In") || change.StartsWith("Out")));
        }

        [Fact]
        public async Task ExternalOutputTestFailsWithoutExternalIo()
        {
            var model = NewModel();
            await model.Connect(new DevicePort(_standIns.Device("--name ZEUS4")), false, false);

            await model.StartExternalOutputTest();

            Assert.Equal(("ERROR", false), (model.Status, model.OutExt1 || model.InExt1));
        }

        [Fact]
        public async Task AudioTestSwitchesTheToneOnAndOff()
        {
            var port = _standIns.Device();
            var model = NewModel();
            await model.Connect(new DevicePort(port), false, false);

            model.StartAudioTest();
            model.StopAudioTest();

            Assert.Equal(new[] { "tone on", "tone off" }, _standIns.Errors(port, "tone off").Where(line => line != null && line.StartsWith("tone")));
        }

        [Fact]
        public async Task CallTestHandsOnTheFarPhonesKeys()
        {
            var model = NewModel();
            var keys = new List<string>();
            await model.Connect(new DevicePort(_standIns.Device()), false, false);

            Assert.Equal("", await model.StartCallTest("*1#0", keys.Add));

            Assert.Equal(new[] { "*", "1", "#", "0" }, keys);
        }

        [Fact]
        public async Task SelfTestsPassUnlessTheDeviceFailsThem()
        {
            var model = NewModel();
            var failing = NewModel();
            await model.Connect(new DevicePort(_standIns.Device("--name 'SOLO KP'")), false, false);
            await failing.Connect(new DevicePort(_standIns.Device("--name 'SOLO KP' --fail pwr,mem,lcd")), false, false);

            Assert.Equal(new[] { true, true, true }, new[] { await model.StartPowerTest(), await model.StartMemTest(), await model.StartLcdTest() });
            Assert.Equal(new[] { false, false, false }, new[] { await failing.StartPowerTest(), await failing.StartMemTest(), await failing.StartLcdTest() });
        }

        [Fact]
        public async Task ConfigurationCommandsSetAndReadSettings()
        {
            var model = NewModel();
            await model.Connect(new DevicePort(_standIns.Device()), false, false);

            Assert.Equal("APN=iot", await model.SendC2fgCommandToDevice("APN=iot"));
            Assert.Equal("APN=iot", await model.SendC2fgCommandToDevice("APN"));
            Assert.Equal("ERROR", await model.SendC2fgCommandToDevice("NOPE"));
            Assert.Equal("PCB 3.2", await model.GetPhw());
            await model.SendC2fgCommandToDevice("PHW=PCB 4.0");
            // PHW is kept in the same settings table as the configuration, so storing it through
            // the configuration command changes what GetPhw reads.
            Assert.Equal("PCB 4.0", await model.GetPhw());
            Assert.Equal("APN=iot\r\nSERVER=localhost:5000\r\nINTERVAL=60\r\nPHW=PCB 4.0", await model.ReadC2fg());
            // C2fg holds the text of the last read, so it equals a fresh read when nothing changed
            // in between.
            Assert.Equal(model.C2fg, await model.ReadC2fg());
        }

        [Fact]
        public async Task RemovingTheDeviceDisconnects()
        {
            var port = _standIns.Device();
            var model = NewModel();
            await model.Connect(new DevicePort(port), false, false);
            model.ActivatePortListener();

            _standIns.Stop(port);

            // Polls for up to 5000 ms, because the listener reports the removal on its own
            // schedule.
            Assert.True(SpinWait.SpinUntil(() => model.Status == "Device removed", 5000));
            Assert.False(model.Connected);
        }

        [Fact]
        public async Task PortUtilsPingPollAndClose()
        {
            var port = _standIns.Device();

            Assert.True(await ComPortUtils.WriteToPortUntilResponse(port, 5000, 3, "AT\r", "OK"));
            // A port where nothing answers gives false once the 2000 ms limit passes, rather than
            // an exception.
            Assert.False(await ComPortUtils.WriteToPortUntilResponse(_standIns.Silent(), 2000, 3, "AT\r", "OK"));
            Assert.True(await ComPortUtils.PollPortUntilAvailable(port, 5000));
            Assert.True(await ComPortUtils.ClosePort(port));
            _standIns.Stop(port);
            Assert.True(await ComPortUtils.PollPortUntilUnAvailable(port, 5000));
        }

        private static IEnumerable<string> Steps(string suffix)
        {
            // For each output n, the expected order is on then off for the output and its input:
            // for suffix "Ext" and n = 1 that is OutExt1=True, InExt1=True, OutExt1=False,
            // InExt1=False, because i < 2 holds only for the first two names.
            return Enumerable.Range(1, 4).SelectMany(n => new[] { "Out", "In", "Out", "In" }.Select((name, i) => name + suffix + n + "=" + (i < 2)));
        }
    }
}
