using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>What every test project shares: waiting for work done on other threads (a read that meets a change is retried), and a free port on 127.0.0.1.</summary>
static partial class Wait
{
    /// <summary>Waits until <paramref name="done"/> holds; a read that meets a change made on another thread is tried again.</summary>
    public static void For(Func<bool> done, string what)
    {
        bool Done() { try { return done(); } catch (InvalidOperationException) { return false; } }
        var clock = Stopwatch.StartNew();
        while (!Done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(60)) throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
