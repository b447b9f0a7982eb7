/*
 * Reports the macOS CUPS queues as OS printers: GetPrintersAsync checks the platform, then runs
 * the blocking CUPS enumeration on a thread-pool thread and maps each destination to a
 * PrinterInfo.
 */
using System.Runtime.Versioning;

namespace PeltaZa.LPS.Core.Printing;

/// <summary>
/// Printers spooled through the macOS CUPS service.
/// </summary>
public sealed class MacPrinterProvider : IPrinterProvider
{
    public string Name => "macos";

    public PrinterSource Source => PrinterSource.Os;

    public bool IsSupported => OperatingSystem.IsMacOS();

    public Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("CUPS is only available on macOS.");
        // The token only cancels the task before it starts; a CUPS call already running is not
        // interrupted.
        return Task.Run(Read, ct);
    }

    [SupportedOSPlatform("macos")]
    private static IReadOnlyList<PrinterInfo> Read() =>
        CupsInterop.GetDestinations()
            .Select(CupsMapping.ToPrinterInfo)
            .ToList();
}
