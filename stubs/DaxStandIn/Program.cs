// Part of a stand-in for the cache cluster server, used for tests and the example.
// DaxStandIn.exe [basePort=8111] [nodeCount=3] [tablesFile=tables.txt beside the exe]
using System;
using System.Threading;

namespace DaxStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var basePort = args.Length > 0 ? int.Parse(args[0]) : 8111;
            var nodeCount = args.Length > 1 ? int.Parse(args[1]) : 3;
            var tablesFile = args.Length > 2 ? args[2] : null;
            var cluster = new StandInCluster(basePort, nodeCount, tablesFile);
            cluster.Start();
            var ports = cluster.Ports;
            for (var i = 0; i < ports.Length; i++)
            {
                Console.WriteLine("node " + i + " listening on 127.0.0.1:" + ports[i]);
            }
            Console.Out.Flush();
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var parts = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && parts[0] == "stop" && int.TryParse(parts[1], out var index) && index >= 0 && index < ports.Length)
                {
                    cluster.StopNode(index);
                    Console.WriteLine("node " + index + " stopped");
                }
                else if (parts.Length > 0)
                {
                    Console.WriteLine("commands: stop N");
                }
                Console.Out.Flush();
            }
            Thread.Sleep(Timeout.Infinite); // stdin closed: keep serving until killed
            return 0;
        }
    }
}
