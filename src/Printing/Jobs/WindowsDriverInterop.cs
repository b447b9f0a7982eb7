using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   The GDI calls <see cref="WindowsDriverTransport"/> prints with: a DC on
///   the printer, a document of pages, and a bitmap stretched onto each.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class GdiInterop
{
    private const string Lib = "gdi32.dll";

    private const int HorzRes = 8;
    private const int VertRes = 10;
    private const int LogPixelsY = 90;
    private const int PhysicalHeight = 111;

    [LibraryImport(Lib, EntryPoint = "CreateDCW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    public static partial nint CreateDC(string? driver, string device, string? port, nint devMode);

    [LibraryImport(Lib, EntryPoint = "DeleteDC")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool DeleteDC(nint hdc);

    [LibraryImport(Lib, EntryPoint = "StartDocW", SetLastError = true)]
    public static partial int StartDoc(nint hdc, in DocInfo doc);

    [LibraryImport(Lib, EntryPoint = "EndDoc", SetLastError = true)]
    public static partial int EndDoc(nint hdc);

    [LibraryImport(Lib, EntryPoint = "StartPage", SetLastError = true)]
    public static partial int StartPage(nint hdc);

    [LibraryImport(Lib, EntryPoint = "EndPage", SetLastError = true)]
    public static partial int EndPage(nint hdc);

    [LibraryImport(Lib, EntryPoint = "StretchDIBits", SetLastError = true)]
    public static partial int StretchDIBits(
        nint hdc,
        int xDest, int yDest, int destWidth, int destHeight,
        int xSrc, int ySrc, int srcWidth, int srcHeight,
        nint bits,
        in BitmapInfoHeader info,
        uint usage,
        uint rop);

    [LibraryImport(Lib, EntryPoint = "GetDeviceCaps")]
    private static partial int GetDeviceCaps(nint hdc, int index);

    /// <summary>The driver's own numbers for the page this DC prints on.</summary>
    public static DeviceGeometry ReadGeometry(nint hdc) => new(
        GetDeviceCaps(hdc, HorzRes),
        GetDeviceCaps(hdc, VertRes),
        GetDeviceCaps(hdc, PhysicalHeight),
        GetDeviceCaps(hdc, LogPixelsY));
}

/// <summary>
///   A printer DC's page, in device pixels: the printable width and height,
///   the whole sheet's height with its unprintable margins, and the vertical
///   resolution.
/// </summary>
public sealed record DeviceGeometry(int HorzResPx, int VertResPx, int PhysicalHeightPx, int DpiY);

/// <summary>DOCINFOW.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct DocInfo
{
    public int Size;
    public nint DocName;
    public nint Output;
    public nint Datatype;
    public uint Type;
}

/// <summary>BITMAPINFOHEADER.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct BitmapInfoHeader
{
    public uint Size;
    public int Width;
    public int Height;
    public ushort Planes;
    public ushort BitCount;
    public uint Compression;
    public uint SizeImage;
    public int XPelsPerMeter;
    public int YPelsPerMeter;
    public uint ClrUsed;
    public uint ClrImportant;
}

/// <summary>
///   Whether a ticket fits the page the driver offers, and, when it does
///   not, the paper length that holds it.
/// </summary>
public static class PageFitting
{
    /// <returns>
    ///   Null when the tallest page fits the driver's printable height;
    ///   otherwise the paper length, in tenths of a millimetre, that holds it
    ///   with the unprintable margins above and below.
    /// </returns>
    public static int? PaperLengthTenthsMm(int tallestPagePx, DeviceGeometry geometry)
    {
        if (tallestPagePx <= geometry.VertResPx)
        {
            return null;
        }

        int sheetPx = tallestPagePx + (geometry.PhysicalHeightPx - geometry.VertResPx);
        return (int)Math.Ceiling(sheetPx * 254.0 / geometry.DpiY);
    }
}

/// <summary>
///   A DC on a page of a given length, for a ticket longer than the
///   printer's default paper.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class DevModeInterop
{
    /// <summary>Offsets in DEVMODEW, after its 32-character device name.</summary>
    private const int FieldsOffset = 72;
    private const int PaperLengthOffset = 80;

    private const int DmPaperLength = 0x4;
    private const uint DmOutBuffer = 2;
    private const uint DmInBuffer = 8;
    private const int IdOk = 1;

    [LibraryImport("winspool.drv", EntryPoint = "DocumentPropertiesW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int DocumentProperties(nint hwnd, nint printer, string deviceName, nint devModeOutput, nint devModeInput, uint mode);

    /// <summary>
    ///   The printer's default DEVMODE with its paper length set and its
    ///   width left alone, merged by the driver, then a DC on it.
    /// </summary>
    /// <returns>The DC, or zero when the driver refuses.</returns>
    public static nint CreateDCWithPaperLength(string printerName, int lengthTenthsMm)
    {
        if (!WinspoolInterop.OpenPrinter(printerName, out nint printer, nint.Zero))
        {
            return nint.Zero;
        }

        nint devMode = nint.Zero;
        try
        {
            int size = DocumentProperties(nint.Zero, printer, printerName, nint.Zero, nint.Zero, 0);
            if (size <= 0)
            {
                return nint.Zero;
            }

            devMode = Marshal.AllocHGlobal(size);
            if (DocumentProperties(nint.Zero, printer, printerName, devMode, nint.Zero, DmOutBuffer) != IdOk)
            {
                return nint.Zero;
            }

            Marshal.WriteInt32(devMode, FieldsOffset, Marshal.ReadInt32(devMode, FieldsOffset) | DmPaperLength);
            Marshal.WriteInt16(devMode, PaperLengthOffset, (short)Math.Min(lengthTenthsMm, short.MaxValue));

            if (DocumentProperties(nint.Zero, printer, printerName, devMode, devMode, DmInBuffer | DmOutBuffer) != IdOk)
            {
                return nint.Zero;
            }

            return GdiInterop.CreateDC(null, printerName, null, devMode);
        }
        finally
        {
            if (devMode != nint.Zero)
            {
                Marshal.FreeHGlobal(devMode);
            }

            WinspoolInterop.ClosePrinter(printer);
        }
    }
}

/// <summary>
///   A spooled job's state, read back from the spooler.
/// </summary>
internal static partial class WinspoolJobInterop
{
    private const uint Error = 0x2, Deleting = 0x4, Printing = 0x10, Offline = 0x20, PaperOut = 0x40,
        Printed = 0x80, Deleted = 0x100, UserIntervention = 0x400, Complete = 0x1000;

    /// <summary>JOB_INFO_1W, up to the status.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct JobInfo1
    {
        public uint JobId;
        public nint PrinterName;
        public nint MachineName;
        public nint UserName;
        public nint Document;
        public nint Datatype;
        public nint StatusText;
        public uint Status;
    }

    [LibraryImport("winspool.drv", EntryPoint = "GetJobW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetJob(nint printer, uint jobId, uint level, nint buffer, int size, out int needed);

    /// <returns>False when the spooler no longer has the job.</returns>
    [SupportedOSPlatform("windows")]
    public static bool TryGetStatus(string printerName, int jobId, out uint status)
    {
        status = 0;
        if (!WinspoolInterop.OpenPrinter(printerName, out nint printer, nint.Zero))
        {
            return false;
        }

        try
        {
            GetJob(printer, (uint)jobId, 1, nint.Zero, 0, out int needed);
            if (needed <= 0)
            {
                return false;
            }

            nint buffer = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetJob(printer, (uint)jobId, 1, buffer, needed, out _))
                {
                    return false;
                }

                status = Marshal.PtrToStructure<JobInfo1>(buffer).Status;
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            WinspoolInterop.ClosePrinter(printer);
        }
    }

    /// <summary>
    ///   JOB_STATUS flags as a state, and what the client is told. A job the
    ///   printer is stuck on is still printing: what it waits for is in the
    ///   message.
    /// </summary>
    public static (PrintJobState State, string Message) ToJobState(uint status)
    {
        if ((status & (Printed | Complete)) != 0)
        {
            return (PrintJobState.Completed, "Printed.");
        }

        if ((status & (Deleting | Deleted)) != 0)
        {
            return (PrintJobState.Failed, "The job was cancelled.");
        }

        if ((status & PaperOut) != 0)
        {
            return (PrintJobState.Printing, "The printer is out of paper.");
        }

        if ((status & Offline) != 0)
        {
            return (PrintJobState.Printing, "The printer is offline.");
        }

        if ((status & (Error | UserIntervention)) != 0)
        {
            return (PrintJobState.Printing, "The printer needs attention.");
        }

        return (status & Printing) != 0
            ? (PrintJobState.Printing, "Printing.")
            : (PrintJobState.Spooled, "Waiting in the spooler.");
    }
}
