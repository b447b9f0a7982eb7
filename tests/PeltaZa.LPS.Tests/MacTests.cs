/*
 * Tests the macOS side: how a PPD is read into a PrinterCapability, which raster width
 * CupsPrintTransport picks for a queue, how a USB device is matched against a CUPS queue's device
 * URI, and how a CUPS destination maps to a PrinterInfo.
 */
using PeltaZa.LPS.Core.Printing;
using PeltaZa.LPS.Core.Printing.Jobs;

namespace PeltaZa.LPS.Tests;

public class MacTests
{
    /// <summary>
    /// Offers two page sizes at 203 dpi; the tests expect a width of 576 dots, read from the wider
    /// 80mm page.
    /// </summary>
    private const string ReceiptPpd = """
        *PPD-Adobe: "4.3"
        *OpenUI *PageSize/Media Size: PickOne
        *PageSize X58MMY210MM/58mm: "<</PageSize[164 595]/HWResolution[203 203]>>setpagedevice"
        *PageSize X80MMY210MM/80mm: "<</PageSize[204 595]/HWResolution[203 203]>>setpagedevice"
        *CloseUI: *PageSize
        """;

    private const string DuplexPpd = ReceiptPpd + """

        *OpenUI *Duplex/2-Sided Printing: PickOne
        *CloseUI: *Duplex
        """;

    [Fact]
    public void Reads_a_ppd_for_a_ticket_printer_from_its_widest_page()
    {
        // The first field is true only when the PPD has no Duplex option; a null PPD gives false
        // and width 0.
        Assert.Equal(new PrinterCapability(true, 576), PrinterCapabilities.Read(ReceiptPpd));
        Assert.Equal(new PrinterCapability(false, 576), PrinterCapabilities.Read(DuplexPpd));
        Assert.Equal(new PrinterCapability(false, 0), PrinterCapabilities.Read(null));
    }

    [Fact]
    public void Chooses_raster_for_raw_and_ticket_queues_and_the_pdf_for_others()
    {
        var settings = new EscPosSettings { DotsPerLine = 512 };
        PrinterInfo Queue(string driver) => new() { Name = "Q", Source = PrinterSource.Os, Driver = driver };

        // A raw queue takes DotsPerLine from the settings; the throwing delegate proves its PPD is
        // never fetched.
        Assert.Equal(512, CupsPrintTransport.RasterWidth(Queue("Local Raw Printer"), settings, () => throw new InvalidOperationException("a raw queue has no PPD")));
        // A ticket-printer PPD gives its own 576 over the 512 setting, while the duplex PPD yields
        // null, so that queue gets the PDF.
        Assert.Equal(576, CupsPrintTransport.RasterWidth(Queue("Acme TM-80"), settings, () => ReceiptPpd));
        Assert.Null(CupsPrintTransport.RasterWidth(Queue("Acme LaserJet"), settings, () => DuplexPpd));
    }

    [Theory]
    [InlineData("ABC123", "usb://Acme/Receipt%2080?serial=ABC123", true)]
    [InlineData("ABC123", "usb://Acme/Receipt%2080", true)]
    [InlineData(null, "usb://Acme/Receipt%2080?serial=ABC123", true)]
    [InlineData("ABC123", "usb://Acme/Receipt%2080?serial=XYZ789", false)]
    [InlineData("ABC123", "usb://Other/Receipt%2080?serial=ABC123", false)]
    [InlineData("ABC123", "socket://receipt.local:9100", false)]
    public void Matches_a_usb_printer_to_the_queue_of_the_same_device(string? serial, string queueUri, bool matches)
    {
        // The rows show that a serial missing on either side still matches, while a different
        // serial, another make in the URI or a non-usb scheme does not.
        var printer = MacUsbPrinterMapping.ToPrinterInfo(new MacUsbPrinterDevice(0x0416, 0x5011, "Acme", "Receipt 80", serial, 0x14100000));

        Assert.Equal(matches, MacUsbPrinterMapping.MatchesQueue(printer, queueUri));
    }

    /// <summary>
    /// The IPP printer-state values 3, 4 and 5 map to idle, processing and stopped.
    /// </summary>
    [Theory]
    [InlineData("3", "idle")]
    [InlineData("4", "processing")]
    [InlineData("5", "stopped")]
    public void Maps_a_cups_destination(string state, string status)
    {
        var printer = CupsMapping.ToPrinterInfo(new CupsDestination("Receipt", "kitchen", true, new Dictionary<string, string>
        {
            ["printer-state"] = state,
            ["printer-make-and-model"] = "Local Raw Printer",
            ["device-uri"] = "usb://Acme/Receipt%2080",
        }));

        // The id joins the destination's name and instance after os:.
        Assert.Equal("os:Receipt/kitchen", printer.Id);
        Assert.Equal(status, printer.Status);
        Assert.Equal("Local Raw Printer", printer.Driver);
        Assert.True(printer.IsDefault);
    }
}
