using System.Runtime.Versioning;

namespace PeltaZa.LPS.Core.Printing;

/// <summary>
/// USB printers attached to a Mac, read from IOKit and turned into
/// <see cref="PrinterInfo"/> entries with a CUPS-style usb:// device URI.
/// </summary>
public sealed class MacUsbPrinterProvider : IPrinterProvider
{
    public string Name => "macos-usb";
    public PrinterSource Source => PrinterSource.Usb;
    public bool IsSupported => OperatingSystem.IsMacOS();

    public Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken ct)
    {
        // The check runs before any task exists, so an unsupported OS throws to the caller at once
        // rather than returning a faulted task, and Read's macOS-only calls are never reached
        // elsewhere.
        if (!OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("IOKit is only available on macOS.");
        }
        // The token only stops Read from starting; once the IOKit read is running it is not
        // observed.
        return Task.Run<IReadOnlyList<PrinterInfo>>(Read, ct);
    }

    [SupportedOSPlatform("macos")]
    private static IReadOnlyList<PrinterInfo> Read() =>
        IoKitInterop.GetPrinterDevices().Select(MacUsbPrinterMapping.ToPrinterInfo).ToList();
}

/// <summary>
/// Pure USB printer device to <see cref="PrinterInfo"/> conversion and queue matching (no IOKit), unit-testable on any platform.
/// </summary>
public static class MacUsbPrinterMapping
{
    /// <summary>
    /// Status stays "unknown" because this mapping sees only the device descriptor.
    /// </summary>
    public static PrinterInfo ToPrinterInfo(MacUsbPrinterDevice device) => new()
    {
        Name = NameOf(device),
        DisplayName = string.IsNullOrWhiteSpace(device.Product) ? null : device.Product.Trim(),
        Source = PrinterSource.Usb,
        Uri = DeviceUri(device),
        IsDefault = false,
        Status = "unknown"
    };

    /// <summary>
    /// Whether a discovered USB printer is the one behind an existing queue:
    /// both URIs name the same make and model, and the serials agree wherever
    /// both of them carry one.
    /// </summary>
    public static bool MatchesQueue(PrinterInfo printer, string cupsDeviceUri)
    {
        if (printer.Source != PrinterSource.Usb)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(cupsDeviceUri))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(printer.Uri)
            || !TryReadUsb(printer.Uri, out var device)
            || !TryReadUsb(cupsDeviceUri, out var queue))
        {
            return false;
        }
        // Make holds the whole path before the query, make and model together, e.g.
        // "Acme/Label%20Pro" reads as "Acme/Label Pro", so this one comparison covers both.
        if (!device.Make.Equals(queue.Make, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // A location-based URI carries no serial, so it matches any queue of the same make and
        // model.
        return device.Serial is null || queue.Serial is null
            || device.Serial.Equals(queue.Serial, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The product name the device reports, or its vendor and product ids when it reports none.</summary>
    private static string NameOf(MacUsbPrinterDevice device)
    {
        if (!string.IsNullOrWhiteSpace(device.Product))
        {
            return device.Product.Trim();
        }
        // VendorId 0x1A2B and ProductId 0x3C reads "USB Printer 1A2B:003C"; X4 pads to four
        // upper-case hex digits.
        return $"USB Printer {device.VendorId:X4}:{device.ProductId:X4}";
    }

    /// <summary>A usb:// URI identified by serial number when there is one, otherwise by USB location.</summary>
    private static string DeviceUri(MacUsbPrinterDevice device)
    {
        var make = Escape(device.Manufacturer, $"{device.VendorId:X4}");
        var model = Escape(device.Product, $"{device.ProductId:X4}");
        // LocationId 0x14200000 gives "?location=14200000", in lower-case hex.
        return string.IsNullOrWhiteSpace(device.Serial)
            ? $"usb://{make}/{model}?location={device.LocationId:x}"
            : $"usb://{make}/{model}?serial={Uri.EscapeDataString(device.Serial.Trim())}";
    }

    /// <summary>
    /// EscapeDataString also escapes '/', so a slash inside a manufacturer or product name cannot
    /// add a path segment.
    /// </summary>
    private static string Escape(string? value, string fallback) =>
        Uri.EscapeDataString(string.IsNullOrWhiteSpace(value) ? fallback : value.Trim());

    private static bool TryReadUsb(string value, out (string Make, string? Serial) parts)
    {
        parts = default;
        if (!value.StartsWith("usb://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = value["usb://".Length..];
        var query = rest.IndexOf('?');
        // Unescaping happens after the query is cut off, so an escaped '?' in the path does not
        // split it.
        var make = Uri.UnescapeDataString((query < 0 ? rest : rest[..query]).TrimEnd('/'));
        if (string.IsNullOrWhiteSpace(make))
        {
            return false;
        }

        parts = (make, query < 0 ? null : Serial(rest[(query + 1)..]));
        return true;
    }

    private static string? Serial(string query)
    {
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // A limit of 2 keeps any '=' inside the serial's value.
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && kv[0].Equals("serial", StringComparison.OrdinalIgnoreCase))
            {
                var serial = Uri.UnescapeDataString(kv[1]).Trim();
                // A blank serial reads as none, which MatchesQueue treats as agreeing with any
                // serial.
                return string.IsNullOrWhiteSpace(serial) ? null : serial;
            }
        }
        return null;
    }


}
