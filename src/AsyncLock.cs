/*
 * Provides a lock that callers await instead of blocking, built on a one-slot AsyncSemaphore;
 * LockAsync yields a Releaser whose Dispose frees the slot, so it fits a using block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    internal class AsyncLock
    {
        private readonly AsyncSemaphore m_semaphore;
        /// <summary>
        /// One completed task reused for every uncontended acquisition, so no new task is allocated
        /// in that case.
        /// </summary>
        private readonly Task<Releaser> m_releaser;

        public AsyncLock()
        {
            m_semaphore = new AsyncSemaphore(1);
            m_releaser = Task.FromResult(new Releaser(this));
        }

        public Task<Releaser> LockAsync()
        {
            var wait = m_semaphore.WaitAsync();
            // If the wait finished at once, the cached task is returned; otherwise a continuation
            // builds the Releaser once the slot frees.
            return wait.IsCompleted ?
                m_releaser :
                wait.ContinueWith((_, state) => new Releaser((AsyncLock)state),
                    state: this, cancellationToken: CancellationToken.None,
                    continuationOptions: TaskContinuationOptions.ExecuteSynchronously,
                    scheduler: TaskScheduler.Default);
        }

        public struct Releaser : IDisposable
        {
            private readonly AsyncLock m_toRelease;

            internal Releaser(AsyncLock toRelease) { m_toRelease = toRelease; }

            public void Dispose()
            {
                // A default Releaser holds a null reference, so disposing it releases nothing.
                if (m_toRelease != null)
                    m_toRelease.m_semaphore.Release();
            }
        }
    }
}
