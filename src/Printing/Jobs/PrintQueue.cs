namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   Every job is chained onto the tail of its printer's queue, so one
///   printer's jobs run strictly in order while two printers work in parallel.
///   The next job waits for the previous one to FINISH, not just to be
///   recorded. Nothing persists across a restart: the queue is held in memory
///   and is empty again the moment the process dies.
/// </summary>
public sealed class PrintQueue
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Task> _tails = [];

    /// <summary>
    ///   Runs one job behind whatever else is queued on the same printer,
    ///   without making the caller wait for it.
    /// </summary>
    public Task Enqueue(string printerId, Func<Task> work)
    {
        using Lock.Scope _ = _gate.EnterScope();

        // A printer with nothing queued chains onto an already completed task, so its first job
        // starts at once.
        Task previous = _tails.GetValueOrDefault(printerId, Task.CompletedTask);
        // Unwrap makes this task end when the task from work() ends, not when work() merely
        // returns it. Without it the next job would start while this one is still printing.
        Task task = previous.ContinueWith(_ => work(), TaskScheduler.Default).Unwrap();

        // Keep the chain alive without letting a failed job fault every job
        // queued behind it. The job's own error is recorded by whoever ran it;
        // this continuation exists only to keep the NEXT one moving.
        _tails[printerId] = task.ContinueWith(
            _ => { },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

        // The caller gets the job's own task, so the job's failure still reaches whoever awaits
        // it.
        return task;
    }
}
