// Stand-in for the part of Microsoft.Bcl.Async that the library uses (TaskEx.Delay),
// a package the registry does not serve; it hands on to Task.Delay.
namespace Microsoft.Runtime.CompilerServices
{
}

namespace System.Threading.Tasks
{
    internal static class TaskEx
    {
        public static Task Delay(int millisecondsDelay)
        {
            return Task.Delay(millisecondsDelay);
        }

        public static Task Delay(int millisecondsDelay, CancellationToken cancellationToken)
        {
            return Task.Delay(millisecondsDelay, cancellationToken);
        }
    }
}
