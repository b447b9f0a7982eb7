using System.Net.Sockets;
using PeltaZa.LPS.Core.Printing.Jobs.Rendering;

namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   Prints to the receipt printers registered under
///   <c>Lps:EscPos:Printers</c>: ESC/POS raster over a raw TCP connection
///   (port 9100 by default). The printer answers nothing, so a job is done
///   once its bytes are written.
/// </summary>
public sealed class EscPosTcpTransport : IPrintTransport
{
    private readonly IPdfRenderer _renderer;
    private readonly EscPosSettings _settings;

    public EscPosTcpTransport(IPdfRenderer renderer, EscPosSettings settings)
    {
        _renderer = renderer;
        _settings = settings;
    }

    public string Name => "escpos-tcp";

    public bool IsSupported => true;

    public bool CanSend(PrinterInfo printer) =>
        printer.Source == PrinterSource.Network && _settings.Printers.ContainsKey(printer.Name);

    /// <summary>
    ///   A printer found on the network speaks no ESC/POS that anyone has
    ///   vouched for; registering it by hand is what says it does.
    /// </summary>
    public string? WhyNot(PrinterInfo printer) =>
        printer.Source == PrinterSource.Network && !CanSend(printer)
            ? $"{printer.Id} is not a registered ESC/POS printer. To print to it, register it "
              + $"under {EscPosSettings.Section}:Printers in appsettings.json (Host, Port)."
            : null;

    public async Task<TransportResult> SendAsync(
        PrinterInfo printer,
        byte[] pdf,
        int copies,
        CancellationToken ct)
    {
        (byte[] ticket, int pages) = EscPosRaster.FromPdf(_renderer, pdf, _settings.DotsFor(printer.Id), copies);

        var target = new Uri(printer.Uri!);
        using var client = new TcpClient();
        await client.ConnectAsync(target.DnsSafeHost, target.Port, ct);
        await using NetworkStream stream = client.GetStream();
        await stream.WriteAsync(ticket, ct);

        return new TransportResult(PrintJobState.Completed, PrintStatusSource.Transport, pages, null);
    }

    public Task<PrintJob> RefreshAsync(PrintJob job, PrinterInfo printer, CancellationToken ct) =>
        Task.FromResult(job);
}
