/*
 * Tests the HTTP server that LpsServer builds: the banner and health answers, the origin rule and
 * the private-network CORS preflight, the startup outcome when the port is taken, the listing of
 * printers registered in settings, validation on /print, and 404s for unknown printers and jobs.
 * Most tests start a real server through the Server helper on a free loopback port, with extra
 * settings passed as command-line arguments.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using PeltaZa.LPS.Core;

namespace PeltaZa.LPS.Tests;

public class ServerTests
{
    [Fact]
    public async Task Identifies_itself_and_answers_health()
    {
        await using var server = await Server.StartAsync();

        var banner = await server.Client.GetFromJsonAsync<JsonElement>("/");
        Assert.Equal("PeltaZa.LPS", banner.GetProperty("name").GetString());
        // The banner reports the port the server really bound, the one the helper picked.
        Assert.Equal(server.Client.BaseAddress!.Port, banner.GetProperty("port").GetInt32());

        var health = await server.Client.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", health.GetProperty("status").GetString());
    }

    /// <summary>
    /// Loopback origins over http are admitted, on any port or none, and so are the listed https
    /// origins; an approved host over plain http, a longer host that only starts with an approved
    /// one, a name that only ends with one, and the literal origin null are refused.
    /// </summary>
    [Theory]
    [InlineData("http://localhost:5173", true)]
    [InlineData("http://127.0.0.1", true)]
    [InlineData("https://peltaza.be", true)]
    [InlineData("https://lps.peltaza.eu", true)]
    [InlineData("http://peltaza.be", false)]
    [InlineData("https://peltaza.be.attacker.example", false)]
    [InlineData("https://notpeltaza.be", false)]
    [InlineData("null", false)]
    public void Admits_only_loopback_and_the_approved_https_origins(string origin, bool allowed) =>
        Assert.Equal(allowed, LpsServer.IsAllowedOrigin(origin));

    [Fact]
    public async Task Answers_a_private_network_preflight_from_an_approved_origin()
    {
        await using var server = await Server.StartAsync();

        // A browser's preflight for a private-network request; the answer must echo the origin and
        // allow the private network, or the browser would not send the POST.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/print");
        preflight.Headers.Add("Origin", "https://peltaza.be");
        preflight.Headers.Add("Access-Control-Request-Method", "POST");
        preflight.Headers.Add("Access-Control-Request-Private-Network", "true");
        var response = await server.Client.SendAsync(preflight);

        Assert.True(response.IsSuccessStatusCode);
        Assert.Equal("https://peltaza.be", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
        Assert.Equal("true", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Private-Network")));
    }

    [Fact]
    public async Task Reports_why_it_could_not_start()
    {
        await using var running = await Server.StartAsync();
        // A second server on a port where an LPS already answers reports AlreadyRunning instead of
        // a bind failure.
        await using var second = LpsServer.Build([$"--Lps:Port={running.Client.BaseAddress!.Port}", "--Logging:LogLevel:Default=None"]);
        Assert.Equal(StartupOutcome.AlreadyRunning, (await LpsServer.StartAsync(second)).Outcome);

        // Something that is not an LPS holds the port and never answers.
        var other = new TcpListener(IPAddress.Loopback, 0);
        // This listener never accepts or answers, so the server cannot identify an LPS on the port
        // and must report PortUnavailable with a message.
        other.Start();
        try
        {
            await using var third = LpsServer.Build([$"--Lps:Port={((IPEndPoint)other.LocalEndpoint).Port}", "--Logging:LogLevel:Default=None"]);
            var result = await LpsServer.StartAsync(third);
            Assert.Equal(StartupOutcome.PortUnavailable, result.Outcome);
            Assert.NotNull(result.Message);
        }
        finally
        {
            other.Stop();
        }
    }

    [Fact]
    public async Task Lists_the_printers_registered_in_settings()
    {
        await using var server = await Server.StartAsync(
            "--Lps:EscPos:Printers:desk:Host=127.0.0.1",
            "--Lps:EscPos:Printers:desk:Port=9101");

        var result = await server.Client.GetFromJsonAsync<JsonElement>("/printers/network");

        // Settings alone register the printer: it is listed under the network source with a socket
        // URI built from host and port, and no provider reports an error.
        var printer = Assert.Single(result.GetProperty("printers").EnumerateArray());
        Assert.Equal("net:desk", printer.GetProperty("id").GetString());
        Assert.Equal("Network", printer.GetProperty("source").GetString());
        Assert.Equal("socket://127.0.0.1:9101", printer.GetProperty("uri").GetString());
        Assert.Empty(result.GetProperty("errors").EnumerateArray());
    }

    /// <summary>
    /// Each body breaks one rule: unparseable JSON, no printer id, copies of 0 or 11, no PDF, text
    /// that is not base64, and valid base64 that the server still rejects.
    /// </summary>
    [Theory]
    [InlineData("{bad json")]
    [InlineData("""{"pdfBase64":"JVBERi0xLjQ="}""")]
    [InlineData("""{"printerId":"net:desk","pdfBase64":"JVBERi0xLjQ=","copies":0}""")]
    [InlineData("""{"printerId":"net:desk","pdfBase64":"JVBERi0xLjQ=","copies":11}""")]
    [InlineData("""{"printerId":"net:desk"}""")]
    [InlineData("""{"printerId":"net:desk","pdfBase64":"not base64!"}""")]
    [InlineData("""{"printerId":"net:desk","pdfBase64":"aGVsbG8="}""")]
    public async Task Refuses_a_bad_print_request(string body)
    {
        await using var server = await Server.StartAsync();

        var response = await server.Client.PostAsync("/print", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task Answers_404_for_an_unknown_printer_or_job()
    {
        await using var server = await Server.StartAsync();

        // A printer id that no provider knows is answered with 404, not 400.
        var print = await server.Client.PostAsJsonAsync("/print", new { printerId = "net:nowhere", pdfBase64 = Convert.ToBase64String(Server.Pdf) });
        Assert.Equal(HttpStatusCode.NotFound, print.StatusCode);

        // An unknown job id is answered with 404 as well.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("/print/jobs/nope")).StatusCode);
    }
}
