/*
 * Tests how a roll printer's page length is fitted to a ticket, how spooler job status flags map
 * to job states and messages, and how spooler printer status maps to CUPS-style words.
 */
using PeltaZa.LPS.Core.Printing;
using PeltaZa.LPS.Core.Printing.Jobs;

namespace PeltaZa.LPS.Tests;

public class WindowsTests
{
    /// <summary>
    /// The 100 px between the physical and printable heights are the margins added to a ticket's
    /// length when a longer page is computed.
    /// </summary>
    private static readonly DeviceGeometry Roll = new(HorzResPx: 576, VertResPx: 1000, PhysicalHeightPx: 1100, DpiY: 203);

    [Fact]
    public void Asks_for_a_longer_page_only_when_the_ticket_does_not_fit()
    {
        // A 1000 px ticket exactly fills the printable height, so no paper length is requested.
        Assert.Null(PageFitting.PaperLengthTenthsMm(1000, Roll));
        // 2000 px of ticket and 100 px of margins at 203 dpi: 262.8 mm, rounded up.
        Assert.Equal(2628, PageFitting.PaperLengthTenthsMm(2000, Roll));
    }

    /// <summary>
    /// Combined flags check precedence: in 0x1090 the completed flags outrank the printing flag.
    /// </summary>
    [Theory]
    [InlineData(0x0080u, PrintJobState.Completed)]     // printed
    [InlineData(0x1090u, PrintJobState.Completed)]     // complete, still flagged printing
    [InlineData(0x0004u, PrintJobState.Failed)]        // deleting
    [InlineData(0x0100u, PrintJobState.Failed)]        // deleted
    [InlineData(0x0050u, PrintJobState.Printing)]      // printing, paper out
    [InlineData(0x0020u, PrintJobState.Printing)]      // offline
    [InlineData(0x0400u, PrintJobState.Printing)]      // user intervention
    [InlineData(0x0010u, PrintJobState.Printing)]
    [InlineData(0x0008u, PrintJobState.Spooled)]       // spooling
    public void Reads_the_spoolers_job_status(uint status, PrintJobState state)
    {
        var (actual, message) = WinspoolJobInterop.ToJobState(status);

        Assert.Equal(state, actual);
        // Every status must yield a message as well as a state.
        Assert.False(string.IsNullOrWhiteSpace(message));
    }

    [Fact]
    public void Says_what_the_printer_needs_when_it_is_stuck() =>
        Assert.Contains("paper", WinspoolJobInterop.ToJobState(0x0050).Message);

    /// <summary>
    /// The 0x0480 case shows that being offline outranks processing and yields "stopped".
    /// </summary>
    [Theory]
    [InlineData(0x0000u, "idle")]
    [InlineData(0x0400u, "processing")]
    [InlineData(0x0001u, "stopped")]      // paused
    [InlineData(0x0480u, "stopped")]      // printing, but offline
    public void Reports_spooler_status_in_the_cups_words(uint status, string word) =>
        Assert.Equal(word, WindowsPrinterProvider.StatusOf(status));
}
