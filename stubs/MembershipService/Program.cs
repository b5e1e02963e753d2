// Stand-in: command line of the plain membership and update service that replaces Batch Studio's
// real server here. mono MembershipService.exe [--port N] [--publish SETUP_PACKAGE VERSION]
using System;
using System.Threading;

namespace StandIn {
    internal static class Program {
        static int Main(string[] args) {
            int port = 8787;
            string package = null, version = null;
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--publish" && i + 2 < args.Length) { package = args[++i]; version = args[++i]; }
                else { Console.Error.WriteLine("usage: MembershipService.exe [--port N] [--publish SETUP_PACKAGE VERSION]"); return 2; }
            }
            var service = new MembershipService();
            if (package != null) {
                var release = service.Publish(package, version);
                Console.WriteLine("published " + release.Version + " as release " + release.Id + " at " + release.Url);
            }
            service.Start(port);
            Console.WriteLine("stand-in membership and update service on http://localhost:" + port + "/ (stand-in, not the real server)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
