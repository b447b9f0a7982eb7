using System.Reflection;
using System.Text.Json.Serialization;
using PeltaZa.LPS.Core.Printing;
using PeltaZa.LPS.Core.Printing.Jobs;
using PeltaZa.LPS.Core.Printing.Jobs.Rendering;

namespace PeltaZa.LPS.Core;

/// <summary>The result of trying to launch the server, reported by <see cref="LpsServer.StartAsync"/>.</summary>
/// <param name="Outcome">How the start went — see <see cref="StartupOutcome"/>.</param>
/// <param name="Message">
/// Human-readable detail for the non-<c>Started</c> outcomes — safe to show in a dialog.
/// <c>null</c> when <see cref="Outcome"/> is <see cref="StartupOutcome.Started"/>.
/// </param>
public sealed record StartupResult(StartupOutcome Outcome, string? Message);

/// <summary>How a start went: a host shows a different message for each.</summary>
public enum StartupOutcome
{
    /// <summary>The server is listening.</summary>
    Started,

    /// <summary>The port is held by a PeltaZa LPS that is already running.</summary>
    AlreadyRunning,

    /// <summary>The port is held by something else.</summary>
    PortUnavailable,
}

/// <summary>
/// Builds and runs PeltaZa.LPS - the local HTTP server that exposes this machine's printers.
/// </summary>
public static class LpsServer
{
    /// <summary>The port used when "Lps:Port" is not configured.</summary>
    public const int DefaultPort = 7778;

    private const string CorsPolicy = "AllowLocalhost";

    /// <summary>
    /// The running software version, shown on the <c>/</c> endpoint so you can tell which build you
    /// are talking to. Read from the assembly's informational version with any <c>+&lt;suffix&gt;</c>
    /// stripped; without one it falls back to the assembly's numeric version, and then to <c>0.0.0</c>.
    /// </summary>
    public static string Version =>
        typeof(LpsServer).Assembly
                         .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                         ?.InformationalVersion
                         .Split('+')[0]
        ?? typeof(LpsServer).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";

    /// <summary>Builds the (not yet running) web application.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Bind to loopback only - this service must never be reachable from the LAN.
        var port = builder.Configuration.GetValue<int?>("Lps:Port") ?? DefaultPort;
        // StartAsync reads the same "Lps:Port" key with the same default, so the port bound here
        // and the port named in startup messages must be kept in step.
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");

        // Enums travel by name ("Network", "Completed") so a web page can read them as they are.
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        // CORS: only loopback origins and the approved web origins (see IsAllowedOrigin) may call
        // this service from a browser.
        builder.Services.AddCors(options => options.AddPolicy(CorsPolicy, policy => policy
            .SetIsOriginAllowed(IsAllowedOrigin)
            .AllowAnyMethod()
            .AllowAnyHeader()));

        // Providers and everything that depends on them are singletons.
        builder.Services.AddSingleton<IPrinterProvider, WindowsPrinterProvider>();
        // Several implementations under one service type: an IEnumerable<IPrinterProvider>
        // resolves all of them in registration order, while a single IPrinterProvider resolves
        // only the last one.
        builder.Services.AddSingleton<IPrinterProvider, MacPrinterProvider>();

        // Network printers by discovery over mDNS/DNS-SD.
        builder.Services.AddSingleton<IPrinterProvider, MdnsPrinterProvider>();

        // Printers plugged in over USB.
        builder.Services.AddSingleton<IPrinterProvider, UsbPrinterProvider>();

        // USB printers on macOS.
        builder.Services.AddSingleton<IPrinterProvider, MacUsbPrinterProvider>();

        // Printers the user registered by hand (appsettings "Lps:EscPos" printers).
        builder.Services.AddSingleton<IPrinterProvider, ConfiguredPrinterProvider>();

        builder.Services.AddSingleton<PrinterRegistry>();

        // ESC/POS settings, read from "Lps:EscPos".
        builder.Services.AddSingleton(
            builder.Configuration.GetSection(EscPosSettings.Section).Get<EscPosSettings>() ?? new EscPosSettings());

        // Prints: render PDF pages.
        builder.Services.AddSingleton<IPdfRenderer, PdfRenderer>();

        // One transport per way of reaching a printer.
        builder.Services.AddSingleton<IPrintTransport, WindowsDriverTransport>();
        // As with providers, all four transports are resolvable together as
        // IEnumerable<IPrintTransport>.
        builder.Services.AddSingleton<IPrintTransport, CupsPrintTransport>();
        builder.Services.AddSingleton<IPrintTransport, EscPosTcpTransport>();
        builder.Services.AddSingleton<IPrintTransport, EscPosUsbTransport>();

        // Singletons, so every request sees the same job store and queue, and a status lookup
        // after the 202 reaches the job that was submitted.
        builder.Services.AddSingleton<PrintJobStore>();
        builder.Services.AddSingleton<PrintQueue>();
        builder.Services.AddSingleton<PrintService>();

        var app = builder.Build();

        // Private Network Access: a browser asks whether a web page may reach this local server;
        // the answer is added globally, outside the CORS policy.
        app.Use(async (ctx, next) =>
        {
            // Registered before routing and CORS, so the header is set on the response whatever
            // the later middleware does.
            if (ctx.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
                ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";

            await next();
        });

        // UseCors must follow UseRouting so it can see the endpoint's RequireCors metadata.
        app.UseRouting();
        app.UseCors(CorsPolicy);

        // Explicit preflight handler: every OPTIONS request is answered with 200 OK, with the CORS
        // headers supplied by CorsPolicy.
        app.MapMethods("{*path}", ["OPTIONS"], () => Results.Ok())
           .RequireCors(CorsPolicy);

        // Identify the service so clients can tell it apart from other things on the machine,
        // and carry the software version so the caller can tell which build is answering.
        app.MapGet("/", () => Results.Ok(new { name = "PeltaZa.LPS", fullName = "Local Printer Server", version = Version, port }))
           .RequireCors(CorsPolicy);

        // Liveness probe.
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }))
           .RequireCors(CorsPolicy);

        // A null source means no filter: printers from every source.
        app.MapGet("/printers", (PrinterRegistry registry, CancellationToken ct) =>
            Query(registry, only: null, ct))
            .RequireCors(CorsPolicy);
        app.MapGet("/printers/os", (PrinterRegistry registry, CancellationToken ct) =>
            Query(registry, PrinterSource.Os, ct))
            .RequireCors(CorsPolicy);
        app.MapGet("/printers/network", (PrinterRegistry registry, CancellationToken ct) =>
            Query(registry, PrinterSource.Network, ct))
            .RequireCors(CorsPolicy);

        // Prints: hand the job to the queue, answer at once (202).
        app.MapPost("/print", async (PrintRequest request, PrintService print, CancellationToken ct) =>
        {
            var submission = await print.SubmitAsync(request, ct);

            // Any outcome other than Accepted or PrinterNotFound becomes a 400. Accepted carries
            // the job, and its Location points at the status endpoint below.
            return submission.Outcome switch
            {
                PrintSubmissionOutcome.Accepted => Results.Accepted(
                    $"/print/jobs/{submission.Job!.JobId}",
                    new { jobId = submission.Job.JobId, state = submission.Job.State }),

                PrintSubmissionOutcome.PrinterNotFound => Results.NotFound(new { error = submission.Error }),
                _ => Results.BadRequest(new { error = submission.Error }),
            };
        }).RequireCors(CorsPolicy);

        // Job status.
        app.MapGet("/print/jobs/{jobId}", async (string jobId, PrintService print, CancellationToken ct) =>
        {
            var job = await print.GetJobAsync(jobId, ct);
            return job is not null
                ? Results.Ok(job)
                : Results.NotFound(new { error = $"No job {jobId}." });
        }).RequireCors(CorsPolicy);

        // Recent jobs.
        app.MapGet("/print/jobs", (PrintService print) => Results.Ok(new { jobs = print.RecentJobs() }))
           .RequireCors(CorsPolicy);

        return app;
    }

    /// <summary>Starts the PeltaZa.LPS host and returns why it could not, if it could not.</summary>
    /// <remarks>
    /// When the port is taken, we look at what holds it before reporting: if it is already this
    /// service, the outcome is <see cref="StartupOutcome.AlreadyRunning"/>, otherwise
    /// <see cref="StartupOutcome.PortUnavailable"/>.
    /// </remarks>
    public static async Task<StartupResult> StartAsync(WebApplication app, CancellationToken ct = default)
    {
        // Same key and default as Build, so the messages name the port that was tried.
        var port = app.Configuration.GetValue<int?>("Lps:Port") ?? DefaultPort;

        try
        {
            // A failed bind surfaces as an IOException; any other exception reaches the caller.
            await app.StartAsync(ct);
            return new StartupResult(StartupOutcome.Started, null);
        }
        catch (IOException ex)
        {
            return await AlreadyServing(port, ct)
                ? new StartupResult(StartupOutcome.AlreadyRunning,
                    $"PeltaZa LPS is already running on port {port}.")
                : new StartupResult(StartupOutcome.PortUnavailable,
                    $"Port {port} is held by another application, so PeltaZa LPS cannot listen "
                    + $"on it: {ex.Message}");
        }
    }

    /// <summary>
    /// True when something on the port answers as this service. Our banner (<c>GET /</c>, whose
    /// reply carries the <c>PeltaZa.LPS</c> name) is the identity check - an unrelated web server on
    /// the same port would fail it.
    /// </summary>
    private static async Task<bool> AlreadyServing(int port, CancellationToken ct)
    {
        try
        {
            // The two-second timeout caps how long a failed start can take to report.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // A non-success status throws and is treated as not ours.
            var banner = await client.GetStringAsync($"http://127.0.0.1:{port}/", ct);
            // Matches the name value in the banner sent by GET /.
            return banner.Contains("PeltaZa.LPS", StringComparison.Ordinal);
        }
        catch
        {
            // This also catches timeout and cancellation, so either one reports PortUnavailable.
            return false; // nothing usable answered - the port is held by something else
        }
    }

    /// <summary>
    /// The cross-origin policy, on <see cref="Uri"/> instead of text so a suffix test cannot be fooled by "peltaza.be.attacker.example".
    /// Loopback origins may use HTTP or HTTPS; the approved web origins must use HTTPS.
    /// </summary>
    internal static bool IsAllowedOrigin(string? origin)
    {
        // Requests without an Origin header get no CORS headers.
        if (string.IsNullOrWhiteSpace(origin)) return false;

        // Relative or unparsable origins are refused.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;

        var secure = uri.Scheme == Uri.UriSchemeHttps;
        var loopbackInsecure = uri.Scheme == Uri.UriSchemeHttp;
        // Only http and https get past here. Plain http passes this check but is accepted only for
        // loopback hosts, because the final return requires https.
        if (!secure && !loopbackInsecure) return false;

        var host = uri.Host.Trim('[', ']');

        // The machine itself.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host == "127.0.0.1"
            || host == "::1")
        {
            // Loopback is accepted on any port and with either scheme.
            return true;
        }

        // peltaza.be / peltaza.eu, and their subdomains ("lps.peltaza.be"). Checking ".peltaza.be"
        // for subdomains and without the dot for the apex, together, is what stops a lookalike
        // such as "notpeltaza.be".
        return secure
               && (host.Equals("peltaza.be", StringComparison.OrdinalIgnoreCase)
                   || host.Equals("peltaza.eu", StringComparison.OrdinalIgnoreCase)
                   || host.EndsWith(".peltaza.be", StringComparison.OrdinalIgnoreCase)
                   || host.EndsWith(".peltaza.eu", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Queries the registry, optionally limited to one printer source.</summary>
    private static async Task<IResult> Query(PrinterRegistry registry, PrinterSource? only, CancellationToken ct)
    {
        var result = await registry.GetPrintersAsync(only, ct);
        return Results.Ok(result);
    }
}
