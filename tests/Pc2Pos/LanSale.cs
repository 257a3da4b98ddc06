using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PosTerminalStandIn;
using Telbebex.Pc2Pos;
using Telbebex.Pc2Pos.Infrastructure;
using Xunit;

namespace Tests.Pc2Pos
{
    /// <summary>
    /// One LAN sale for a test: a PosClientLan on a fresh port of the address the machine lists for
    /// itself (127.0.0.1 inside the test's network namespace), the terminal stand-in, and what the
    /// client's events brought, with bounded waits.
    /// </summary>
    internal sealed class LanSale : IDisposable
    {
        private static int _nextPort = 23400;

        public static readonly string Ip = Dns.Resolve(Dns.GetHostName()).AddressList
            .First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();

        public readonly int Port = Interlocked.Increment(ref _nextPort);
        public readonly ManualResetEvent Swiped = new ManualResetEvent(false);
        public readonly ManualResetEvent Ended = new ManualResetEvent(false);
        public PosClientLan Client;
        public PosTerminal Terminal;
        public CardSwipedEventArgs Card;
        public PosResultEventArgs Result;
        public ErrorReceivedEventArgs Error;
        public object ErrorSender;

        public LanSale(string cardNumber = "6037991234567890", bool withClient = true)
        {
            TestProgram.EnsureEntryAssembly();
            if (withClient)
            {
                Client = new PosClientLan(Port, Ip, "000001");
                Client.CardSwiped += OnSwiped;
                Client.ErrorReceived += OnError;
                Client.PosResultReceived += OnResult;
            }
            Terminal = new PosTerminal(Ip, Port, cardNumber, "12345678") { WaitMilliseconds = 1500 };
        }

        public void OnSwiped(IPCPOS sender, CardSwipedEventArgs e)
        {
            Card = e;
            Swiped.Set();
        }

        public void OnResult(IPCPOS sender, PosResultEventArgs e)
        {
            Result = e;
            Ended.Set();
        }

        public void OnError(IPCPOS sender, ErrorReceivedEventArgs e)
        {
            if (Error == null)
            {
                Error = e;
                ErrorSender = sender;
            }
            Ended.Set();
        }

        /// <summary>The terminal connects and swipes; the client must report it.</summary>
        public void Swipe()
        {
            Terminal.Start();
            Assert.True(Swiped.WaitOne(5000), "no CardSwiped");
        }

        /// <summary>Waits for the client's result or error and for the terminal's EOT.</summary>
        public void End()
        {
            Assert.True(Ended.WaitOne(10000), "no result or error");
            Assert.True(Terminal.Wait(5000), "terminal still running");
        }

        public void Dispose()
        {
            if (Client != null)
            {
                Client.Dispose();
            }
        }
    }
}
