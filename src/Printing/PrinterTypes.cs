namespace PeltaZa.LPS.Core.Printing;

public sealed record PrinterInfo
{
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
