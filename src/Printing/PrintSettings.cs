namespace PeltaZa.LPS.Core.Printing;

/// <summary>
/// One printer declared under <c>Lps:EscPos:Printers</c>, keyed by the
/// stable id the renderer sends as <c>X-LPS-Printer</c>.
/// </summary>
public sealed class ConfiguredPrinter
{
    public string Host { get; set; }

    /// <summary>
    /// The usual raw-socket printing port.
    /// </summary>
    public int Port { get; set; } = 9100;

    /// <summary>
    /// Per-printer override of <c>Lps:EscPos:DotsPerLine</c>; null inherits
    /// the global width.
    /// </summary>
    public int? DotsPerLine { get; set; }
}

/// <summary>
/// Bound from the <c>Lps:EscPos</c> section of settings.
/// Without any configured printer, the render is returned as base64 for a
/// client to print.
/// </summary>
public sealed class EscPosSettings
{
    public const string Section = "Lps:EscPos";

    /// <summary>
    /// Roll width used to size the capture viewport (80 mm ≈ 576 dots for
    /// a 203 dpi head).
    /// </summary>
    public int DotsPerLine { get; set; } = 576;

    /// <summary>
    /// Destinations keyed by id. An empty dictionary means stateless b64 output.
    /// </summary>
    public Dictionary<string, ConfiguredPrinter> Printers { get; set; } = new();

    /// <summary>
    /// Width for a printer id (its configured value, else the global one).
    /// </summary>
    public int DotsFor(string printerId)
    {
        foreach (var (id, printer) in Printers)
        {
            // Ids are matched in their "net:" form, ordinal and case-sensitive. Any other id, or a
            // printer without an override, gets the global width.
            if (printerId == $"net:{id}" && printer.DotsPerLine is { } width)
                return width;
        }
        return DotsPerLine;
    }
}
