// Starts the time-tracking server stand-in (see StandInServer) on 127.0.0.1 and the port given, until Ctrl+C or end of input.
using System;
using System.Threading;

namespace ManicTimeServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("Usage: ManicTimeServer <port>");
                return 1;
            }

            using (var server = new StandInServer(port))
            {
                server.Start();
                Console.WriteLine($"Listening on {server.Url}");

                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                new Thread(() =>
                {
                    while (Console.In.ReadLine() != null)
                    {
                    }
                    stop.Set();
                }) { IsBackground = true }.Start();
                stop.Wait();
            }
            return 0;
        }
    }
}
