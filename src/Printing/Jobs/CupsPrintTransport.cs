using System.Runtime.Versioning;
using PeltaZa.LPS.Core.Printing.Jobs.Rendering;

namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   Prints through CUPS on macOS. A receipt printer gets ESC/POS raster,
///   sent raw, whether its queue is raw or its PPD describes a ticket
///   printer; any other queue gets the PDF itself and renders it with its
///   own filters.
/// </summary>
public sealed class CupsPrintTransport : IPrintTransport
{
    private readonly IPdfRenderer _renderer;
    private readonly EscPosSettings _settings;

    public CupsPrintTransport(IPdfRenderer renderer, EscPosSettings settings)
    {
        _renderer = renderer;
        _settings = settings;
    }

    public string Name => "cups";

    public bool IsSupported => OperatingSystem.IsMacOS();

    public bool CanSend(PrinterInfo printer) => printer.Source == PrinterSource.Os;

    public Task<TransportResult> SendAsync(
        PrinterInfo printer,
        byte[] pdf,
        int copies,
        CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("CUPS is only available on macOS.");
        }

        return Task.Run(() => Send(printer, pdf, copies), ct);
    }

    public Task<PrintJob> RefreshAsync(PrintJob job, PrinterInfo printer, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS() || job.SpoolerJobId is null)
        {
            return Task.FromResult(job);
        }

        return Task.Run(() => Refreshed(job, printer.Name), ct);
    }

    /// <summary>
    ///   How a queue is fed: ESC/POS raster this many dots wide, or, when
    ///   null, the PDF itself. A raw queue takes the settings' width; a
    ///   ticket printer's PPD says its own. The PPD is read only when needed.
    /// </summary>
    internal static int? RasterWidth(PrinterInfo printer, EscPosSettings settings, Func<string?> readPpd)
    {
        if (CupsMapping.IsRawQueue(printer.Driver))
        {
            return settings.DotsFor(printer.Id);
        }

        PrinterCapability capability = PrinterCapabilities.Read(readPpd());
        return capability.IsTicketPrinter ? capability.DotsPerLine : null;
    }

    /// <summary>
    ///   A job as CUPS now lists it. One CUPS no longer lists has left the
    ///   queue, which is how a job that printed ends.
    /// </summary>
    [SupportedOSPlatform("macos")]
    internal static PrintJob Refreshed(PrintJob job, string queue)
    {
        (PrintJobState state, string? message) = CupsInterop.JobState(queue, job.SpoolerJobId!.Value) switch
        {
            3 or 4 => (PrintJobState.Spooled, null),
            5 => (PrintJobState.Printing, null),
            6 => (PrintJobState.Printing, "The printer has stopped: check it for paper, errors or a paused queue."),
            7 => (PrintJobState.Failed, "The job was cancelled."),
            8 => (PrintJobState.Failed, "CUPS aborted the job."),
            _ => (PrintJobState.Completed, (string?)null),
        };

        return job with { State = state, StatusSource = PrintStatusSource.Spooler, Message = message };
    }

    [SupportedOSPlatform("macos")]
    private TransportResult Send(PrinterInfo printer, byte[] pdf, int copies)
    {
        string title = "PeltaZa LPS — " + printer.Name;

        if (RasterWidth(printer, _settings, () => CupsInterop.ReadPpd(printer.Name)) is { } dots)
        {
            (byte[] ticket, int pages) = EscPosRaster.FromPdf(_renderer, pdf, dots, copies);
            return new TransportResult(
                PrintJobState.Spooled,
                PrintStatusSource.Spooler,
                pages,
                CupsInterop.Print(printer.Name, ticket, title, raw: true, copies: 1));
        }

        return new TransportResult(
            PrintJobState.Spooled,
            PrintStatusSource.Spooler,
            _renderer.GetPageCount(pdf),
            CupsInterop.Print(printer.Name, pdf, title, raw: false, copies));
    }
}
