namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   Where a job stands, as the client sees it when it polls.
/// </summary>
public enum PrintJobState
{
    Queued,
    Sending,
    Spooled,
    Printing,
    Completed,
    Failed,
}

/// <summary>
///   Who vouches for a job's state: a spooler that follows the job to the
///   paper, or only the transport that delivered it.
/// </summary>
public enum PrintStatusSource
{
    /// <summary>The OS spooler said so.</summary>
    Spooler,

    /// <summary>Only the delivery is known; the printer says nothing back.</summary>
    Transport,
}

/// <summary>
///   One submission and what has become of it so far.
/// </summary>
public sealed record PrintJob(
    string JobId,
    string PrinterId,
    int Copies,
    PrintJobState State,
    PrintStatusSource? StatusSource,
    int? Pages,
    int? SpoolerJobId,
    string? Message);

/// <summary>
///   What a transport knows once the document has left: its state, who
///   vouches for it, and the spooler's id to follow it by, if there is one.
/// </summary>
public sealed record TransportResult(
    PrintJobState State,
    PrintStatusSource StatusSource,
    int Pages,
    int? SpoolerJobId);

/// <summary>
///   One way of getting a document onto a printer. The service takes the
///   first supported transport that can send to the printer.
/// </summary>
public interface IPrintTransport
{
    string Name { get; }

    bool IsSupported { get; }

    bool CanSend(PrinterInfo printer);

    /// <summary>
    ///   Why this transport cannot send to a printer it might have been
    ///   expected to take, told to the client; null when it has nothing to
    ///   say.
    /// </summary>
    string? WhyNot(PrinterInfo printer) => null;

    Task<TransportResult> SendAsync(PrinterInfo printer, byte[] pdf, int copies, CancellationToken ct);

    /// <summary>
    ///   The job as its spooler now sees it; a transport that cannot ask
    ///   returns it as it is.
    /// </summary>
    Task<PrintJob> RefreshAsync(PrintJob job, PrinterInfo printer, CancellationToken ct);
}
