/*
 * Process-wide toggle bit held as the lowest bit of a counter. Toggle increments it atomically, so
 * each call flips Current.
 */
using Jalmenex.General;

namespace Jalmenex.OnlineDebugOpenHost
{
    public static class ToggleBitManager
    {
        private static int _current;
        public static bool Current => (System.Threading.Thread.VolatileRead(ref _current) & 1) != 0;

        public static void Toggle()
        {
            System.Threading.Interlocked.Increment(ref _current);
        }
    }
}
