// Stand-in for the ATS translation server: starts AtsServer (AtsServer.cs) from the command line.
//   AtsServer.exe [port] [fileServerId=folder ...]
// port 0 or none chooses a free one; without file servers, id 1 is the current folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AtsStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 0;
            var fileServers = new Dictionary<int, string>();
            foreach (string arg in args)
            {
                int separator = arg.IndexOf('=');
                if (separator > 0 && int.TryParse(arg.Substring(0, separator), out int id))
                {
                    fileServers[id] = Path.GetFullPath(arg.Substring(separator + 1));
                }
                else if (!int.TryParse(arg, out port))
                {
                    Console.Error.WriteLine("usage: AtsServer.exe [port] [fileServerId=folder ...]");
                    return 1;
                }
            }
            if (fileServers.Count == 0)
            {
                fileServers[1] = Directory.GetCurrentDirectory();
            }

            var server = new AtsServer(port, fileServers);
            server.Start();
            Console.WriteLine(server.Url);
            // Enter stops it; with no console input it runs until it is killed.
            if (Console.ReadLine() == null)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            server.Dispose();
            return 0;
        }
    }
}
