// A stand-in for the card terminal (a device), not the real thing: see PosTerminal.cs.
// Start: mono PosTerminalStandIn.exe <ip> <port> <card number> <terminal id> [response code] [paid amount]
using System;

namespace PosTerminalStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 4 || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: mono PosTerminalStandIn.exe <ip> <port> <card number> <terminal id> [response code] [paid amount]");
                return 2;
            }
            var terminal = new PosTerminal(args[0], port, args[2], args[3]) { Trace = Console.WriteLine };
            if (args.Length > 4)
            {
                terminal.ResponseCode = args[4];
            }
            if (args.Length > 5)
            {
                terminal.PaidAmount = args[5];
            }
            terminal.Run();
            return terminal.Error == null && terminal.ResultReply == 0x06 ? 0 : 1;
        }
    }
}
