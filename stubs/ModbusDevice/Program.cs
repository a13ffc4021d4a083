// A stand-in for the meters: a console program that answers as the units of a JSON map.
// Usage: mono ModbusDevice.exe MAP.json [--tcp IP:PORT]... [--rtu /dev/ttyUSB91]
using System;
using System.IO;
using System.Threading;

namespace ModbusDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            MeterSimulator meters = new MeterSimulator(File.ReadAllText(args[0]));
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--tcp")
                {
                    string[] endPoint = args[i + 1].Split(':');
                    meters.ServeTcp(endPoint[0], int.Parse(endPoint[1]));
                }
                else if (args[i] == "--rtu")
                {
                    meters.ServeRtu(args[i + 1]);
                }
            }
            Console.WriteLine("Meters answering; stop with Ctrl+C.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
