/*
 * Drives the ESC/POS network path end to end. A loopback TcpListener plays the printer, the server
 * is started with printers registered through command-line settings, and a PDF posted to /print is
 * checked both through the job endpoints and in the bytes the listener captured. Another test
 * points a registered printer at a port nobody listens on, and a third builds PrintService by hand
 * to check the error for a discovered but unregistered printer. Read walks the captured stream for
 * raster images and cuts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PeltaZa.LPS.Core.Printing;
using PeltaZa.LPS.Core.Printing.Jobs;
using PeltaZa.LPS.Core.Printing.Jobs.Rendering;

namespace PeltaZa.LPS.Tests;

public class EscPosTcpTests
{
    [Fact]
    public async Task Prints_a_pdf_to_a_registered_printer_as_escpos_raster()
    {
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint to register
        // the printer, so no fixed port can clash.
        var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        // Accepting starts before the job is submitted and is awaited only after the job is done;
        // the task completes when the server closes the connection.
        var received = ReceiveAsync(printer);

        // The printer's own width wins over the global one.
        await using var server = await Server.StartAsync(
            "--Lps:EscPos:DotsPerLine=576",
            "--Lps:EscPos:Printers:desk:Host=127.0.0.1",
            $"--Lps:EscPos:Printers:desk:Port={((IPEndPoint)printer.LocalEndpoint).Port}",
            "--Lps:EscPos:Printers:desk:DotsPerLine=384");

        // Two copies are asked for, which the assertion of two cuts below relies on.
        var response = await server.Client.PostAsJsonAsync("/print", new { printerId = "net:desk", pdfBase64 = Convert.ToBase64String(Server.Pdf), copies = 2 });
        Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
        var jobId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString();

        // Waiting until the print service is idle lets the job state be read once, without
        // polling.
        await server.App.Services.GetRequiredService<PrintService>().WaitForIdleAsync();
        var job = await server.Client.GetFromJsonAsync<JsonElement>($"/print/jobs/{jobId}");
        Assert.Equal("Completed", job.GetProperty("state").GetString());
        Assert.Equal("Transport", job.GetProperty("statusSource").GetString());
        Assert.Equal(1, job.GetProperty("pages").GetInt32());
        var recent = await server.Client.GetFromJsonAsync<JsonElement>("/print/jobs");
        // The first entry of the recent-jobs list must be this job.
        Assert.Equal(jobId, recent.GetProperty("jobs")[0].GetProperty("jobId").GetString());

        var bytes = await received;
        printer.Stop();
        // The stream must open with ESC @, the reset.
        Assert.Equal([0x1B, 0x40], bytes[..2]);
        var (widths, cuts, dark) = Read(bytes);
        // Every image is 48 bytes wide, the printer's own 384 dots divided by 8, not the global
        // 576.
        Assert.All(widths, width => Assert.Equal(384 / 8, width));
        // One cut per copy of the one-page PDF.
        Assert.Equal(2, cuts);
        // A nonzero count of set bits shows the PDF's black bar reached the raster.
        Assert.True(dark > 0, "the page's black bar left no dots");
    }

    [Fact]
    public async Task Fails_the_job_when_the_printer_cannot_be_reached()
    {
        await using var server = await Server.StartAsync(
            "--Lps:EscPos:Printers:gone:Host=127.0.0.1",
            $"--Lps:EscPos:Printers:gone:Port={Server.FreePort()}");

        // FreePort hands back a port it has just released, so the connection is refused and the
        // job must end Failed with a non-blank message.
        var response = await server.Client.PostAsJsonAsync("/print", new { printerId = "net:gone", pdfBase64 = Convert.ToBase64String(Server.Pdf) });
        var jobId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("jobId").GetString();
        await server.App.Services.GetRequiredService<PrintService>().WaitForIdleAsync();

        var job = await server.Client.GetFromJsonAsync<JsonElement>($"/print/jobs/{jobId}");
        Assert.Equal("Failed", job.GetProperty("state").GetString());
        Assert.False(string.IsNullOrWhiteSpace(job.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task Tells_why_an_unregistered_network_printer_cannot_be_printed_to()
    {
        var found = new PrinterInfo { Name = "Office", Source = PrinterSource.Network, Uri = "ipp://office.local/ipp/print" };
        var settings = new EscPosSettings();
        // The registry only knows the discovered printer and the transport's settings register no
        // printers, so the submission finds no transport.
        var service = new PrintService(
            new PrinterRegistry([new FixedProvider(PrinterSource.Network, [found])]),
            [new EscPosTcpTransport(new PdfRenderer(), settings)],
            new PrintJobStore(),
            new PrintQueue());

        var submission = await service.SubmitAsync(new PrintRequest { PrinterId = "net:Office", PdfBase64 = Convert.ToBase64String(Server.Pdf) }, default);

        Assert.Equal(PrintSubmissionOutcome.NoTransport, submission.Outcome);
        Assert.Contains("not a registered ESC/POS printer", submission.Error);
        // The error names the settings section where the printer would be registered.
        Assert.Contains("Lps:EscPos:Printers", submission.Error);
    }

    private static async Task<byte[]> ReceiveAsync(TcpListener listener)
    {
        // One connection is read until the sender closes it.
        using var client = await listener.AcceptTcpClientAsync();
        using var data = new MemoryStream();
        await client.GetStream().CopyToAsync(data);
        return data.ToArray();
    }

    /// <summary>The width in bytes of every GS v 0 image, the cuts (GS V), and the dark dots.</summary>
    private static (List<int> Widths, int Cuts, int Dark) Read(byte[] data)
    {
        var widths = new List<int>();
        int cuts = 0, dark = 0;
        for (var i = 0; i < data.Length;)
        {
            // In a GS v 0 header, bytes 4 and 5 are the row width in bytes and bytes 6 and 7 the
            // row count, both little-endian; for example 30 00 10 00 gives 48 × 16 = 768 raster
            // bytes after the 8-byte header.
            if (data[i] == 0x1D && data[i + 1] == 0x76 && data[i + 2] == 0x30)
            {
                var width = data[i + 4] | data[i + 5] << 8;
                var size = width * (data[i + 6] | data[i + 7] << 8);
                widths.Add(width);
                dark += data.AsSpan(i + 8, size).ToArray().Sum(b => System.Numerics.BitOperations.PopCount(b));
                i += 8 + size;
            }
            else if (data[i] == 0x1D && data[i + 1] == 0x56)
            {
                cuts++;
                // A cut is stepped over as three bytes, GS V and its mode.
                i += 3;
            }
            else
            {
                i++;
            }
        }
        return (widths, cuts, dark);
    }
}
