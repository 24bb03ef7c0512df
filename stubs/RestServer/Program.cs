// Starts the REST server stand-in: --port N (0 or none takes a free port), --user name:password
// (repeatable), --files DIR, --log-level N. Runs until the process is stopped.
using System;
using System.Collections.Generic;
using System.Threading;

namespace PersistenceFramework.Stubs.RestServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = 0;
            var users = new List<string>();
            string files = null;
            int? logLevel = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--user": users.Add(args[i + 1]); break;
                    case "--files": files = args[i + 1]; break;
                    case "--log-level": logLevel = int.Parse(args[i + 1]); break;
                    default: throw new ArgumentException($"Unknown option {args[i]}");
                }
            }

            var server = new RestServerStandIn(port, users, files, logLevel);
            server.Start();
            Console.WriteLine($"Listening on {server.BaseUrl}");
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Dispose();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
