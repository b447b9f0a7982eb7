namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   The jobs of this run. Held in memory only, as the queue is: a restart
///   forgets them. The worker updates a job while endpoints read it, so every
///   access goes through one lock.
/// </summary>
public sealed class PrintJobStore
{
    private readonly Lock _gate = new();
    private readonly Dictionary<string, PrintJob> _jobs = [];
    private readonly List<string> _order = [];

    public PrintJob Add(string printerId, int copies)
    {
        var job = new PrintJob(
            Guid.NewGuid().ToString("N"),
            printerId,
            copies,
            PrintJobState.Queued,
            null,
            null,
            null,
            null);

        using (_gate.EnterScope())
        {
            _jobs[job.JobId] = job;
            _order.Add(job.JobId);
        }

        return job;
    }

    public PrintJob? Get(string jobId)
    {
        using (_gate.EnterScope())
        {
            return _jobs.GetValueOrDefault(jobId);
        }
    }

    /// <returns>The updated job, or null when the id is unknown.</returns>
    public PrintJob? Update(string jobId, Func<PrintJob, PrintJob> change)
    {
        using (_gate.EnterScope())
        {
            if (!_jobs.TryGetValue(jobId, out PrintJob? job))
            {
                return null;
            }

            return _jobs[jobId] = change(job);
        }
    }

    /// <summary>Every job of this run, newest first.</summary>
    public IReadOnlyList<PrintJob> Recent()
    {
        using (_gate.EnterScope())
        {
            return _order.AsEnumerable().Reverse().Select(id => _jobs[id]).ToList();
        }
    }
}
