namespace PeltaZa.LPS.Core.Printing.Jobs;

/// <summary>
///   The body of one submission. Deliberately flat and string-based.
/// </summary>
public sealed record PrintRequest
{
    /// <summary>The id under which the printer was discovered.</summary>
    public string? PrinterId { get; init; }

    /// <summary>The document, base64-encoded.</summary>
    public string? PdfBase64 { get; init; }

    /// <summary>
    /// A body that omits copies prints once. Zero or negative values are rejected by the validator,
    /// not clamped.
    /// </summary>
    public int Copies { get; init; } = 1;
}

/// <summary>A request that has been checked and decoded. Nothing past this
///   point looks at the base64 or the copy count again.</summary>
public sealed record ValidatedPrintRequest(
    string PrinterId,
    byte[] Pdf,
    int Copies);

/// <summary>
///   Every way a request can be wrong, checked before anything else touches
///   it. The size limit is here so a mistaken client cannot make the service
///   buffer an arbitrary upload.
/// </summary>
public static class PrintRequestValidator
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. The limit applies to the decoded document, so the
    /// base64 text can be about a third longer.
    /// </summary>
    public const int MaxPdfBytes = 10 * 1024 * 1024;
    public const int MaxCopies = 10;

    public static bool TryValidate(
        PrintRequest? request,
        out ValidatedPrintRequest? valid,
        out string? error)
    {
        valid = null;
        if (request is null)
        {
            error = "A request body is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(request.PrinterId))
        {
            error = "printerId is required.";
            return false;
        }

        // The cheap field checks run before the document is decoded.
        if (request.Copies is < 1 or > MaxCopies)
        {
            error = $"copies must be between 1 and {MaxCopies}.";
            return false;
        }

        if (string.IsNullOrEmpty(request.PdfBase64))
        {
            error = "pdfBase64 is required.";
            return false;
        }

        byte[] pdf;
        try
        {
            // A malformed string throws FormatException, which becomes a validation error below.
            pdf = Convert.FromBase64String(request.PdfBase64);
        }
        catch (FormatException)
        {
            error = "pdfBase64 is not valid base64.";
            return false;
        }

        if (pdf.Length > MaxPdfBytes)
        {
            error = $"The document is too large: the limit is {MaxPdfBytes} bytes.";
            return false;
        }

        // Only the five-byte "%PDF-" header is checked. The rest of the file is not parsed here.
        if (!pdf.AsSpan().StartsWith("%PDF-"u8))
        {
            error = "The document is not a PDF.";
            return false;
        }

        // PrinterId cannot be null here because the whitespace check above has passed.
        valid = new ValidatedPrintRequest(request.PrinterId, pdf, request.Copies);
        error = null;
        return true;
    }
}
