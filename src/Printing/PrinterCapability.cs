using System.Globalization;
using System.Text.RegularExpressions;

namespace PeltaZa.LPS.Core.Printing;

/// <summary>
/// What a printer's PPD says it can do: whether it is a ticket printer, and how
/// many dots a printed line holds.
/// </summary>
public sealed record PrinterCapability(bool IsTicketPrinter, int DotsPerLine);

public static class PrinterCapabilities
{
    /// <summary>Nothing wider than this is receipt paper.</summary>
    private const double MaxTicketWidthMm = 80.0;

    /// <summary>Nothing with a finer resolution than this is a ticket printer.</summary>
    private const int MaxTicketDpi = 300;

    /// <summary>Millimetres in one PostScript point.</summary>
    private const double MmPerPoint = 0.35277777777777775;

    /// <returns>The capability read from the widest page size the PPD defines, or none when it defines none.</returns>
    public static PrinterCapability Read(string? ppdText)
    {
        // An empty or missing PPD reads as a non-ticket printer with no line width.
        if (string.IsNullOrWhiteSpace(ppdText))
        {
            return new(false, 0);
        }

        double width = 0;
        var dpi = 0;
        // Width and resolution are read from the same entry, so dpi always belongs to the widest
        // page; on a tie in width the first entry is kept.
        foreach (Match match in PageSize.Matches(ppdText))
        {
            var w = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            if (w > width)
            {
                width = w;
                dpi = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            }
        }

        // A PPD with no entry setting both a page size and a resolution ends here.
        if (width <= 0 || dpi <= 0)
        {
            return new(false, 0);
        }

        // MmPerPoint is 25.4 / 72; a 204-point page is about 71.97 mm, within the 80 mm limit.
        var mm = width * MmPerPoint;
        var ticket = mm <= MaxTicketWidthMm
            && dpi <= MaxTicketDpi
            // A duplex unit or a choice of input trays marks a document
            // printer rather than a roll-fed one.
            && !Disqualifying.IsMatch(ppdText);

        // The page width in points at the printer's resolution, rounded to a
        // whole number of bytes.
        var dotsPerLine = (int)Math.Round(width * dpi / 72.0 / 8.0) * 8;
        return new PrinterCapability(ticket, dotsPerLine);
    }

    /// <summary>A *PageSize entry whose code sets both a page size and a resolution: the width in group 1, the horizontal resolution in group 3.</summary>
    private static readonly Regex PageSize = new(
        @"\*PageSize\s+\S+[^""]*""[^""]*PageSize\s*\[\s*(\d+(?:\.\d+)?)\s+(\d+(?:\.\d+)?)\s*\][^""]*HWResolution\s*\[\s*(\d+)\s+(\d+)\s*\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>A duplex or input slot option makes the PPD one for a printer that is not fed from a roll.</summary>
    private static readonly Regex Disqualifying = new(
        @"^\*OpenUI\s+\*(Duplex|InputSlot)\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
}
