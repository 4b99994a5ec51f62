// Stand-in for SQL Server (not SQL Server): see SqlServer.cs and the README.
using System;
using System.Globalization;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>
        /// SqlServerStandIn.exe --port N [--version 15.0.2000] --login NAME:PASSWORD[:sysadmin] ...
        /// </summary>
        public static int Main(string[] args)
        {
            var port = 1433;
            var version = new Version(15, 0, 2000);
            var catalogue = new Catalogue();
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                        break;
                    case "--version":
                        version = new Version(args[i + 1]);
                        break;
                    case "--login":
                        var parts = args[i + 1].Split(':');
                        catalogue.AddLogin(parts[0], parts[1], parts.Length > 2 && parts[2] == "sysadmin");
                        break;
                    default:
                        Console.Error.WriteLine("Usage: SqlServerStandIn.exe --port N [--version 15.0.2000] --login NAME:PASSWORD[:sysadmin] ...");
                        return 2;
                }
            }

            using (var server = new SqlServer(port, version, catalogue))
            {
                server.Start();
                Console.WriteLine($"SQL Server stand-in {version} listening on 127.0.0.1:{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
