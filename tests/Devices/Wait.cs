using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MiteRex.Tests
{
    /// <summary>Polls a condition until it holds or the time is up; gives device stand-ins a fresh link path.</summary>
    internal static class Wait
    {
        public static bool For(Func<bool> condition, int timeoutMs = 5000)
        {
            var clock = Stopwatch.StartNew();
            // The condition is tested before the clock, so it runs at least once, and a Wait.For
            // expected to be false takes the full timeout.
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeoutMs)
                    return false;
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// A fresh path per device keeps tests running in parallel off each other's links.
        /// </summary>
        public static string Link() => Path.Combine(Path.GetTempPath(), "dev-" + Guid.NewGuid().ToString("N"));
    }
}
