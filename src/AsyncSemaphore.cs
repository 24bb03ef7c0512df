using System.Collections.Generic;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    /// <summary>
    /// Semaphore whose waits are tasks, so a waiter does not block its thread. Waiters are
    /// released in the order they came.
    /// </summary>
    internal class AsyncSemaphore
    {
        private static readonly Task _completed = Task.FromResult(true);
        private readonly Queue<TaskCompletionSource<bool>> _waiters = new Queue<TaskCompletionSource<bool>>();
        private int _currentCount;

        public AsyncSemaphore(int initialCount)
        {
            _currentCount = initialCount;
        }

        /// <summary>
        /// Completes at once while the count is above zero, taking one; otherwise when a Release
        /// reaches this waiter.
        /// </summary>
        public Task WaitAsync()
        {
            lock (_waiters)
            {
                if (_currentCount > 0)
                {
                    _currentCount--;
                    return _completed;
                }

                var waiter = new TaskCompletionSource<bool>();
                _waiters.Enqueue(waiter);
                return waiter.Task;
            }
        }

        /// <summary>
        /// Hands the count to the longest waiter, or gives it back when nobody waits.
        /// </summary>
        public void Release()
        {
            TaskCompletionSource<bool> toRelease = null;
            lock (_waiters)
            {
                if (_waiters.Count > 0)
                {
                    toRelease = _waiters.Dequeue();
                }
                else
                {
                    _currentCount++;
                }
            }

            toRelease?.SetResult(true);
        }
    }
}
