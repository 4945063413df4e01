/*
 * Checks LAN session discovery from start to finish: a SessionFinder must list two
 * SessionBroadcaster instances with their links and names, then raise OnSessionLost for the one
 * that is disposed, within a bounded delay. Before anything is sent, the test checks the
 * environment flag and requires that every visible interface is loopback. WaitFor polls the
 * finder's list until it reaches the expected state or 20 s pass.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Callaro;
using Xunit;
using Xunit.Abstractions;

namespace Callaro.Discovery.Tests
{
    /// <summary>
    /// LAN discovery multicasts, so it runs only inside the private network namespace test.sh makes
    /// (CALLARO_PRIVATE_NET=1 and lo the only interface); anywhere else the test returns at once.
    /// </summary>
    public class DiscoveryTests
    {
        readonly ITestOutputHelper output;
        public DiscoveryTests(ITestOutputHelper output) { this.output = output; }

        /// <summary>
        /// Polls every 20 ms and throws TimeoutException, naming what was awaited, once 20 s have
        /// elapsed. The condition is checked before the first sleep, so a condition that is already
        /// true returns at once.
        /// </summary>
        static void WaitFor(Func<bool> done, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void SessionsAreFoundListedAndLostAfterTheyStop()
        {
            if (Environment.GetEnvironmentVariable("CALLARO_PRIVATE_NET") != "1")
            {
                output.WriteLine("Skipped: LAN discovery runs only in test.sh's private network namespace (CALLARO_PRIVATE_NET=1).");
                return;
            }
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // The runner claims a private namespace: if another interface is visible, refuse loudly without sending.
            Assert.True(interfaces.Length > 0 && interfaces.All(i => i.NetworkInterfaceType == NetworkInterfaceType.Loopback),
                "Not in a private network namespace, refusing to multicast: " + string.Join(", ", interfaces.Select(i => i.Name)));

            using (var finder = new SessionFinder())
            {
                // The handler stops lostAt before it sets lost. The measured delay therefore ends
                // when s1 is reported lost, not when the test thread wakes from Wait. Losses of s2
                // are ignored.
                var lost = new ManualResetEventSlim();
                var lostAt = Stopwatch.StartNew();
                finder.OnSessionLost += s => { if (s.Id == "s1") { lostAt.Stop(); lost.Set(); } };
                var link1 = new ConnectionData("room 1").ToString();
                // The first broadcaster is not in a using block because it is disposed partway
                // through the test to make s1 stop. The second stays up to show that a live
                // session remains listed.
                var first = new SessionBroadcaster("s1", link1, "Ada");
                using (var second = new SessionBroadcaster("s2", new ConnectionData("room 2").ToString(), "Bob"))
                {
                    WaitFor(() => finder.NearbySessions.Length == 2, "both sessions to be listed");
                    var found = finder.NearbySessions.Single(s => s.Id == "s1");
                    Assert.Equal(link1, found.Link);
                    Assert.Equal("Ada", found.Name);
                    Assert.Equal("Bob", finder.NearbySessions.Single(s => s.Id == "s2").Name);

                    first.Dispose();
                    // The stopwatch restarts right after disposal, so the span runs from s1
                    // stopping to the finder reporting it. A loss sooner than 3.5 s or later than
                    // 7.5 s fails the test.
                    lostAt.Restart();
                    Assert.True(lost.Wait(TimeSpan.FromSeconds(15)), "s1 was never lost");
                    Assert.InRange(lostAt.Elapsed.TotalSeconds, 3.5, 7.5);
                    Assert.Equal("s2", finder.NearbySessions.Single().Id);
                    output.WriteLine($"Discovery ran in the private namespace: found s1 and s2, s1 lost {lostAt.Elapsed.TotalSeconds:0.0} s after it stopped.");
                }
            }
        }
    }
}
