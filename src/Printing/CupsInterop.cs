/*
 * Lists the macOS CUPS printer queues, reads a queue's PPD, submits documents and looks up job
 * states through the CUPS client library. Each public method gets a native array or a temporary
 * file from CUPS, copies what it needs into managed values, and frees or deletes it in a finally
 * block, so the native memory or file is released even when reading throws. A printer name may end
 * in "/instance"; QueueOf strips that before any call that addresses a queue, and CupsMapping adds
 * it back when it builds a PrinterInfo from a CupsDestination.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PeltaZa.LPS.Core.Printing;

[SupportedOSPlatform("macos")]
internal static partial class CupsInterop
{
    private const string Lib = "libcups.2.dylib";

    /// <summary>
    /// Field order and types must match the library's cups_dest_t, because GetDestinations steps
    /// through the native array with Marshal.SizeOf of this struct as the stride.
    /// </summary>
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

    /// <summary>
    /// Mirrors cups_job_t for JobState's pointer walk; the three time fields are 64-bit, as time_t
    /// is on 64-bit macOS, so a wrong field order or width shifts every element after the first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CupsJob
    {
        public int Id;
        public nint Dest;
        public nint Title;
        public nint User;
        public nint Format;
        public int State;
        public int Size;
        public int Priority;
        public long CompletedTime;
        public long CreationTime;
        public long ProcessingTime;
    }

    /// <summary>CUPS_WHICHJOBS_ALL: completed jobs too, for as long as CUPS keeps their history.</summary>
    private const int WhichJobsAll = -1;

    [LibraryImport(Lib, EntryPoint = "cupsGetPPD", StringMarshalling = StringMarshalling.Utf8, SetLastError = false)]
    private static partial nint CupsGetPPD(string name);

    /// <summary>
    /// cupsAddOption can reallocate the array and returns the new option count, so the caller must
    /// keep both the count and the updated pointer to pass to cupsFreeOptions.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "cupsAddOption", StringMarshalling = StringMarshalling.Utf8, SetLastError = false)]
    private static partial int CupsAddOption(string name, string value, int numOptions, ref nint options);

    [LibraryImport(Lib, EntryPoint = "cupsFreeOptions", SetLastError = false)]
    private static partial void CupsFreeOptions(int numOptions, nint options);

    [LibraryImport(Lib, EntryPoint = "cupsPrintFile", StringMarshalling = StringMarshalling.Utf8, SetLastError = false)]
    private static partial int CupsPrintFile(string name, string filename, string title, int numOptions, nint options);

    [LibraryImport(Lib, EntryPoint = "cupsGetJobs2", StringMarshalling = StringMarshalling.Utf8, SetLastError = false)]
    private static partial int CupsGetJobs2(nint http, out nint jobs, string name, int myJobs, int whichJobs);

    [LibraryImport(Lib, EntryPoint = "cupsFreeJobs", SetLastError = false)]
    private static partial void CupsFreeJobs(int numJobs, nint jobs);

    [LibraryImport(Lib, EntryPoint = "cupsLastErrorString", SetLastError = false)]
    private static partial nint CupsLastErrorString();

    /// <summary>The text of a queue's PPD, or null when it has none (a raw queue, an IPP Everywhere one).</summary>
    public static string? ReadPpd(string printerName)
    {
        // PtrToStringUTF8 yields null for a null pointer, so a queue with no PPD takes the null
        // return below and no file is read or deleted.
        var path = Marshal.PtrToStringUTF8(CupsGetPPD(QueueOf(printerName)));
        if (string.IsNullOrEmpty(path))
            return null;
        try
        {
            return File.ReadAllText(path);
        }
        finally
        {
            // Running in finally removes the temporary copy whether or not the read succeeds.
            File.Delete(path); // a copy CUPS made for the caller
        }
    }

    /// <summary>
    /// Hands a document to a queue: raw data goes to the printer untouched, anything else through
    /// the queue's filters with its copies.
    /// </summary>
    /// <returns>The CUPS job id.</returns>
    public static int Print(string printerName, byte[] document, string title, bool raw, int copies)
    {
        // cupsPrintFile takes a path, not bytes, so the document goes through a temporary file
        // that GetTempFileName has already created empty.
        var path = Path.GetTempFileName();
        var options = nint.Zero;
        var count = 0;
        try
        {
            File.WriteAllBytes(path, document);
            // Exactly one option is added, so count goes from 0 to 1. A raw job sends raw=true and
            // ignores copies; otherwise copies is formatted with the invariant culture, so 2
            // becomes "2" in any locale.
            count = raw
                ? CupsAddOption("raw", "true", count, ref options)
                : CupsAddOption("copies", copies.ToString(System.Globalization.CultureInfo.InvariantCulture), count, ref options);
            // A return of 0 means CUPS refused the job, and cupsLastErrorString then describes the
            // failure.
            var job = CupsPrintFile(QueueOf(printerName), path, title, count, options);
            if (job == 0)
                throw new InvalidOperationException(
                    $"CUPS refused the job for {printerName}: {Marshal.PtrToStringUTF8(CupsLastErrorString())}");
            return job;
        }
        finally
        {
            // If WriteAllBytes throws first, count is still 0 and options is zero, so this frees
            // an empty option list.
            CupsFreeOptions(count, options);
            File.Delete(path);
        }
    }

    /// <returns>The job's IPP state (3 pending to 9 completed), or null when CUPS no longer lists it.</returns>
    public static int? JobState(string printerName, int jobId)
    {
        // myJobs 0 asks for every user's jobs, and WhichJobsAll keeps completed jobs in the list,
        // so a job that has already finished can still report its state 9.
        var count = CupsGetJobs2(nint.Zero, out var jobs, QueueOf(printerName), 0, WhichJobsAll);
        if (jobs == nint.Zero)
            return null;
        try
        {
            var size = Marshal.SizeOf<CupsJob>();
            for (var i = 0; i < count; i++)
            {
                // Element i starts at jobs + i * size; for example, the third job is read at jobs
                // + 2 * size.
                var job = Marshal.PtrToStructure<CupsJob>(jobs + (i * size));
                if (job.Id == jobId)
                    return job.State;
            }
            return null;
        }
        finally
        {
            CupsFreeJobs(count, jobs);
        }
    }

    /// <summary>The queue behind a printer name, which carries "/instance" for a CUPS instance.</summary>
    private static string QueueOf(string printerName) => printerName.Split('/')[0];

    /// <summary>
    /// Returns an empty array when CUPS hands back no destination array; entries with no name are
    /// skipped, so the list can be shorter than count.
    /// </summary>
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
        // Keys compare ignoring case, and a repeated key keeps the last value read; an option
        // whose value pointer is null is stored as an empty string.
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
    /// <summary>
    /// A non-blank instance produces "queue/instance", for example "Office/duplex", which QueueOf
    /// splits back to "Office" before it calls CUPS.
    /// </summary>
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

    /// <summary>
    /// True only for that make-and-model text, ignoring surrounding whitespace and case; null input
    /// is false.
    /// </summary>
    public static bool IsRawQueue(string? makeAndModel) =>
        string.Equals(makeAndModel?.Trim(), "Local Raw Printer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Linear scan over the options; blank values come back as null, so PrinterInfo fields stay
    /// null instead of empty.
    /// </summary>
    private static string? Option(CupsDestination dest, string key)
    {
        foreach (var (k, v) in dest.Options)
            if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                return string.IsNullOrWhiteSpace(v) ? null : v;
        return null;
    }

    /// <summary>
    /// Maps the IPP printer-state numbers 3, 4 and 5 to words; any other value, including null,
    /// passes through unchanged.
    /// </summary>
    private static string? State(string? state) => state switch
    {
        "3" => "idle",
        "4" => "processing",
        "5" => "stopped",
        _ => state
    };
}
