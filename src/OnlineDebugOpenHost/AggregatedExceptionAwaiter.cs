using System;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using System.Threading.Tasks;

namespace Jalmenex.OnlineDebugOpenHost
{
    /// <summary>
    /// An awaiter which returns an aggregate of any exceptions thrown by the underlying task
    /// </summary>
    public class AggregatedExceptionAwaiter : ICriticalNotifyCompletion
    {
        private readonly Task _task;

        /// <summary>
        /// Constructs an instance
        /// </summary>
        internal AggregatedExceptionAwaiter(Task task)
        {
            _task = task;
        }

        /// <summary>
        /// Gets a value that indicates whether the asynchronous task is complete
        /// </summary>
        public bool IsCompleted => _task.GetAwaiter().IsCompleted;

        /// <summary>
        /// The continuation action provided by the async keyword
        /// </summary>
        public void OnCompleted(Action continuation)
        {
            // Passes the continuation through, so context capture behaves as for a plain await of
            // the task.
            _task.GetAwaiter().OnCompleted(continuation);
        }

        /// <summary>
        /// Not intended to be called from user code...
        /// </summary>
        public void UnsafeOnCompleted(Action continuation)
        {
            _task.GetAwaiter().UnsafeOnCompleted(continuation);
        }

        /// <summary>
        /// Called to retrieve the result of the underlying task and to allow the async keyword to return a result
        /// </summary>
        public void GetResult()
        {
            // After completion Wait does not block; it throws an AggregateException when the task
            // faulted or was cancelled.
            _task.Wait(); // we don't just get the result because GetResult() only exposes the first exception.
                          // Instead, call Wait such that all exceptions are aggregated
        }

        /// <summary>
        /// Allows for the await to be called on tasks multiple times
        /// </summary>
        /// <returns>This</returns>
        public AggregatedExceptionAwaiter GetAwaiter()
        {
            return this;
        }
    }

    /// <summary>
    /// An awaiter which returns an aggregate of any exceptions thrown by the underlying task
    /// </summary>
    public class AggregatedExceptionAwaiter<T> : ICriticalNotifyCompletion
    {
        private readonly Task<T> _task;

        /// <summary>
        /// Constructs an instance
        /// </summary>
        internal AggregatedExceptionAwaiter(Task<T> task)
        {
            _task = task;
        }

        /// <summary>
        /// Gets a value that indicates whether the asynchronous task is complete
        /// </summary>
        public bool IsCompleted => _task.GetAwaiter().IsCompleted;

        /// <summary>
        /// The continuation action provided by the async keyword
        /// </summary>
        public void OnCompleted(Action continuation)
        {
            _task.GetAwaiter().OnCompleted(continuation);
        }

        /// <summary>
        /// Not intended to be called from user code...
        /// </summary>
        public void UnsafeOnCompleted(Action continuation)
        {
            _task.GetAwaiter().UnsafeOnCompleted(continuation);
        }

        /// <summary>
        /// Called to retrieve the result of the underlying task and to allow the async keyword to return a result
        /// </summary>
        public T GetResult()
        {
            // Task.Result throws AggregateException with all inner exceptions instead of
            // unwrapping the first, as a plain await would.
            return _task.Result;
        }

        /// <summary>
        /// Allows for the await to be called on tasks multiple times
        /// </summary>
        /// <returns>This</returns>
        public AggregatedExceptionAwaiter<T> GetAwaiter()
        {
            return this;
        }
    }
}
