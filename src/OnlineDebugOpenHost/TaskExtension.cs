using System;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Threading.Tasks;

namespace Jalmenex.OnlineDebugOpenHost
{
    /// <summary>
    /// Adds extension methods that modify task behavior when exceptions are thrown
    /// </summary>
    internal static class TaskExtension
    {
        /// <summary>
        /// Returns an awaiter whose result aggregates all exceptions thrown from the task
        /// </summary>
        public static AggregatedExceptionAwaiter<T> WithAggregatedExceptions<T>(this Task<T> task)
        {
            // Checked here so a null task fails at the call rather than later at the await.
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            // Awaiting this makes a faulted task rethrow AggregateException with all inner faults,
            // which ReadDataCommand filters for timeouts.
            return new AggregatedExceptionAwaiter<T>(task);
        }

        /// <summary>
        /// Returns an awaiter whose result aggregates all exceptions thrown from the task
        /// </summary>
        public static AggregatedExceptionAwaiter WithAggregatedExceptions(this Task task)
        {
            if (task == null)
            {
                throw new ArgumentNullException(nameof(task));
            }

            return new AggregatedExceptionAwaiter(task);
        }
    }
}
