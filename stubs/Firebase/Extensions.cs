// Stand-in for Firebase.Extensions: ContinueWithOnMainThread runs a task's continuation on the main
// thread, i.e. posted to the SynchronizationContext of the caller (the engine's player loop), or
// inline when the caller has none.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Firebase.Extensions
{
    public static class TaskExtension
    {
        public static Task ContinueWithOnMainThread<T>(this Task<T> task, Action<Task<T>> continuation)
        {
            if (SynchronizationContext.Current != null)
                return task.ContinueWith(continuation, CancellationToken.None, TaskContinuationOptions.None,
                    TaskScheduler.FromCurrentSynchronizationContext());
            return task.ContinueWith(continuation, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
