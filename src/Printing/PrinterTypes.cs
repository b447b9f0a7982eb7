namespace PeltaZa.LPS.Core.Printing;

/// <summary>Where a printer was found, which is also the prefix of its id.</summary>
public enum PrinterSource
{
    /// <summary>A queue of the operating system's spooler.</summary>
    Os,

    /// <summary>A device plugged in over USB.</summary>
    Usb,

    /// <summary>A printer reached over the network.</summary>
    Network,
}

/// <summary>
/// One way of finding printers. The registry asks every provider that is supported on this
/// OS, side by side, and reports a failing one's error instead of failing the whole list.
/// </summary>
public interface IPrinterProvider
{
    /// <summary>
    /// Reported as the provider of any error this provider raises.
    /// </summary>
    string Name { get; }

    PrinterSource Source { get; }

    /// <summary>
    /// Providers reporting false are never called.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>
    /// May throw: the message becomes a ProviderError, except cancellation of the passed token,
    /// which propagates to the caller.
    /// </summary>
    Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken ct);
}

public sealed record PrinterInfo
{
    /// <summary>
    /// Forms the id, and for network entries is matched against mDNS instance names during
    /// deduplication.
    /// </summary>
    public required string Name { get; init; }

    public string? DisplayName { get; init; }

    public required PrinterSource Source { get; init; }

    public string? Driver { get; init; }

    public string? Uri { get; init; }

    public string? Location { get; init; }

    public bool IsDefault { get; init; }

    public string? Status { get; init; }

    /// <summary>
    /// Identifiant stable : source + nom.
    /// Format : "os:Nom", "usb:Nom", "net:Nom".
    /// Reste valable tant que le nom ne change pas.
    /// </summary>
    public string Id => Source switch
    {
        PrinterSource.Os => "os:" + Name,
        PrinterSource.Usb => "usb:" + Name,
        _ => "net:" + Name,
    };
}

public sealed record ProviderError(string Provider, string Message);

public sealed record PrinterQueryResult(
    IReadOnlyList<PrinterInfo> Printers,
    IReadOnlyList<ProviderError> Errors);
