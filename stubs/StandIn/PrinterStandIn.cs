// Stand-in for the two Zebra label printers. Twice a second it takes each job, oldest first, out of
// every printer's spool queue (zebra-spool/<printer> under the temp folder) and appends its bytes to
// zebra-spool/<printer>.zpl: the labels that printer printed.
using System.IO;
using System.Linq;
using System.Threading;

namespace StandIn
{
    internal static class PrinterStandIn
    {
        public static void Run()
        {
            var spool = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zebra-spool")).FullName;
            while (true)
            {
                foreach (var job in Directory.GetDirectories(spool).SelectMany(queue => Directory.GetFiles(queue, "*.job").OrderBy(file => file)))
                {
                    try
                    {
                        var label = File.ReadAllBytes(job);
                        using (var printed = new FileStream(Path.GetDirectoryName(job) + ".zpl", FileMode.Append))
                        {
                            printed.Write(label, 0, label.Length);
                        }
                        File.Delete(job);
                    }
                    catch (IOException)
                    {
                        // The tester cleared the queue meanwhile.
                    }
                }
                Thread.Sleep(500);
            }
        }
    }
}
