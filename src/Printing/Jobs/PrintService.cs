using PeltaZa.LPS.Core.Printing.Jobs.Rendering;

namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   What an endpoint reports for one submission.
/// </summary>
public sealed record PrintSubmission(
    PrintSubmissionOutcome Outcome,
    PrintJob? Job,
    string? Error);

/// <summary>
///   What became of a submission; the endpoint turns each into its status
///   code.
/// </summary>
public enum PrintSubmissionOutcome
{
    Accepted,
    InvalidRequest,
    PrinterNotFound,
    NoTransport,
}

/// <summary>
///   Accepts a ticket and gets it onto a physical printer: check the printer
///   is real, pick the transport that can reach it, record the job, return,
///   and print behind a per-printer queue whose state the client picks up by
///   polling.
/// </summary>
public sealed class PrintService
{
    private readonly PrinterRegistry _registry;
    private readonly IReadOnlyList<IPrintTransport> _transports;
    private readonly PrintJobStore _store;
    private readonly PrintQueue _queue;
    /// <summary>
    /// Holds the queued job tasks only so WaitForIdleAsync can await them.
    /// </summary>
    private readonly List<Task> _running = [];
    private readonly Lock _gate = new();

    public PrintService(
        PrinterRegistry registry,
        IEnumerable<IPrintTransport> transports,
        PrintJobStore store,
        PrintQueue queue)
    {
        _registry = registry;
        // Order is kept because TransportFor takes the first match, so list order is priority.
        _transports = transports.ToList();
        _store = store;
        _queue = queue;
    }

    public async Task<PrintSubmission> SubmitAsync(
        PrintRequest? request,
        CancellationToken ct)
    {
        if (!PrintRequestValidator.TryValidate(request, out ValidatedPrintRequest? valid, out string? error))
        {
            return new PrintSubmission(
                PrintSubmissionOutcome.InvalidRequest,
                null,
                error);
        }

        // valid is non-null whenever TryValidate returned true.
        PrinterInfo? printer = await _registry.FindAsync(valid!.PrinterId, ct);
        if (printer is null)
        {
            return new PrintSubmission(
                PrintSubmissionOutcome.PrinterNotFound,
                null,
                $"No printer answers to {valid.PrinterId}.");
        }

        IPrintTransport? transport = TransportFor(printer);
        if (transport is null)
        {
            return new PrintSubmission(
                PrintSubmissionOutcome.NoTransport,
                null,
                WhyNothingWillTake(printer));
        }

        // The job is recorded before it is queued, so RunAsync's updates find it and a client
        // polling right after the response sees it.
        PrintJob job = _store.Add(valid.PrinterId, valid.Copies);

        // Not awaited. The submission returns Accepted while the job waits its turn on the
        // printer's queue.
        Track(_queue.Enqueue(valid.PrinterId, () => RunAsync(job, printer, transport, valid)));

        return new PrintSubmission(PrintSubmissionOutcome.Accepted, job, null);
    }

    /// <summary>
    ///   A fresh view of one job, asking its transport for the spooler's word
    ///   when the file left and the job is still queued. Null when the id is
    ///   unknown.
    /// </summary>
    public async Task<PrintJob?> GetJobAsync(string jobId, CancellationToken ct)
    {
        PrintJob? job = _store.Get(jobId);
        // Only a job already handed to the spooler has a spooler status to read. Any other job is
        // returned as stored.
        if (job is null || job.State is not (PrintJobState.Spooled or PrintJobState.Printing))
        {
            return job;
        }

        PrinterInfo? printer = await _registry.FindAsync(job.PrinterId, ct);
        if (printer is null)
        {
            return job;
        }

        IPrintTransport? transport = TransportFor(printer);
        if (transport is null)
        {
            return job;
        }

        try
        {
            PrintJob refreshed = await transport.RefreshAsync(job, printer, ct);
            // If Update yields nothing, the transport's copy is returned anyway.
            return _store.Update(jobId, _ => refreshed) ?? refreshed;
        }
        catch (Exception ex)
        {
            // A failed status read leaves the job's state as it was and only replaces its message.
            return _store.Update(jobId, j => j with
            {
                Message = $"The job's status could not be read: {ex.Message}",
            }) ?? job;
        }
    }

    public IReadOnlyList<PrintJob> RecentJobs() => _store.Recent();

    /// <summary>
    ///   Waits until nothing is left running. For tests, which need to look at
    ///   the journal only after the worker thread has finished with it.
    /// </summary>
    internal async Task WaitForIdleAsync()
    {
        Task[] running;
        using (_gate.EnterScope())
        {
            // The list is copied under the lock, so jobs tracked during the wait cannot change it.
            // Those later jobs are not awaited.
            running = _running.ToArray();
        }

        foreach (Task task in running)
        {
            try
            {
                await task;
            }
            catch
            {
                // A failed job is recorded as such. Waiting only needs to know
                // it is no longer in flight.
            }
        }
    }

    private IPrintTransport? TransportFor(PrinterInfo printer) =>
        _transports.FirstOrDefault(t => t.IsSupported && t.CanSend(printer));

    private string WhyNothingWillTake(PrinterInfo printer)
    {
        // Only the first non-blank reason from a supported transport is reported.
        return _transports
            .Where(t => t.IsSupported)
            .Select(t => t.WhyNot(printer))
            .FirstOrDefault(why => !string.IsNullOrWhiteSpace(why))
            ?? $"Nothing on this machine can send to {printer.Id}.";
    }

    private async Task RunAsync(
        PrintJob job,
        PrinterInfo printer,
        IPrintTransport transport,
        ValidatedPrintRequest request)
    {
        // Marked before sending, so a poll shows that the job has left the queue.
        _store.Update(job.JobId, j => j with { State = PrintJobState.Sending });

        try
        {
            // CancellationToken.None: once started, a job runs to the end whatever happens to the
            // request that submitted it.
            TransportResult result = await transport.SendAsync(
                printer,
                request.Pdf,
                request.Copies,
                CancellationToken.None);

            _store.Update(job.JobId, j => j with
            {
                State = result.State,
                StatusSource = result.StatusSource,
                Pages = result.Pages,
                SpoolerJobId = result.SpoolerJobId,
            });
        }
        catch (Exception ex)
        {
            _store.Update(job.JobId, j => j with
            {
                State = PrintJobState.Failed,
                Message = ex.Message,
            });
        }
    }

    private void Track(Task task)
    {
        using (_gate.EnterScope())
        {
            // Finished tasks are pruned on every add, so the list holds only jobs still in flight.
            _running.RemoveAll(t => t.IsCompleted);
            _running.Add(task);
        }
    }
}
