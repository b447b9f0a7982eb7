using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PeltaZa.LPS.Core.Printing;

[SupportedOSPlatform("macos")]
internal static partial class CupsInterop
{
    private const string Lib = "libcups.2.dylib";

    [StructLayout(LayoutKind.Sequential)]
    private struct CupsDest
    {
        public nint Name;
        public nint Instance;
        public int IsDefault;
        public int NumOptions;
        public nint Options;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CupsOption
    {
        public nint Name;
        public nint Value;
    }

    [LibraryImport(Lib, EntryPoint = "cupsGetDests2", SetLastError = false)]
    private static partial int CupsGetDests2(nint http, out nint dests);

    [LibraryImport(Lib, EntryPoint = "cupsFreeDests", SetLastError = false)]
    private static partial void CupsFreeDests(int numDests, nint dests);

    public static IReadOnlyList<CupsDestination> GetDestinations()
    {
        var count = CupsGetDests2(nint.Zero, out var destsPtr);
        if (destsPtr == nint.Zero)
            return Array.Empty<CupsDestination>();

        try
        {
            var result = new List<CupsDestination>(count);
            var size = Marshal.SizeOf<CupsDest>();
            for (var i = 0; i < count; i++)
            {
                var dest = Marshal.PtrToStructure<CupsDest>(destsPtr + (i * size));
                var name = Marshal.PtrToStringUTF8(dest.Name);
                if (string.IsNullOrEmpty(name))
                    continue;
                result.Add(new CupsDestination(
                    name,
                    Marshal.PtrToStringUTF8(dest.Instance),
                    dest.IsDefault != 0,
                    ReadOptions(dest.Options, dest.NumOptions)));
            }
            return result;
        }
        finally
        {
            CupsFreeDests(count, destsPtr);
        }
    }

    private static Dictionary<string, string> ReadOptions(nint options, int count)
    {
        var map = new Dictionary<string, string>(count, StringComparer.OrdinalIgnoreCase);
        if (options == nint.Zero)
            return map;
        var size = Marshal.SizeOf<CupsOption>();
        for (var i = 0; i < count; i++)
        {
            var opt = Marshal.PtrToStructure<CupsOption>(options + (i * size));
            var key = Marshal.PtrToStringUTF8(opt.Name);
            if (string.IsNullOrEmpty(key)) continue;
            map[key] = Marshal.PtrToStringUTF8(opt.Value) ?? string.Empty;
        }
        return map;
    }
}

internal sealed record CupsDestination(
    string Name,
    string Instance,
    bool IsDefault,
    IReadOnlyDictionary<string, string> Options);

internal static class CupsMapping
{
    public static PrinterInfo ToPrinterInfo(CupsDestination dest) => new()
    {
        Name = string.IsNullOrWhiteSpace(dest.Instance)
            ? dest.Name
            : $"{dest.Name}/{dest.Instance}",
        DisplayName = Option(dest, "printer-info"),
        Source = PrinterSource.Os,
        Driver = Option(dest, "printer-make-and-model"),
        Uri = Option(dest, "device-uri"),
        Location = Option(dest, "printer-location"),
        IsDefault = dest.IsDefault,
        Status = State(Option(dest, "printer-state"))
    };

    public static bool IsRawQueue(string? makeAndModel) =>
        string.Equals(makeAndModel?.Trim(), "Local Raw Printer", StringComparison.OrdinalIgnoreCase);

    private static string? Option(CupsDestination dest, string key)
    {
        foreach (var (k, v) in dest.Options)
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(v) ? null : v;
        return null;
    }

    private static string? State(string? state) => state switch
    {
        "3" => "idle",
        "4" => "processing",
        "5" => "stopped",
        _ => state
    };
}
