// Stands in for the serial devices: runs one device stand-in on a link path until Enter (or Ctrl+C).
using System;
using System.Linq;
using System.Threading;

namespace Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var devices = typeof(Device).Assembly.GetTypes().Where(t => !t.IsAbstract && typeof(Device).IsAssignableFrom(t)).ToList();
            var type = args.Length == 2 ? devices.FirstOrDefault(t => string.Equals(t.Name, args[0], StringComparison.OrdinalIgnoreCase)) : null;
            if (type == null)
            {
                Console.Error.WriteLine("usage: mono Devices.exe <device> <link path>; devices: " + string.Join(", ", devices.Select(t => t.Name)));
                return 2;
            }
            using (var device = (Device)Activator.CreateInstance(type, args[1]))
            {
                Console.WriteLine($"{type.Name} answering on {device.Link}; Enter ends");
                if (Console.ReadLine() == null) Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
