using System.Text.RegularExpressions;

namespace PeltaZa.LPS.Core.Printing;

public sealed class PrinterRegistry
{
    /// <summary>
    /// Only URIs with these schemes have their parsed host used as an identity; any other URI falls
    /// back to the first dotted quad found in it.
    /// </summary>
    private static readonly HashSet<string> NetworkSchemes = new(StringComparer.OrdinalIgnoreCase)
    {
        "ipp", "ipps", "http", "https", "socket", "lpd", "lpr",
    };

    /// <summary>
    /// The lookarounds reject a match inside a longer run of digits and dots, so "1.2.3.4.5" yields
    /// nothing. Octets above 255 still match.
    /// </summary>
    private static readonly Regex IPv4 = new(
        @"(?<![\d.])\d{1,3}(?:\.\d{1,3}){3}(?![\d.])",
        RegexOptions.Compiled);

    private readonly IReadOnlyList<IPrinterProvider> _providers;

    public PrinterRegistry(IEnumerable<IPrinterProvider> providers)
    {
        _providers = providers.ToList();
    }

    public async Task<PrinterQueryResult> GetPrintersAsync(
        PrinterSource? only,
        CancellationToken ct)
    {
        var active = _providers
            .Where(p => p.IsSupported && (only is null || p.Source == only.Value))
            .ToList();

        var errors = new List<ProviderError>();
        var found = new List<PrinterInfo>();

        var tasks = active.Select(async provider =>
        {
            try
            {
                var list = await provider.GetPrintersAsync(ct);
                return (provider, list, error: (string?)null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of the caller's token aborts the whole query; a provider's own
                // timeout or cancellation lands in the error list instead.
                throw;
            }
            catch (Exception ex)
            {
                // A failing provider contributes no printers but leaves the other providers'
                // results intact.
                return (provider, list: (IReadOnlyList<PrinterInfo>)[], error: ex.Message);
            }
        });

        // Results come back in provider order, which decides which network entry wins a name
        // clash.
        var results = await Task.WhenAll(tasks);

        foreach (var (provider, list, error) in results)
        {
            if (error is not null)
                errors.Add(new ProviderError(provider.Name, error));

            found.AddRange(list);
        }

        return new PrinterQueryResult(Deduplicate(found), errors);
    }

    public async Task<PrinterInfo?> FindAsync(string id, CancellationToken ct)
    {
        var prefix = id.StartsWith("os:", StringComparison.Ordinal) ? PrinterSource.Os
            : id.StartsWith("net:", StringComparison.Ordinal) ? PrinterSource.Network
            : id.StartsWith("usb:", StringComparison.Ordinal) ? PrinterSource.Usb
            : (PrinterSource?)null;

        // An id without a known, case-sensitive prefix finds nothing, and no provider is queried.
        if (prefix is null) return null;
        var result = await GetPrintersAsync(prefix, ct);
        return result.Printers.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Keeps every OS and USB entry and drops network entries that share an identity
    /// with one of them, or that repeat the name of a network entry already kept.
    /// </summary>
    internal static IReadOnlyList<PrinterInfo> Deduplicate(IEnumerable<PrinterInfo> printers)
    {
        var all = printers.ToList();

        // Collected before the loop so a network entry is dropped even when its OS or USB twin
        // comes later in the list.
        var seen = all
            .Where(p => p.Source is PrinterSource.Os or PrinterSource.Usb)
            .SelectMany(IdentitiesOf)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var fallbacks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<PrinterInfo>();

        foreach (var printer in all)
        {
            if (printer.Source is PrinterSource.Os or PrinterSource.Usb)
            {
                kept.Add(printer);
                continue;
            }

            if (IdentitiesOf(printer).Any(seen.Contains))
                continue;

            // Network entries sharing a name, compared case-insensitively, keep only the first,
            // even if their hosts differ.
            if (fallbacks.Add("mdns:" + printer.Name))
                kept.Add(printer);
        }

        return kept;
    }

    private static IEnumerable<string> IdentitiesOf(PrinterInfo printer)
    {
        // A network advertisement is keyed by its service instance name.
        if (printer.Source == PrinterSource.Network)
            yield return "mdns:" + printer.Name;

        var uri = printer.Uri?.Trim();

        if (string.IsNullOrEmpty(uri))
        {
            // Without a URI the name is the only thing left to compare.
            yield return "name:" + printer.Name;
            yield break;
        }

        var instance = ServiceInstance(uri);
        if (instance is not null) yield return "mdns:" + instance;

        var host = NetworkHost(uri);
        if (host is not null) yield return "host:" + host;

        // Neither a service instance nor a host: compare the URI itself.
        if (instance is null && host is null)
            yield return "uri:" + uri.TrimEnd('/');
    }

    /// <summary>
    /// Extracts the mDNS service instance that addresses a printer queue, so it can be
    /// matched against the `Name` of an advertisement.
    /// </summary>
    /// <remarks>
    /// A URI under `.local` embeds the instance as its host label
    /// (`ipp://Office%20Printer._ipp._tcp.local./ipp/print`).
    /// </remarks>
    private static string? ServiceInstance(string uri)
    {
        var scheme = uri.IndexOf("://", StringComparison.Ordinal);
        if (scheme < 0) return null;

        var authority = uri[(scheme + 3)..];

        var end = authority.IndexOfAny(['/', '?', '#']);
        if (end >= 0) authority = authority[..end];

        if (!authority.EndsWith(".local.", StringComparison.OrdinalIgnoreCase) &&
            !authority.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The instance is everything before the first service-type label; it may be
        // percent-encoded, which is why this is decoded.
        var split = authority.IndexOf("._", StringComparison.Ordinal);
        // A leading "._" means there is no instance label to match.
        if (split <= 0) return null;

        // Decoding turns "Office%20Printer" into "Office Printer", the form an advertisement's
        // Name takes.
        return Uri.UnescapeDataString(authority[..split]);
    }

    private static string? NetworkHost(string uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
            NetworkSchemes.Contains(parsed.Scheme))
        {
            // Brackets come off so an IPv6 host compares as a bare address.
            return parsed.Host
                .Trim('[', ']')
                .ToLowerInvariant();
        }

        var match = IPv4.Match(uri);
        return match.Success ? match.Value : null;
    }
}
