using System.Runtime.Versioning;
using PeltaZa.LPS.Core.Printing.Jobs.Rendering;

namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   Prints ESC/POS raster to a receipt printer plugged in over USB: on
///   Windows straight to the device, on macOS through the raw CUPS queue
///   that drives it, since only CUPS may claim the device there.
/// </summary>
public sealed class EscPosUsbTransport : IPrintTransport
{
    private readonly IPdfRenderer _renderer;
    private readonly EscPosSettings _settings;

    public EscPosUsbTransport(IPdfRenderer renderer, EscPosSettings settings)
    {
        _renderer = renderer;
        _settings = settings;
    }

    public string Name => "escpos-usb";

    public bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    public bool CanSend(PrinterInfo printer) =>
        printer.Source == PrinterSource.Usb
        && (OperatingSystem.IsWindows() || (OperatingSystem.IsMacOS() && RawQueueFor(printer) is not null));

    public string? WhyNot(PrinterInfo printer) =>
        printer.Source == PrinterSource.Usb && OperatingSystem.IsMacOS() && RawQueueFor(printer) is null
            ? $"{printer.DisplayName ?? printer.Name} has no raw CUPS queue to print through. Add a raw "
              + "queue (\"Local Raw Printer\") for that printer, then print to it again."
            : null;

    public Task<TransportResult> SendAsync(
        PrinterInfo printer,
        byte[] pdf,
        int copies,
        CancellationToken ct)
    {
        (byte[] ticket, int pages) = EscPosRaster.FromPdf(_renderer, pdf, _settings.DotsFor(printer.Id), copies);

        if (OperatingSystem.IsWindows())
        {
            using FileStream device = UsbPrintInterop.OpenForWriting(printer.Uri!);
            device.Write(ticket);
            return Task.FromResult(new TransportResult(PrintJobState.Completed, PrintStatusSource.Transport, pages, null));
        }

        if (OperatingSystem.IsMacOS())
        {
            string queue = RawQueueFor(printer) ?? throw new InvalidOperationException(WhyNot(printer));
            int job = CupsInterop.Print(queue, ticket, "PeltaZa LPS — " + printer.Name, raw: true, copies: 1);
            return Task.FromResult(new TransportResult(PrintJobState.Spooled, PrintStatusSource.Spooler, pages, job));
        }

        throw new PlatformNotSupportedException("USB receipt printers are only reached on Windows and macOS.");
    }

    public Task<PrintJob> RefreshAsync(PrintJob job, PrinterInfo printer, CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS() || job.SpoolerJobId is null || RawQueueFor(printer) is not { } queue)
        {
            return Task.FromResult(job);
        }

        return Task.Run(() => CupsPrintTransport.Refreshed(job, queue), ct);
    }

    /// <summary>
    ///   The raw CUPS queue whose device is this printer, matched by the
    ///   device URIs (IOKit's serials are not the ones CUPS shows).
    /// </summary>
    [SupportedOSPlatform("macos")]
    private static string? RawQueueFor(PrinterInfo printer) =>
        CupsInterop.GetDestinations()
            .Select(CupsMapping.ToPrinterInfo)
            .FirstOrDefault(queue => CupsMapping.IsRawQueue(queue.Driver)
                                     && MacUsbPrinterMapping.MatchesQueue(printer, queue.Uri ?? string.Empty))
            ?.Name;
}
