using PDFtoImage;
using SkiaSharp;

namespace PeltaZa.LPS.Core.Printing.Jobs.Rendering;

/// <summary>
///   Turns the pages of a PDF into pixels, at the width the printer prints,
///   for every transport that cannot hand the PDF itself to a spooler.
/// </summary>
public interface IPdfRenderer
{
    int GetPageCount(byte[] pdf);

    RenderedPage Render(byte[] pdf, int pageIndex, int widthPx);
}

/// <summary>
///   One page as 32-bit BGRA rows, top to bottom, drawn on a white
///   background.
/// </summary>
public sealed record RenderedPage(int Width, int Height, byte[] Bgra);

/// <summary>
///   Renders with PDFium, through PDFtoImage, at the width asked and the
///   page's own aspect ratio.
/// </summary>
public sealed class PdfRenderer : IPdfRenderer
{
    public int GetPageCount(byte[] pdf) => Conversion.GetPageCount(pdf);

    public RenderedPage Render(byte[] pdf, int pageIndex, int widthPx)
    {
        using SKBitmap bitmap = Conversion.ToImage(
            pdf,
            pageIndex,
            options: new RenderOptions(Width: widthPx, WithAspectRatio: true, BackgroundColor: SKColors.White));
        using SKBitmap bgra = bitmap.Copy(SKColorType.Bgra8888);

        return new RenderedPage(bgra.Width, bgra.Height, bgra.Bytes);
    }
}
