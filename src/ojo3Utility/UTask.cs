/*
 * Can cancel first, then disposes the token source. The task is disposed only if it has completed,
 * because disposing a running task throws. Both references are set to null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ojo3Utility.Tasks
{
    /// <summary>タスクの後始末</summary>
    public static class UTask
    {
        /// <summary>終わるのを待たずに破棄する</summary>
        public static void Dispose(ref Task task, ref CancellationTokenSource cts, bool cancel = false)
        {
            if (cancel) cts?.Cancel();
            if (task?.IsCompleted == true) task.Dispose();
            cts?.Dispose();
            task = null;
            cts = null;
        }
    }
}
