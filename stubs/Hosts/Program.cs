// Console entry of the stand-ins for the client's outside parties:
// dotnet run --project stubs/Hosts -- hosts.json [--state DIR] [--driver-port N]
using System;
using System.Threading;

namespace Hosts
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string config = null;
            string state = null;
            var driverPort = VpnDriverDaemon.DefaultPort;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--state" && i + 1 < args.Length)
                {
                    state = args[++i];
                }
                else if (args[i] == "--driver-port" && i + 1 < args.Length && int.TryParse(args[i + 1], out driverPort))
                {
                    i++;
                }
                else if (config == null && !args[i].StartsWith("--", StringComparison.Ordinal))
                {
                    config = args[i];
                }
                else
                {
                    config = null;
                    break;
                }
            }
            if (config == null)
            {
                Console.Error.WriteLine("Usage: Hosts <hosts.json> [--state DIR] [--driver-port N]");
                return 2;
            }
            using var standIns = StandIns.Start(config, state, false, driverPort);
            Console.Write(standIns.RunCommand("ports") + standIns.RunCommand("urls"));
            Console.WriteLine("Type 'help' for the console lines, 'quit' to stop.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit" || line.Trim() == "exit")
                {
                    return 0;
                }
                Console.Write(standIns.RunCommand(line));
            }
            Console.WriteLine("Console closed; running until stopped.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
