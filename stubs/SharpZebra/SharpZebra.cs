// Stand-in for the SharpZebra library and the Windows print spooler, which these machines lack.
// Holds only the members DeviceTesterTool calls. A printer's spool queue is a folder under the temp
// folder (zebra-spool/<printer>); each print job is one .job file in it, and `StandIn.exe printer`
// plays the printer that takes the jobs out.
using System;
using System.IO;
using System.Text;

namespace Com.SharpZebra.Printing
{
    public class PrinterSettings
    {
        public string PrinterName { get; set; }
    }

    public class SpoolPrinter
    {
        private readonly PrinterSettings _settings;

        public SpoolPrinter(PrinterSettings settings)
        {
            _settings = settings;
        }

        public void Print(byte[] data)
        {
            var queue = PrinterUtils.QueueFolder(_settings.PrinterName);
            Directory.CreateDirectory(queue);
            // Written under another name first, so the printer never takes a half-written job.
            var job = Path.Combine(queue, DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(job + ".tmp", data);
            File.Move(job + ".tmp", job + ".job");
        }
    }

    public static class PrinterUtils
    {
        public static string QueueFolder(string printer)
        {
            return Path.Combine(Path.GetTempPath(), "zebra-spool", printer);
        }

        /// <summary>
        /// The number of jobs waiting in the printer's queue.
        /// </summary>
        public static int CheckPrinterQueue(string printer)
        {
            var queue = QueueFolder(printer);
            return Directory.Exists(queue) ? Directory.GetFiles(queue, "*.job").Length : 0;
        }

        public static void ClearPrinterQueue(string printer)
        {
            var queue = QueueFolder(printer);
            if (Directory.Exists(queue))
            {
                foreach (var job in Directory.GetFiles(queue, "*.job"))
                {
                    File.Delete(job);
                }
            }
        }
    }
}

namespace Com.SharpZebra.Commands
{
    /// <summary>
    /// Label commands in ZPL. A label starts with ^XA and ^CI28 (UTF-8); PrintBuffer ends it.
    /// </summary>
    public static class ZPLCommands
    {
        public static byte[] DeviceLabelSmallWrite(int left, string modul, string sn, string imei, bool barcode, int top)
        {
            var zpl = Start() + Field(left, top, 30, modul) + Field(left, top + 40, 25, "SN: " + sn) + Field(left, top + 75, 25, "IMEI: " + imei);
            if (barcode)
            {
                zpl += string.Format("^FO{0},{1}^BY2^BCN,50,Y,N,N^FD{2}^FS\n", left, top + 110, imei);
            }
            return Encoding.UTF8.GetBytes(zpl);
        }

        public static byte[] DeviceLabelBigWrite(string product, string sn, string imei, string network, string ipMark, bool barcode, int top)
        {
            var zpl = Start() + Field(20, top + 20, 40, product) + Field(20, top + 80, 30, "SN: " + sn) + Field(20, top + 125, 30, "IMEI: " + imei)
                + Field(20, top + 170, 30, network) + Field(20, top + 215, 30, ipMark);
            if (barcode)
            {
                zpl += string.Format("^FO20,{0}^BY2^BCN,60,Y,N,N^FD{1}^FS\n", top + 260, imei);
            }
            return Encoding.UTF8.GetBytes(zpl);
        }

        public static byte[] DeviceLabelSerialWrite(string modul, string sn, string date, int x, int y)
        {
            return Encoding.UTF8.GetBytes(Start() + Field(x, y, 20, modul) + Field(x, y + 25, 20, "SN: " + sn) + Field(x, y + 50, 20, date));
        }

        public static byte[] PrintBuffer(int copies)
        {
            return Encoding.UTF8.GetBytes(string.Format("^PQ{0}\n^XZ\n", copies));
        }

        private static string Start()
        {
            return "^XA\n^CI28\n";
        }

        private static string Field(int x, int y, int height, string text)
        {
            return string.Format("^FO{0},{1}^A0N,{2},{2}^FD{3}^FS\n", x, y, height, text);
        }
    }
}
