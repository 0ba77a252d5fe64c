// Stand-in for the sync server (not the real product): the console program around StubSyncServer.
using System;
using System.Collections.Generic;
using System.Threading;

namespace StubServer
{
    public static class Program
    {
        private const string Usage =
            "usage: StubServer.exe --port N [--session ID]... [--data FILE] [--no-stdin]\n" +
            "  --port N      listen on http://127.0.0.1:N/\n" +
            "  --session ID  a sessionid cookie value that is let in (repeatable)\n" +
            "  --data FILE   state as JSON: read at start when present, written after each change\n" +
            "  --no-stdin    do not stop at Enter / end of input (for runs in the background)\n" +
            "Stops at Enter, end of input or Ctrl+C.";

        public static int Main(string[] args)
        {
            int port = 0;
            var sessions = new List<string>();
            string dataFile = null;
            bool watchStdin = true;
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port":
                        int.TryParse(next, out port);
                        i++;
                        break;
                    case "--session":
                        if (!string.IsNullOrEmpty(next))
                        {
                            sessions.Add(next);
                        }
                        i++;
                        break;
                    case "--data":
                        dataFile = next;
                        i++;
                        break;
                    case "--no-stdin":
                        watchStdin = false;
                        break;
                    default:
                        Console.Error.WriteLine("unknown argument " + args[i] + "\n" + Usage);
                        return 2;
                }
            }
            if (port <= 0 || port > 65535)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var server = new StubSyncServer(port, sessions, dataFile);
            try
            {
                server.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("cannot listen on " + server.Url + "/: " + e.Message);
                return 1;
            }
            Console.WriteLine($"Stub sync server on {server.Url}/ sessions={sessions.Count} data={dataFile ?? "(memory)"}");
            if (sessions.Count == 0)
            {
                Console.WriteLine("warning: no --session given, every /api/ call gets 403");
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            if (watchStdin)
            {
                new Thread(() =>
                {
                    Console.In.ReadLine();
                    stop.Set();
                }) { IsBackground = true }.Start();
            }
            stop.WaitOne();
            server.Stop();
            Console.WriteLine("Stub sync server stopped");
            return 0;
        }
    }
}
