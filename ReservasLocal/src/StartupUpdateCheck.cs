/*
 * Runs a supplied update check once on a thread-pool thread and passes any non-null release to a
 * callback. The callback is posted to the synchronization context that was current when RunAsync
 * was called, or invoked directly when there was none. RunAsync starts the work at most once and
 * returns the same task to later callers. Dispose sets a flag under the shared lock and cancels
 * the token, so no callback starts once disposal has begun. Exceptions thrown while obtaining the
 * release are swallowed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ReservasLocal {
    internal sealed class StartupUpdateCheck : IDisposable {
        private readonly Func<CancellationToken, Task<UpdateRelease>> check;
        private Task runTask;
        private bool disposed;
        private readonly object gate = new object();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        internal StartupUpdateCheck(Func<CancellationToken, Task<UpdateRelease>> check) {
            if (check == null) {
                throw new ArgumentNullException("check");
            }
            this.check = check;
        }

        internal Task RunAsync(Action<UpdateRelease> onAvailable) {
            if (onAvailable == null) {
                throw new ArgumentNullException("onAvailable");
            }
            lock (gate) {
                if (disposed) {
                    // After Dispose this returns an already completed task and never starts the
                    // check.
                    return Task.FromResult(0);
                }
                if (runTask != null) {
                    return runTask;
                }
                // Captured here on the caller's thread, because inside Task.Run there is normally
                // no context to capture.
                SynchronizationContext context = SynchronizationContext.Current;
                CancellationToken token = cancellation.Token;
                runTask = Task.Run(() => RunCoreAsync(context, token, onAvailable));
                return runTask;
            }
        }

        private async Task RunCoreAsync(
            SynchronizationContext context,
            CancellationToken token,
            Action<UpdateRelease> onAvailable) {
            UpdateRelease release;
            try {
                // Checked again on the pool thread, since Dispose may run between scheduling and
                // start.
                if (!CanContinue(token)) {
                    return;
                }
                Task<UpdateRelease> releaseTask = check(token);
                // A null task from the delegate is treated the same as no release being available.
                if (releaseTask == null) {
                    return;
                }
                release = await releaseTask.ConfigureAwait(false);
            } catch (Exception) {
                return;
            }
            if (release == null) {
                return;
            }
            await NotifyAsync(
                context,
                token,
                release,
                onAvailable).ConfigureAwait(false);
        }

        private bool CanContinue(CancellationToken token) {
            lock (gate) {
                return !disposed && !token.IsCancellationRequested;
            }
        }

        private async Task NotifyAsync(
            SynchronizationContext context,
            CancellationToken token,
            UpdateRelease release,
            Action<UpdateRelease> onAvailable) {
            if (context == null) {
                InvokeIfActive(token, release, onAvailable);
                return;
            }
            TaskCompletionSource<object> completion =
                new TaskCompletionSource<object>();
            // Cancellation from Dispose completes the wait, so the pool task does not hang when
            // the context never runs the posted delegate.
            CancellationTokenRegistration registration = token.Register(
                () => completion.TrySetResult(null));
            try {
                try {
                    context.Post(
                        delegate {
                            try {
                                InvokeIfActive(token, release, onAvailable);
                                completion.TrySetResult(null);
                            } catch (Exception error) {
                                // An exception from the callback faults the task returned by
                                // RunAsync.
                                completion.TrySetException(error);
                            }
                        },
                        null);
                } catch (Exception) {
                    // If Post itself throws, the notification is dropped and the wait ends
                    // normally.
                    completion.TrySetResult(null);
                }
                await completion.Task.ConfigureAwait(false);
            } finally {
                registration.Dispose();
            }
        }

        private void InvokeIfActive(
            CancellationToken token,
            UpdateRelease release,
            Action<UpdateRelease> onAvailable) {
            // Calling onAvailable while holding the lock means Dispose waits for a running
            // callback to return, and no callback can start after disposed is set.
            lock (gate) {
                if (disposed || token.IsCancellationRequested) {
                    return;
                }
                onAvailable(release);
            }
        }

        public void Dispose() {
            Task observed;
            lock (gate) {
                if (disposed) {
                    return;
                }
                disposed = true;
                observed = runTask;
            }
            try {
                cancellation.Cancel();
            } catch (ObjectDisposedException) {
            }
            // The token source is disposed only after the run task has finished, so the pool
            // thread never reads a disposed source; otherwise a continuation defers the disposal.
            if (observed == null || observed.IsCompleted) {
                cancellation.Dispose();
            } else {
                observed.ContinueWith(
                    task => cancellation.Dispose(),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
    }
}
