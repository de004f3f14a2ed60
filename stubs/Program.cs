// Stand-in for the accelerator service's server, which can't be had here: starts StubServer on
// 127.0.0.1 at the port given on the command line, with stubdata.json beside the executable.
using System;
using System.IO;
using System.Threading;

namespace GarbeRioStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: GarbeRioStub <port>");
                Environment.Exit(2);
                return;
            }
            StubServer server = new StubServer(port, Path.Combine(AppContext.BaseDirectory, "stubdata.json"));
            server.Start();
            Console.WriteLine("stub server on http://127.0.0.1:{0}/ (Ctrl+C to stop)", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
