/*
 * Tests PrinterRegistry: a failing provider's error comes back in Errors while the other
 * providers' printers are still listed, and Deduplicate drops network entries that repeat OS
 * queues or earlier network names.
 */
using PeltaZa.LPS.Core.Printing;

namespace PeltaZa.LPS.Tests;

public class PrintersTests
{
    private static PrinterInfo Os(string name, string? uri) => new() { Name = name, Source = PrinterSource.Os, Uri = uri };

    private static PrinterInfo Net(string name, string? uri) => new() { Name = name, Source = PrinterSource.Network, Uri = uri };

    [Fact]
    public async Task Carries_a_failing_providers_error_beside_the_others_printers()
    {
        var registry = new PrinterRegistry([
            new FixedProvider(PrinterSource.Network, [Net("desk", "socket://127.0.0.1:9100")]),
            new FixedProvider(PrinterSource.Os, [], error: "spooler down"),
        ]);

        var result = await registry.GetPrintersAsync(null, default);

        Assert.Equal("net:desk", Assert.Single(result.Printers).Id);
        Assert.Equal("spooler down", Assert.Single(result.Errors).Message);
    }

    [Fact]
    public void Drops_network_entries_that_repeat_an_os_queue_or_an_earlier_name()
    {
        // OS entries are all kept; a network entry is dropped when its name is the instance in an
        // OS queue's URI, when its host appears in an OS port name, when it has the name of an OS
        // queue, or when an earlier network entry already has that name.
        var kept = PrinterRegistry.Deduplicate([
            Os("Office", "ipp://Office%20Printer._ipp._tcp.local./ipp/print"),
            Os("Front", "IP_192.168.1.20"),
            Os("Back", null),
            Net("Office Printer", "ipps://office.local/ipp/print"),     // the instance an OS queue uses
            Net("Front desk", "socket://192.168.1.20:9100"),           // the host of a Windows port
            Net("Back", null),                                        // the name of a queue without a URI
            Net("Kitchen", "ipp://kitchen.local/ipp/print"),
            Net("Kitchen", "ipps://kitchen.local/ipp/print"),          // a second advertisement of one printer
            Net("Bar", "socket://bar.local:9100"),
        ]);

        Assert.Equal(["os:Office", "os:Front", "os:Back", "net:Kitchen", "net:Bar"], kept.Select(p => p.Id));
    }
}
