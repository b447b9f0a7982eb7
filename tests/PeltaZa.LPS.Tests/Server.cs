using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using PeltaZa.LPS.Core;
using PeltaZa.LPS.Core.Printing;

namespace PeltaZa.LPS.Tests;

/// <summary>The server as Program.cs builds it, on a free loopback port, with the settings given.</summary>
internal sealed class Server : IAsyncDisposable
{
    public required WebApplication App { get; init; }

    public required HttpClient Client { get; init; }

    public static async Task<Server> StartAsync(params string[] settings)
    {
        // The port is free only until something else takes it. StartAsync's assertion catches
        // that.
        var port = FreePort();
        var app = LpsServer.Build([$"--Lps:Port={port}", "--Logging:LogLevel:Default=Warning", .. settings]);
        Assert.Equal(StartupOutcome.Started, (await LpsServer.StartAsync(app)).Outcome);
        return new Server { App = app, Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") } };
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A one-page PDF: a black bar under a line of text, 200 by 100 points.</summary>
    public static readonly byte[] Pdf = Encoding.ASCII.GetBytes("""
        %PDF-1.4
        1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj
        2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj
        3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>endobj
        4 0 obj<</Length 62>>stream
        0 0 0 rg 10 10 180 20 re f BT /F1 24 Tf 20 50 Td (Ticket) Tj ET
        endstream endobj
        5 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj
        trailer<</Root 1 0 R>>
        %%EOF
        """);

    public async ValueTask DisposeAsync()
    {
        // The client is disposed before the app that serves it.
        Client.Dispose();
        await App.DisposeAsync();
    }
}

/// <summary>A provider that answers with the printers it is given, or fails with the error it is given.</summary>
internal sealed class FixedProvider(PrinterSource source, IReadOnlyList<PrinterInfo> printers, string? error = null) : IPrinterProvider
{
    public string Name => "fixed";

    public PrinterSource Source => source;

    public bool IsSupported => true;

    /// <summary>
    /// The error is thrown from the call itself, not returned as a faulted task.
    /// </summary>
    public Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken ct) =>
        error is null ? Task.FromResult(printers) : throw new InvalidOperationException(error);
}
