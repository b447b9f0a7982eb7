using System.Net;
using System.Net.Sockets;
using Zeroconf;

namespace PeltaZa.LPS.Core.Printing;

/// <summary>
/// mDNS discovery: the printers that advertise themselves on the local network.
/// </summary>
public sealed class MdnsPrinterProvider : IPrinterProvider
{
    /// <summary>The service types a printer advertises under.</summary>
    private static readonly string[] PrinterServices =
    [
        "_ipps._tcp.local.",
        "_ipp._tcp.local.",
        "_printer._tcp.local.",
        "_pdl-datastream._tcp.local.",
    ];

    /// <summary>How long each browse listens for answers.</summary>
    public static readonly TimeSpan BrowseTimeout = TimeSpan.FromSeconds(3);

    public string Name => "mdns";
    public PrinterSource Source => PrinterSource.Network;
    public bool IsSupported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    public async Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken ct)
    {
        // Checked before both browses start, so a cancelled call sends no mDNS queries.
        ct.ThrowIfCancellationRequested();

        // The printer browse and the check for any answers at all run side by
        // side, so together they cost one timeout rather than two.
        var printers = ZeroconfResolver.ResolveAsync(PrinterServices, BrowseTimeout, cancellationToken: ct);
        var anything = AnyServiceTypesAsync(ct);

        // AnyServiceTypesAsync throws only on this call's own cancellation, so a fault from
        // WhenAll comes from the printer browse or from cancellation.
        await Task.WhenAll([printers, anything]);

        // ToPrinterInfo returns null for a host with no address or no known printer service;
        // OfType drops those.
        var found = printers.Result.Select(ToDevice).Select(MdnsMapping.ToPrinterInfo).OfType<PrinterInfo>().ToList();

        // A blocked network throws with a reason instead of returning an empty list that would
        // look like a network without printers.
        if (SilenceDiagnosis(found.Count, anything.Result, OperatingSystem.IsMacOS()) is { } diagnosis)
        {
            throw new InvalidOperationException(diagnosis);
        }
        return found;
    }

    /// <summary>
    /// When neither a printer nor any service type of any kind answered, the
    /// network is not empty but mDNS is blocked, and the message says where to
    /// look on this OS. An unknown count of service types is not treated as
    /// silence.
    /// </summary>
    internal static string? SilenceDiagnosis(int printersFound, int? serviceTypesSeen, bool isMacOs)
    {
        // Only zero printers together with a known zero count of service types counts as silence;
        // null means the count could not be taken.
        if (printersFound > 0 || serviceTypesSeen is null or > 0)
        {
            return null;
        }

        return isMacOs
            ? "No mDNS answers of any kind, which usually means this app has not been granted access to the local network. Check System Settings > Privacy & Security > Local Network. Discovery also needs the signed .app bundle, not the bare executable."
            : "No mDNS answers of any kind, which usually means UDP port 5353 is blocked by the firewall or by the network itself.";
    }

    /// <returns>Null when the enumeration itself could not run, which is a different problem and not silence either way.</returns>
    private static async Task<int?> AnyServiceTypesAsync(CancellationToken ct)
    {
        try
        {
            var domains = await ZeroconfResolver.BrowseDomainsAsync(BrowseTimeout, cancellationToken: ct);
            return domains.Count;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static MdnsDevice ToDevice(IZeroconfHost host) => new(
        host.DisplayName,
        Address(host),
        host.Services.Values.Select(ToService).ToList());

    private static MdnsService ToService(IService service) =>
        new(service.Name, service.Port, Merge(service.Properties));

    /// <summary>The first IPv4 address the host answered with, otherwise whatever address it gave.</summary>
    private static string Address(IZeroconfHost host) =>
        host.IPAddresses.FirstOrDefault(ip => IPAddress.TryParse(ip, out var a) && a.AddressFamily == AddressFamily.InterNetwork)
        ?? host.IPAddress
        ?? string.Empty;

    /// <summary>A service can carry several TXT records; they are united, the first value for a key winning.</summary>
    private static Dictionary<string, string> Merge(IEnumerable<IReadOnlyDictionary<string, string>> properties)
    {
        // Keys are matched case-insensitively, so "RP" and "rp" across two records count as one
        // key, and the first seen is kept.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var set in properties)
        {
            foreach (var (key, value) in set)
            {
                merged.TryAdd(key, value);
            }
        }
        return merged;
    }
}

/// <summary>
/// A printer as Zeroconf resolved it, with its services still untranslated.
/// </summary>
internal sealed record MdnsDevice(string InstanceName, string Host, IReadOnlyList<MdnsService> Services);

/// <summary>One advertised service: its type, where it listens, and its TXT record.</summary>
internal sealed record MdnsService(string ServiceType, int Port, IReadOnlyDictionary<string, string> Txt);

/// <summary>
/// Turns resolved advertisements into printers. Kept apart from
/// <see cref="MdnsPrinterProvider"/> so choosing a service and reading its TXT
/// record can be tested without a network that answers.
/// </summary>
internal static class MdnsMapping
{
    /// <summary>
    /// Which advertised service a printer's URI is built from, best first: IPP over
    /// TLS, plain IPP, the raw socket, then LPD. The raw socket always spells out its
    /// port.
    /// </summary>
    private static readonly (string ServiceType, string Scheme, int Port, bool SpellOutPort)[] Preference =
    [
        ("_ipps._tcp.local.", "ipps", 631, false),
        ("_ipp._tcp.local.", "ipp", 631, false),
        ("_pdl-datastream._tcp.local.", "socket", 9100, true),
        ("_printer._tcp.local.", "lpd", 515, false),
    ];

    public static PrinterInfo? ToPrinterInfo(MdnsDevice device)
    {
        if (string.IsNullOrWhiteSpace(device.Host))
        {
            return null;
        }

        // Preference order governs the choice, not the order of PrinterServices; a device
        // advertising both _ipp and _ipps gets an ipps URI.
        var (service, scheme, defaultPort, spellOutPort) = Best(device);
        if (service is null)
        {
            return null;
        }

        return new PrinterInfo
        {
            Name = device.InstanceName,
            Source = PrinterSource.Network,
            Uri = BuildUri(scheme!, device.Host, service.Port, defaultPort, spellOutPort, Txt(service, "rp")),
            Driver = Txt(service, "ty"),
            Location = Txt(service, "note"),
            IsDefault = false
        };
    }

    private static (MdnsService? Service, string? Scheme, int Port, bool SpellOutPort) Best(MdnsDevice device)
    {
        foreach (var (type, scheme, port, spellOut) in Preference)
        {
            // When a device lists the same service type twice, the first one listed is used.
            if (device.Services.FirstOrDefault(s => string.Equals(s.ServiceType, type, StringComparison.OrdinalIgnoreCase)) is { } service)
            {
                return (service, scheme, port, spellOut);
            }
        }
        return (null, null, 0, false);
    }

    /// <summary>
    /// The port is written when it differs from the scheme's default, or always
    /// where the scheme asks for it; the resource path comes from the TXT record.
    /// </summary>
    private static string BuildUri(string scheme, string host, int port, int defaultPort, bool spellOutPort, string? resourcePath)
    {
        var authority = port > 0 && (spellOutPort || port != defaultPort) ? $"{host}:{port}" : host;
        // An rp of "ipp/print" or "//ipp/print" gives "/ipp/print"; no rp gives no path at all.
        var path = resourcePath is null ? string.Empty : "/" + resourcePath.TrimStart('/');
        return $"{scheme}://{authority}{path}";
    }

    /// <summary>
    /// A TXT value by key, matched case-insensitively; an empty value reads as
    /// missing.
    /// </summary>
    private static string? Txt(MdnsService service, string key)
    {
        foreach (var (name, value) in service.Txt)
        {
            if (string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
            {
                // Only the first key matching case-insensitively is looked at, even if its value
                // is blank.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        return null;
    }
}
