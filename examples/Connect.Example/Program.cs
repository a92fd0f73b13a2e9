/*
 * Reads the core config and licence files named by the two arguments, starts the core with a
 * console log appender, prints each device the device service holds, then disposes the core. It
 * returns 2 for wrong usage, 1 when the licence is refused and 0 after listing.
 */
using System;
using System.IO;
using Connect.Core;
using Connect.Tools.Logging;

namespace Connect.Example
{
    /// <summary>Starts the library from a core config and a licence file and lists the devices it created.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: Connect.Example <core config xml> <licence xml>");
                return 2;
            }

            var core = new ConnectCoreBase();
            try
            {
                core.StartBase(File.ReadAllText(args[0]), File.ReadAllText(args[1]), new ConsoleAppender());
            }
            catch (LicenseException ex)
            {
                Console.WriteLine("The licence was refused: " + ex.Message);
                return 1;
            }

            foreach (var device in core.DeviceService.Devices.Values)
            {
                Console.WriteLine(device);
            }
            core.Dispose();
            return 0;
        }

        private class ConsoleAppender : ILogAppender
        {
            public void Append(string level, string loggerName, object message, Exception exception)
            {
                // Debug entries are dropped; every other level is printed with the logger name
                // and, when one is given, the exception's message.
                if (level != "DEBUG")
                    Console.WriteLine(level + " " + loggerName + ": " + message + (exception == null ? "" : " (" + exception.Message + ")"));
            }
        }
    }
}
