using System;
using System.Reflection;

namespace Tests
{
    /// <summary>
    /// RenmeRen writes its logs beside the entry assembly, which a test domain lacks. Running this program with no
    /// arguments in the test domain makes the test assembly its entry assembly, as a caller's program is. Given an
    /// address, it is a caller's program that disposes a LAN client while it waits for a terminal, three times; given
    /// also "tills", two tills wait on the one listener and the first is disposed while the second waits.
    /// </summary>
    public static class TestProgram
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
                return;
            if (args.Length > 1)
            {
                var first = new Telbebex.Pc2Pos.PosClientLan(23391, args[0], "000001");
                var second = new Telbebex.Pc2Pos.PosClientLan(23391, args[0], "000002");
                first.WaitForPos("till-1", 0);
                second.WaitForPos("till-2", 0);
                first.Dispose();
                System.Threading.Thread.Sleep(1000);
                return;
            }
            var client = new Telbebex.Pc2Pos.PosClientLan(23390, args[0], "000001");
            for (var i = 0; i < 3; i++)
            {
                client.WaitForPos(0);
                System.Threading.Thread.Sleep(300);
                client.Dispose();
                System.Threading.Thread.Sleep(300);
            }
        }

        public static void EnsureEntryAssembly()
        {
            if (Assembly.GetEntryAssembly() == null)
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(TestProgram).Assembly.Location);
        }
    }
}
