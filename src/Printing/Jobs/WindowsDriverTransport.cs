using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ComponentModel;
using PeltaZa.LPS.Core.Printing.Jobs.Rendering;

namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   Prints through the Windows spooler with nothing but GDI. No child process,
///   no print-ticket interface: a DC, the driver's own numbers off it, and
///   draw.
/// </summary>
public sealed class WindowsDriverTransport : IPrintTransport
{
    private readonly IPdfRenderer _renderer;

    public WindowsDriverTransport(IPdfRenderer renderer)
    {
        _renderer = renderer;
    }

    public string Name => "windows-driver";

    public bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>
    /// Only printers the OS itself lists can be reached through its spooler.
    /// </summary>
    public bool CanSend(PrinterInfo printer) => printer.Source == PrinterSource.Os;

    public Task<TransportResult> SendAsync(
        PrinterInfo printer,
        byte[] pdf,
        int copies,
        CancellationToken ct)
    {
        // This runs before Task.Run, so a call off Windows fails at once with a clear exception.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "The print spooler is only available on Windows.");
        }

        // Rendering and drawing run on the thread pool; the per-printer
        // PrintQueue is what keeps two of these from overlapping each other.
        return Task.Run(() => Send(printer.Name, pdf, copies), ct);
    }

    public Task<PrintJob> RefreshAsync(PrintJob job, PrinterInfo printer, CancellationToken ct)
    {
        // Without a spooler job id there is nothing to look up.
        if (!OperatingSystem.IsWindows() || job.SpoolerJobId is null)
        {
            return Task.FromResult(job);
        }

        if (!WinspoolJobInterop.TryGetStatus(printer.Name, job.SpoolerJobId.Value, out uint status))
        {
            // GetJob fails once the job has left the queue, which is the normal
            // end of a job that spooled cleanly.
            return Task.FromResult(job with
            {
                State = PrintJobState.Completed,
                StatusSource = PrintStatusSource.Spooler,
            });
        }

        (PrintJobState state, string message) = WinspoolJobInterop.ToJobState(status);
        return Task.FromResult(job with
        {
            State = state,
            StatusSource = PrintStatusSource.Spooler,
            Message = message,
        });
    }

    [SupportedOSPlatform("windows")]
    private TransportResult Send(string printerName, byte[] pdf, int copies)
    {
        // A printer DC opened this way uses the printer's default settings, including its default
        // paper.
        nint hdc = GdiInterop.CreateDC(null, printerName, null, nint.Zero);
        if (hdc == nint.Zero)
        {
            throw new Win32Exception(
                Marshal.GetLastWin32Error(),
                $"The printer {printerName} would not open. It may have been removed.");
        }

        try
        {
            DeviceGeometry geometry = GdiInterop.ReadGeometry(hdc);
            // HorzResPx is the render width in pixels. A width of zero or less would give nothing
            // to draw.
            if (geometry.HorzResPx <= 0)
            {
                throw new InvalidOperationException(
                    $"The driver for {printerName} reports no printable width.");
            }

            // Rendered at the driver's own printable width, so nothing is
            // scaled afterwards.
            //
            // Every page is rendered before the document is started, so a
            // corrupt document fails here loudly instead of handing the driver
            // a half-drawn ticket.
            int pageCount = _renderer.GetPageCount(pdf);
            // Every page is held in memory at once, at 4 bytes per pixel. For example, 576 px wide
            // by 2000 rows is 4,608,000 bytes per page.
            var rendered = new RenderedPage[pageCount];
            for (int i = 0; i < pageCount; i++)
            {
                rendered[i] = _renderer.Render(pdf, i, geometry.HorzResPx);
            }

            // A ticket that is not a fixed size only fits the page if the
            // driver is given a page the right length; the tallest page of
            // this ticket says what length is needed.
            int tallestPage = rendered.Max(page => page.Height);
            // Null means the driver's default paper already fits the tallest page.
            int? lengthTenthsMm = PageFitting.PaperLengthTenthsMm(tallestPage, geometry);
            if (lengthTenthsMm is null)
            {
                // A standard fixed size — Letter, A4 — the driver knows it.
                return Printed(hdc, printerName, rendered, copies, pageCount);
            }

            // The device's own default paper fixes the length, so a ticket
            // that needs a different one gets a DC built on a modified
            // DEVMODE. The width stays the printer's own.
            GdiInterop.DeleteDC(hdc);
            // Zeroed so the outer finally does not delete the same DC a second time.
            hdc = nint.Zero;

            nint tailored = DevModeInterop.CreateDCWithPaperLength(printerName, lengthTenthsMm.Value);
            if (tailored == nint.Zero)
            {
                // Integer division drops the last digit, so 1234 tenths is reported as 123mm.
                throw new InvalidOperationException(
                    $"The driver for {printerName} would not accept a " +
                    $"{lengthTenthsMm.Value / 10}mm page for a ticket that needs one.");
            }

            try
            {
                return Printed(tailored, printerName, rendered, copies, pageCount);
            }
            finally
            {
                GdiInterop.DeleteDC(tailored);
            }
        }
        finally
        {
            if (hdc != nint.Zero)
            {
                GdiInterop.DeleteDC(hdc);
            }
        }
    }

    /// <summary>
    ///   A job the spooler accepted, reported as spooled together with the
    ///   spooler's job id. Whether it actually printed is read back by
    ///   <see cref="RefreshAsync"/>.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static TransportResult Printed(
        nint hdc,
        string printerName,
        RenderedPage[] rendered,
        int copies,
        int pages) =>
        new(PrintJobState.Spooled, PrintStatusSource.Spooler, pages, Print(hdc, printerName, rendered, copies));

    [SupportedOSPlatform("windows")]
    private static int Print(nint hdc, string printerName, RenderedPage[] pages, int copies)
    {
        // This unmanaged UTF-16 copy must outlive EndDoc. It is freed only in the finally.
        nint docName = Marshal.StringToHGlobalUni("PeltaZa LPS — " + printerName);
        try
        {
            // The DOCINFO structure must carry its own size in bytes.
            var doc = new DocInfo { Size = Marshal.SizeOf<DocInfo>(), DocName = docName };

            // A positive return is the spooler's job id for this document. It comes back out of
            // Print as SpoolerJobId.
            int startDoc = GdiInterop.StartDoc(hdc, in doc);
            if (startDoc <= 0)
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "The spooler refused the document.");
            }

            try
            {
                // Copies are drawn as repeated page sets inside one document. For example, 3
                // copies of 2 pages is 6 pages, collated.
                for (int copy = 0; copy < copies; copy++)
                {
                    foreach (RenderedPage page in pages)
                    {
                        DrawPage(hdc, page);
                    }
                }

                if (GdiInterop.EndDoc(hdc) <= 0)
                {
                    throw new Win32Exception(
                        Marshal.GetLastWin32Error(),
                        "The document could not be closed.");
                }

                return startDoc;
            }
            catch
            {
                // This closes the partly written document before the original exception is
                // rethrown. Its own result is ignored.
                GdiInterop.EndDoc(hdc);
                throw;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(docName);
        }
    }

    [SupportedOSPlatform("windows")]
    private static unsafe void DrawPage(nint hdc, RenderedPage page)
    {
        if (GdiInterop.StartPage(hdc) <= 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "A page could not be started.");
        }

        // The header describes 32-bit uncompressed pixels, so Bgra must hold Width * Height * 4
        // bytes.
        var info = new BitmapInfoHeader
        {
            Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
            Width = page.Width,
            Height = -page.Height,   // negative: rows from the top
            Planes = 1,
            BitCount = 32,
            Compression = 0,         // BI_RGB
        };

        // Pinned so the GC cannot move the pixel array while GDI reads it.
        fixed (byte* pixels = page.Bgra)
        {
            // Source and destination rectangles are the same size, so the page is copied 1:1 with
            // no scaling.
            int rows = GdiInterop.StretchDIBits(
                hdc,
                0, 0, page.Width, page.Height,
                0, 0, page.Width, page.Height,
                (nint)pixels,
                in info,
                0 /* DIB_RGB_COLORS */,
                0x00CC0020 /* SRCCOPY */);

            // The return value is the number of scan lines copied. Zero means nothing reached the
            // page.
            if (rows == 0)
            {
                throw new Win32Exception(
                    Marshal.GetLastWin32Error(),
                    "The ticket could not be drawn onto the page.");
            }
        }

        if (GdiInterop.EndPage(hdc) <= 0)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "A page could not be finished.");
        }
    }
}
