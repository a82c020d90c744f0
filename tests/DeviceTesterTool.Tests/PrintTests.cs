using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DeviceTesterTool.Properties;
using Xunit;

namespace DeviceTesterTool.Tests
{
    /// <summary>
    /// The labels, through MainController with the real MainForm as its view, on the printer stand-in.
    /// </summary>
    public class PrintTests : IClassFixture<StandIns>
    {
        private readonly MainController _controller;

        public PrintTests(StandIns standIns)
        {
            standIns.Start("printer", "mono", StandIns.Exe + " printer");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestLogTests.Folder);
            _controller = new MainController(FormTests.NewForm());
        }

        [Fact]
        public async Task ModuleLabelPrintsAtTheModuleOffset()
        {
            // With a module offset of 40 the three text fields sit at y = 40, 40 + 40 = 80 and 40
            // + 75 = 115.
            Settings.Default.YOffsetModul = 40;

            var label = await Printed("ZebraSmall", () => _controller.PrintModulLabel("GSW2 modul LTE", "100234", "356938035643809", 2));

            // Two copies still form one label with one ^XA; the count goes in ^PQ2.
            Assert.Single(Regex.Matches(label, @"\^XA"));
            Assert.Contains("^FO0,40^A0N,30,30^FDGSW2 modul LTE^FS\n^FO0,80^A0N,25,25^FDSN: 100234^FS\n^FO0,115^A0N,25,25^FDIMEI: 356938035643809^FS", label);
            Assert.Contains("^BCN,50,Y,N,N^FD356938035643809^FS\n^PQ2\n^XZ", label);
        }

        [Fact]
        public async Task BoxLabelPrintsOnThePrinterForBoxes()
        {
            var label = await Printed("ZebraBig", () => _controller.PrintBoxLabel("GSW2 Fleet Box", "100234", "356938035643809", "LTE", "IP67", 1));

            Assert.Matches("GSW2 Fleet Box.*\n.*SN: 100234.*\n.*IMEI: 356938035643809.*\n.*LTE.*\n.*IP67.*\n\\^PQ1", label);
        }

        [Fact]
        public async Task SerialLabelPrintsAtTheOffsetsFromItsBasePosition()
        {
            Settings.Default.XOffset = 3;
            Settings.Default.YOffset = -2;

            var label = await Printed("ZebraSmall", () => _controller.PrintSerialLabel("GSW2 modul  ", "100234"));

            // XOffset 3 and YOffset -2 move the first field to 17,4, so the base position is 14,6.
            // The next fields sit 25 lower each time (29, 54), and the trailing spaces in the
            // module name are trimmed off.
            Assert.Contains("^FO17,4^A0N,20,20^FDGSW2 modul^FS\n^FO17,29^A0N,20,20^FDSN: 100234^FS\n^FO17,54^A0N,20,20^FD" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'"), label);
            Assert.Matches(@"T\d\d:\d\dZ\^FS\n\^PQ1", label);
        }

        private static async Task<string> Printed(string printer, Func<Task<string>> print)
        {
            var printed = Path.Combine(Path.GetTempPath(), "zebra-spool", printer + ".zpl");
            // Deleting a file that isn't there does not throw, so this also works for the first
            // label a printer gets.
            File.Delete(printed);
            Assert.Equal("", await print());
            return File.ReadAllText(printed);
        }
    }
}
