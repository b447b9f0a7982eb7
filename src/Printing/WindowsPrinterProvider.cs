/*
 * Lists the Windows spooler's local and connected printers as PrinterInfo values, with each one's
 * status flags turned into the same "stopped", "processing" and "idle" words CUPS printers use.
 * GetPrintersAsync checks the platform, then runs the blocking native listing on a pool thread.
 * WinspoolInterop reads PRINTER_INFO_2 records into SpoolerPrinter values, and Read marks the one
 * whose name matches the default printer's. Each native listing call is made twice: first to learn
 * the buffer size, then to fill an unmanaged buffer that a finally block frees.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PeltaZa.LPS.Core.Printing;

/// <summary>
/// The Windows spooler's printers, local and connections, reported in the same status words as
/// the macOS ones (<see cref="CupsMapping"/>).
/// </summary>
public sealed class WindowsPrinterProvider : IPrinterProvider
{
    /// <summary>
    /// PRINTER_STATUS bit values; the flags not listed here are ignored by StatusOf.
    /// </summary>
    private const uint Paused = 0x1, Error = 0x2, PendingDeletion = 0x4, PaperJam = 0x8, PaperOut = 0x10,
        PaperProblem = 0x40, Offline = 0x80, IoActive = 0x100, Busy = 0x200, Printing = 0x400,
        OutputBinFull = 0x800, NotAvailable = 0x1000, Processing = 0x4000, NoToner = 0x40000,
        UserIntervention = 0x100000, DoorOpen = 0x400000;

    /// <summary>Every PRINTER_STATUS flag that keeps the printer from printing.</summary>
    private const uint Stopped = Paused | Error | PendingDeletion | PaperJam | PaperOut | PaperProblem
        | Offline | OutputBinFull | NotAvailable | NoToner | UserIntervention | DoorOpen;

    public string Name => "windows";

    public PrinterSource Source => PrinterSource.Os;

    public bool IsSupported => OperatingSystem.IsWindows();

    public Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken ct)
    {
        // The method is not async, so this throws straight to the caller rather than inside the
        // returned task.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The print spooler is only available on Windows.");
        // The token only stops a run that has not started; once Read is running, the native
        // listing runs to the end.
        return Task.Run(Read, ct);
    }

    /// <summary>The spooler's PRINTER_STATUS flags in the words CUPS printers are reported in.</summary>
    internal static string StatusOf(uint status) =>
        (status & Stopped) != 0 ? "stopped"
        : (status & (Printing | Processing | Busy | IoActive)) != 0 ? "processing"
        : "idle";

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<PrinterInfo> Read()
    {
        // Read once per listing. When it is null, string.Equals is false for every name, so no
        // printer is marked default.
        var defaultPrinter = WinspoolInterop.GetDefaultPrinter();
        return WinspoolInterop.GetPrinters()
            .Select(printer => new PrinterInfo
            {
                Name = printer.Name,
                Source = PrinterSource.Os,
                Driver = printer.Driver,
                // The port name ("IP_192.168.1.20", "USB001") stands in for a URI, so the
                // registry can pair a TCP/IP port with the same printer found over mDNS.
                Uri = printer.Port,
                Location = printer.Location,
                IsDefault = string.Equals(printer.Name, defaultPrinter, StringComparison.OrdinalIgnoreCase),
                Status = StatusOf(printer.Status),
            })
            .ToList();
    }
}

[SupportedOSPlatform("windows")]
internal static partial class WinspoolInterop
{
    private const string Lib = "winspool.drv";

    /// <summary>
    /// Local printers and connections to shared printers together; one flag alone would drop the
    /// other kind.
    /// </summary>
    private const uint EnumLocal = 0x2;
    private const uint EnumConnections = 0x4;

    /// <summary>
    /// Every field up to AveragePpm must stay, even the unused ones, because Marshal.SizeOf of this
    /// struct is the stride between records in the buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PrinterInfo2
    {
        public nint ServerName;
        public nint PrinterName;
        public nint ShareName;
        public nint PortName;
        public nint DriverName;
        public nint Comment;
        public nint Location;
        public nint DevMode;
        public nint SepFile;
        public nint PrintProcessor;
        public nint Datatype;
        public nint Parameters;
        public nint SecurityDescriptor;
        public uint Attributes;
        public uint Priority;
        public uint DefaultPriority;
        public uint StartTime;
        public uint UntilTime;
        public uint Status;
        public uint Jobs;
        public uint AveragePpm;
    }

    [LibraryImport(Lib, EntryPoint = "EnumPrintersW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool EnumPrinters(uint flags, string? name, uint level, nint buffer, int size, out int needed, out int returned);

    [LibraryImport(Lib, EntryPoint = "GetDefaultPrinterW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetDefaultPrinter(nint buffer, ref int size);

    [LibraryImport(Lib, EntryPoint = "OpenPrinterW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool OpenPrinter(string printerName, out nint printer, nint defaults);

    [LibraryImport(Lib, EntryPoint = "ClosePrinter")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ClosePrinter(nint printer);

    public static IReadOnlyList<SpoolerPrinter> GetPrinters()
    {
        // With no buffer, this call only reports the bytes needed, so its return value is ignored.
        // A needed size of zero or less gives an empty list.
        EnumPrinters(EnumLocal | EnumConnections, null, 2, nint.Zero, 0, out var needed, out _);
        if (needed <= 0)
            return Array.Empty<SpoolerPrinter>();

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(EnumLocal | EnumConnections, null, 2, buffer, needed, out _, out var count))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "The spooler would not list its printers.");

            var result = new List<SpoolerPrinter>(count);
            // Record i starts at buffer + i * size. The strings its pointers reach lie in the same
            // buffer, so they are all copied out before the finally frees it.
            var size = Marshal.SizeOf<PrinterInfo2>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<PrinterInfo2>(buffer + (i * size));
                var name = Marshal.PtrToStringUni(info.PrinterName);
                // An entry without a name cannot be addressed by OpenPrinter or matched to the
                // default, so it is skipped.
                if (string.IsNullOrEmpty(name))
                    continue;
                result.Add(new SpoolerPrinter(
                    name,
                    Marshal.PtrToStringUni(info.DriverName),
                    Marshal.PtrToStringUni(info.PortName),
                    Marshal.PtrToStringUni(info.Location),
                    info.Status));
            }
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <returns>The default printer's name, or null when there is none.</returns>
    public static string? GetDefaultPrinter()
    {
        var size = 0;
        // The first call only reports the length. It gives a size of zero or less when there is no
        // default printer.
        GetDefaultPrinter(nint.Zero, ref size);
        if (size <= 0)
            return null;

        // The size is counted in UTF-16 characters, so the buffer needs twice as many bytes: a
        // size of 12 gives 24 bytes.
        var buffer = Marshal.AllocHGlobal(size * sizeof(char));
        try
        {
            // A failed second call reads as "no default" rather than as an error.
            return GetDefaultPrinter(buffer, ref size) ? Marshal.PtrToStringUni(buffer) : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}

/// <summary>
/// Managed copies of one spooler record, so that they outlive the unmanaged buffer they were read
/// from.
/// </summary>
internal sealed record SpoolerPrinter(
    string Name,
    string? Driver,
    string? Port,
    string? Location,
    uint Status);
