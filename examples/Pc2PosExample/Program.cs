// One whole LAN sale of 002_TelbebexPc2Pos against the card terminal stand-in (stubs/PosTerminalStandIn).
// PosClientLan listens only on an address the machine lists for itself, so run it in a private network
// namespace, where that address is 127.0.0.1:
//   unshare -n sh -c 'ip link set lo up && MONO_IOMAP=all mono examples/Pc2PosExample/bin/Debug/net48/Pc2PosExample.exe'
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Infrastructure;
using PosTerminalStandIn;
using Telbebex.Pc2Pos;
using Telbebex.Pc2Pos.Infrastructure;

namespace Pc2PosExample
{
    public static class Program
    {
        public static int Main()
        {
            var ip = Dns.Resolve(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            const int port = 4455;
            // swiped gates sending the amount; ended is set by the error event or by the result
            // event, so one wait covers both outcomes.
            var swiped = new ManualResetEvent(false);
            var ended = new ManualResetEvent(false);
            var ok = false;

            var client = new PosClientLan(port, ip, "000001") { Language = ClientLanguage.English };
            client.CardSwiped += (sender, e) =>
            {
                Console.WriteLine("PC: card swiped: {0}, terminal {1}", e.CardNumber.GetMasked(), e.TerminalId);
                swiped.Set();
            };
            client.ErrorReceived += (sender, e) =>
            {
                Console.WriteLine("PC: error {0}: {1}", e.ErrorCode, e.ErrorDescription);
                ended.Set();
            };
            client.PosResultReceived += (sender, e) =>
            {
                Console.WriteLine("PC: result received: {0} {1} ({2}), paid {3}, trace {4}, serial {5}, card {6}, {7}",
                    e.IsSuccessful ? "paid" : "not paid", e.ResponseCode, e.ResponseDescription, e.PaidAmount, e.TraceNumber, e.SerialId, e.ReturnPAN.GetMasked(), e.TxnDate);
                ok = e.IsSuccessful;
                ended.Set();
            };

            Console.WriteLine("PC: waiting for the terminal on {0}:{1}", ip, port);
            client.WaitForPos(30);
            var terminal = new PosTerminal(ip, port, "6037991234567890", "12345678") { Trace = Console.WriteLine };
            terminal.Start();

            // If no swipe arrives within 10 seconds, the run returns 1 without sending an amount.
            if (!swiped.WaitOne(10000))
            {
                Console.WriteLine("PC: no card swiped");
                return 1;
            }
            var receipt = new List<PrintItemResult> { new PrintItemResult { Item = "Shop", Value = "Example" } };
            Console.WriteLine("PC: amount sent: {0}", client.SendAmount(new List<string> { "15000" }, "000001", receipt, 30) ? "15000" : "refused");

            // Because of &&, the terminal thread is only waited on (up to 5 s) when an error or
            // result event came within 10 s.
            var finished = ended.WaitOne(10000) && terminal.Wait(5000);
            Console.WriteLine(finished && ok ? "Sale complete." : "Sale not complete.");
            // Only a finished sale with a successful result gives 0; an error event, an
            // unsuccessful result or a timeout gives 1.
            return finished && ok ? 0 : 1;
        }
    }
}
