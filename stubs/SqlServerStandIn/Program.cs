// A stand-in for Microsoft SQL Server, used by the tests and the example of 001_WelroTraBusinessLayer.
// It is not SQL Server: see TdsServer.cs. Start: mono SqlServerStandIn.exe <port> [schema.sql]
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <port> [schema.sql]");
                return 2;
            }
            string schema = args.Length > 1 ? args[1] : TdsServer.FindSchema(AppDomain.CurrentDomain.BaseDirectory);
            new TdsServer(port, schema).Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, schema {1}", port, schema);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
