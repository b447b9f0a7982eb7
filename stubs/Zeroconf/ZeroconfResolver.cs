// Stand-in for the Zeroconf package, which the package registry does not serve. It holds only
// what PeltaZa.LPS calls (src/Printing/Mdns.cs), and it browses for real: Makaretu.Dns.Multicast
// sends the PTR queries and reads the PTR, SRV, TXT, A and AAAA answers that come back.
using System.Net;
using Makaretu.Dns;

namespace Zeroconf;

/// <summary>One service a host advertises: its type, its port, and its TXT records.</summary>
public interface IService
{
    /// <summary>The service type, such as <c>_ipp._tcp.local.</c>.</summary>
    string Name { get; }

    int Port { get; }

    IReadOnlyList<IReadOnlyDictionary<string, string>> Properties { get; }
}

/// <summary>One advertised service instance, with every type it answered under.</summary>
public interface IZeroconfHost
{
    /// <summary>The instance name, unescaped (<c>Office Printer</c>).</summary>
    string DisplayName { get; }

    string IPAddress { get; }

    IReadOnlyList<string> IPAddresses { get; }

    /// <summary>The services, keyed by their type.</summary>
    IReadOnlyDictionary<string, IService> Services { get; }
}

public static class ZeroconfResolver
{
    private const string ServiceTypes = "_services._dns-sd._udp.local";

    /// <summary>
    /// Asks for every instance of the given service types and gathers the answers that arrive
    /// within the scan time, one host per service instance name.
    /// </summary>
    public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(
        IEnumerable<string> protocols,
        TimeSpan scanTime,
        CancellationToken cancellationToken = default)
    {
        var types = protocols.ToList();
        var answers = await BrowseAsync(types, scanTime, cancellationToken);
        var records = answers.SelectMany(a => a.Records).ToList();

        var hosts = new Dictionary<string, (List<string> Addresses, Dictionary<string, IService> Services)>();
        foreach (var type in types)
        {
            DomainName typeName = type.TrimEnd('.');
            foreach (var instance in records.OfType<PTRRecord>().Where(r => r.Name == typeName).Select(r => r.DomainName).Distinct())
            {
                var srv = records.OfType<SRVRecord>().FirstOrDefault(r => r.Name == instance);
                if (srv is null) continue;

                var name = instance.Labels[0];
                if (!hosts.TryGetValue(name, out var host))
                    hosts[name] = host = ([], []);

                host.Addresses.AddRange(records.OfType<AddressRecord>()
                    .Where(r => r.Name == srv.Target)
                    .Select(r => r.Address.ToString())
                    .Where(a => !host.Addresses.Contains(a))
                    .Distinct());

                host.Services[type] = new Service(
                    type,
                    srv.Port,
                    records.OfType<TXTRecord>().Where(r => r.Name == instance).Select(Properties).ToList());
            }
        }

        return hosts.Select(h => (IZeroconfHost)new Host(
            h.Key,
            h.Value.Addresses.FirstOrDefault() ?? string.Empty,
            h.Value.Addresses,
            h.Value.Services)).ToList();
    }

    /// <summary>
    /// The service types that answered on the local network within the scan time, each with the
    /// addresses of those that advertise it.
    /// </summary>
    public static async Task<ILookup<string, string>> BrowseDomainsAsync(
        TimeSpan scanTime,
        CancellationToken cancellationToken = default)
    {
        var answers = await BrowseAsync([ServiceTypes], scanTime, cancellationToken);
        return answers
            .SelectMany(a => a.Records.OfType<PTRRecord>()
                .Where(r => r.Name == ServiceTypes)
                .Select(r => (Type: r.DomainName + ".", From: a.From.ToString())))
            .Distinct()
            .ToLookup(t => t.Type, t => t.From);
    }

    /// <summary>Sends one PTR query for each name and collects every answer until the scan time is up.</summary>
    private static async Task<List<(IPAddress From, List<ResourceRecord> Records)>> BrowseAsync(
        IEnumerable<string> names,
        TimeSpan scanTime,
        CancellationToken cancellationToken)
    {
        var answers = new List<(IPAddress, List<ResourceRecord>)>();
        using var mdns = new MulticastService();
        mdns.AnswerReceived += (_, e) =>
        {
            lock (answers)
                answers.Add((e.RemoteEndPoint.Address, e.Message.Answers.Concat(e.Message.AdditionalRecords).ToList()));
        };

        mdns.Start();
        try
        {
            foreach (var name in names)
                mdns.SendQuery(name.TrimEnd('.'), type: DnsType.PTR);
            await Task.Delay(scanTime, cancellationToken);
        }
        finally
        {
            mdns.Stop();
        }

        lock (answers)
            return answers.ToList();
    }

    /// <summary>A TXT record's <c>key=value</c> strings; a key without a value reads as empty.</summary>
    private static IReadOnlyDictionary<string, string> Properties(TXTRecord txt)
    {
        var properties = new Dictionary<string, string>();
        foreach (var entry in txt.Strings)
        {
            var split = entry.IndexOf('=');
            properties.TryAdd(split < 0 ? entry : entry[..split], split < 0 ? string.Empty : entry[(split + 1)..]);
        }
        return properties;
    }

    private sealed record Service(
        string Name,
        int Port,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Properties) : IService;

    private sealed record Host(
        string DisplayName,
        string IPAddress,
        IReadOnlyList<string> IPAddresses,
        IReadOnlyDictionary<string, IService> Services) : IZeroconfHost;
}
