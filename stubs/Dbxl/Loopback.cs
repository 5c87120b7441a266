// Part of the loopback stand-ins (stubs/Dbxl, and linked into stubs/SharePointServices): starts their HTTP listener on
// 127.0.0.1 and is the Main of their exes. Not vendor code.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal static class Loopback
{
    /// <summary>Starts the listener on 127.0.0.1 at the port (a free one for 0); gives its root URL.</summary>
    internal static string Start(HttpListener listener, int port)
    {
        if (port == 0)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(url);
        listener.Start();
        return url;
    }

    /// <summary>Main of a server exe, "name &lt;folder&gt; [port]": starts it, prints its URL and serves until killed.</summary>
    internal static int Main(string[] args, string name, Func<string, int, string> start)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("Usage: " + name + " <folder> [port]");
            return 2;
        }
        Console.WriteLine(start(args[0], args.Length > 1 ? int.Parse(args[1]) : 0));
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
