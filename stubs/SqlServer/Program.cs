// Starts the SQL Server stand-in: SqlServerStandIn.exe PORT. It stops at Enter; started with no
// input (in the background), it runs until it is ended.
namespace SqlServerStandIn
{
    using System;
    using System.Globalization;
    using System.Threading;

    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new TdsServer(int.Parse(args[0], CultureInfo.InvariantCulture)))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1,{0}", server.Port);
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
