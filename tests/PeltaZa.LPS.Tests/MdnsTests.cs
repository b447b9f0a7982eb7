/*
 * Tests how discovered mDNS hosts become printers: which advertised service supplies the URI, when
 * the port is written out, which hosts are dropped, and when a silent scan is diagnosed as
 * blocked.
 */
using PeltaZa.LPS.Core.Printing;

namespace PeltaZa.LPS.Tests;

public class MdnsTests
{
    private static MdnsService Service(string type, int port, params (string Key, string Value)[] txt) =>
        new(type, port, txt.ToDictionary(t => t.Key, t => t.Value));

    [Fact]
    public void Builds_the_uri_from_the_best_service()
    {
        // The IPP service wins over the raw one, and its TXT keys rp, ty and note give the URI
        // path, the driver and the location.
        var printer = MdnsMapping.ToPrinterInfo(new MdnsDevice("Office", "192.0.2.7", [
            Service("_pdl-datastream._tcp.local.", 9100),
            Service("_ipp._tcp.local.", 631, ("rp", "ipp/print"), ("ty", "Acme 9000"), ("note", "2nd floor")),
        ]))!;

        Assert.Equal("net:Office", printer.Id);
        Assert.Equal("ipp://192.0.2.7/ipp/print", printer.Uri);
        Assert.Equal("Acme 9000", printer.Driver);
        Assert.Equal("2nd floor", printer.Location);
    }

    /// <summary>
    /// The port is written for socket and ipps, while lpd on 515 leaves it out.
    /// </summary>
    [Theory]
    [InlineData("_pdl-datastream._tcp.local.", 9100, "socket://192.0.2.7:9100")]
    [InlineData("_ipps._tcp.local.", 8443, "ipps://192.0.2.7:8443")]
    [InlineData("_printer._tcp.local.", 515, "lpd://192.0.2.7")]
    public void Spells_out_the_port_where_the_scheme_needs_it(string type, int port, string uri) =>
        Assert.Equal(uri, MdnsMapping.ToPrinterInfo(new MdnsDevice("P", "192.0.2.7", [Service(type, port)]))!.Uri);

    [Fact]
    public void Skips_a_host_without_an_address_or_a_printer_service()
    {
        Assert.Null(MdnsMapping.ToPrinterInfo(new MdnsDevice("P", "", [Service("_ipp._tcp.local.", 631)])));
        Assert.Null(MdnsMapping.ToPrinterInfo(new MdnsDevice("P", "192.0.2.7", [Service("_http._tcp.local.", 80)])));
    }

    [Fact]
    public void Calls_only_total_silence_blocked()
    {
        // A diagnosis comes only when both counts are zero; a null second count gives none, and
        // the wording depends on whether the OS is macOS.
        Assert.Null(MdnsPrinterProvider.SilenceDiagnosis(1, 0, isMacOs: false));
        Assert.Null(MdnsPrinterProvider.SilenceDiagnosis(0, 3, isMacOs: false));
        Assert.Null(MdnsPrinterProvider.SilenceDiagnosis(0, null, isMacOs: false));
        Assert.Contains("5353", MdnsPrinterProvider.SilenceDiagnosis(0, 0, isMacOs: false));
        Assert.Contains("Local Network", MdnsPrinterProvider.SilenceDiagnosis(0, 0, isMacOs: true));
    }
}
