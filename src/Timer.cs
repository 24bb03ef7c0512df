/*
 * Provides a timer built on Task.Delay: the callback runs after dueTime and, if period is
 * non-zero, again every period milliseconds until Dispose cancels the token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PersistenceFramework
{
    // Create a version of timer that uses TPL tasks.
    sealed class Timer : CancellationTokenSource, IDisposable
    {
        public Timer(TimerCallback callback, object state, int dueTime, int period)
        {
            // NotOnCanceled skips the callback when the token is cancelled during the delay;
            // NotOnFaulted has the same effect if the delay faults.
            Task.Delay(dueTime, Token).ContinueWith((t, s) =>
            {
                var tuple = (Tuple<TimerCallback, object>)s;
                tuple.Item1(tuple.Item2);

                // A zero period makes the timer fire once.
                if (period != 0)
                    recurseRun(callback, state, period);

            }, Tuple.Create(callback, state),
               CancellationToken.None,
               TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted,
               TaskScheduler.Default);
        }

        void recurseRun(TimerCallback callback, object state, int period)
        {
            // Each tick schedules the next delay only after the callback returns, so runs never
            // overlap and the interval grows by the callback's run time.
            Task.Delay(period, Token).ContinueWith((t, s) =>
            {
                var tuple = (Tuple<TimerCallback, object>)s;
                tuple.Item1(tuple.Item2);

                recurseRun(callback, state, period);

            }, Tuple.Create(callback, state),
               CancellationToken.None,
               TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted,
               TaskScheduler.Default);
        }

        public new void Dispose()
        {
            Cancel();
        }
    }
}
