using PeltaZa.LPS.Core.Printing.Jobs.Rendering;

namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   A ticket as ESC/POS raster, the one encoding every receipt printer
///   takes whatever its fonts: the raw TCP and USB transports and the CUPS
///   ticket path all send these bytes.
/// </summary>
public static class EscPosRaster
{
    /// <summary>
    ///   Rows in one GS v 0 image. Printers cap the height of a single
    ///   image, so a tall page goes in bands.
    /// </summary>
    private const int BandRows = 256;

    /// <summary>Lines fed after a ticket so its end clears the cutter.</summary>
    private const byte FeedLines = 4;

    /// <summary>
    ///   Renders every page at the printer's width and encodes the ticket.
    /// </summary>
    public static (byte[] Ticket, int Pages) FromPdf(
        IPdfRenderer renderer,
        byte[] pdf,
        int dotsPerLine,
        int copies)
    {
        int pageCount = renderer.GetPageCount(pdf);
        var pages = new RenderedPage[pageCount];
        for (int i = 0; i < pageCount; i++)
        {
            pages[i] = renderer.Render(pdf, i, dotsPerLine);
        }

        return (Encode(pages, copies), pageCount);
    }

    /// <summary>
    ///   ESC @ first; then, for each copy, every page as raster and a feed and
    ///   a cut, so each copy is a ticket of its own.
    /// </summary>
    public static byte[] Encode(IReadOnlyList<RenderedPage> pages, int copies)
    {
        using var output = new MemoryStream();
        output.Write([0x1B, 0x40]);

        for (int copy = 0; copy < copies; copy++)
        {
            foreach (RenderedPage page in pages)
            {
                WriteRaster(output, page);
            }

            // ESC d n: feed; GS V 0: cut.
            output.Write([0x1B, 0x64, FeedLines, 0x1D, 0x56, 0x00]);
        }

        return output.ToArray();
    }

    private static void WriteRaster(Stream output, RenderedPage page)
    {
        int widthBytes = (page.Width + 7) / 8;
        for (int top = 0; top < page.Height; top += BandRows)
        {
            int rows = Math.Min(BandRows, page.Height - top);

            // GS v 0 m xL xH yL yH: a raster image, m = 0 for normal size.
            output.Write([0x1D, 0x76, 0x30, 0x00,
                (byte)widthBytes, (byte)(widthBytes >> 8), (byte)rows, (byte)(rows >> 8)]);

            var band = new byte[widthBytes * rows];
            for (int y = 0; y < rows; y++)
            {
                for (int x = 0; x < page.Width; x++)
                {
                    if (IsDark(page.Bgra, ((top + y) * page.Width + x) * 4))
                    {
                        band[y * widthBytes + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }

            output.Write(band);
        }
    }

    /// <summary>
    ///   Darker than mid-grey, by the eye's weighting of red, green and blue.
    /// </summary>
    private static bool IsDark(byte[] bgra, int i) =>
        bgra[i] * 114 + bgra[i + 1] * 587 + bgra[i + 2] * 299 < 128 * 1000;
}
