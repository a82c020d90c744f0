// The stand-ins for the hosts these machines lack; README.md names each.
using System;
using System.Linq;

namespace StandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "device":
                    new DeviceStandIn(args.Skip(1).ToArray()).Run();
                    return 0;
                case "service":
                    ServiceStandIn.Run(args[1], args[2]);
                    return 0;
                case "printer":
                    PrinterStandIn.Run();
                    return 0;
            }
            Console.Error.WriteLine("usage: StandIn.exe device [--name GSW2] [--imei <15 digits>] [--no-network] [--fail pwr,mem,lcd] | service <url prefix> <devices.json> | printer");
            return 2;
        }
    }
}
