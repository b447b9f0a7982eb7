/*
 * Finds USB printers by searching the IOKit registry for USB interface entries of class 7, taking
 * each one's parent device entry and reading its vendor and product ids, name strings, serial and
 * location into a MacUsbPrinterDevice. Two interface class names are searched, and an identity
 * string de-duplicates the results, so a device listed under both appears once. Every IOKit object
 * and CoreFoundation value obtained here is released in a finally block once it has been read.
 * DevicesMatching is a lazy iterator, so its cleanup runs while GetPrinterDevices enumerates it to
 * the end.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace PeltaZa.LPS.Core.Printing;

/// <summary>
/// USB devices that expose a printer interface. CUPS reports usb:// URIs
/// with hex serials, which don't match what thermal printers show
/// (lsusb, HID strings), so RAW queues are resolved against this list.
/// </summary>
[SupportedOSPlatform("macos")]
internal static partial class IoKitInterop
{
    private const string IoKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>Printer interface class (Device Class Definition for Printing).</summary>
    private const int PrinterInterfaceClass = 7;

    private const int KernSuccess = 0;
    private const uint Utf8 = 0x08000100;
    /// <summary>
    /// Asks CFNumberGetValue for a signed 64-bit integer, matching the out long it fills.
    /// </summary>
    private const int NumberSInt64 = 4;

    [LibraryImport(IoKit, EntryPoint = "IOServiceMatching", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint IOServiceMatching(string name);

    [LibraryImport(IoKit, EntryPoint = "IOServiceGetMatchingServices")]
    private static partial int IOServiceGetMatchingServices(uint mainPort, nint matching, out uint iterator);

    [LibraryImport(IoKit, EntryPoint = "IOIteratorNext")]
    private static partial uint IOIteratorNext(uint iterator);

    [LibraryImport(IoKit, EntryPoint = "IORegistryEntryGetParentEntry", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int IORegistryEntryGetParentEntry(uint entry, string plane, out uint parent);

    [LibraryImport(IoKit, EntryPoint = "IORegistryEntryCreateCFProperty")]
    private static partial nint IORegistryEntryCreateCFProperty(uint entry, nint key, nint allocator, uint options);

    [LibraryImport(IoKit, EntryPoint = "IOObjectRelease")]
    private static partial int IOObjectRelease(uint obj);

    [LibraryImport(CoreFoundation, EntryPoint = "CFStringCreateWithCString", StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint CFStringCreateWithCString(nint alloc, string value, uint encoding);

    [LibraryImport(CoreFoundation, EntryPoint = "CFStringGetCString")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool CFStringGetCString(nint str, byte[] buffer, long size, uint encoding);

    [LibraryImport(CoreFoundation, EntryPoint = "CFStringGetTypeID")]
    private static partial nuint CFStringGetTypeID();

    [LibraryImport(CoreFoundation, EntryPoint = "CFNumberGetValue")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool CFNumberGetValue(nint number, int type, out long value);

    [LibraryImport(CoreFoundation, EntryPoint = "CFNumberGetTypeID")]
    private static partial nuint CFNumberGetTypeID();

    [LibraryImport(CoreFoundation, EntryPoint = "CFGetTypeID")]
    private static partial nuint CFGetTypeID(nint cf);

    [LibraryImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static partial void CFRelease(nint cf);

    /// <summary>
    /// Every USB device registry entry exposing a printer interface,
    /// across the current and legacy IOKit USB families, de-duplicated.
    /// </summary>
    public static IReadOnlyList<MacUsbPrinterDevice> GetPrinterDevices()
    {
        var devices = new List<MacUsbPrinterDevice>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // On a duplicate identity, the entry found first is kept, so an entry under
        // IOUSBHostInterface wins over the same device found under IOUSBInterface.
        foreach (var match in InterfaceClasses)
            foreach (var device in DevicesMatching(match))
                if (seen.Add(Identity(device)))
                    devices.Add(device);
        return devices;
    }

    private static readonly string[] InterfaceClasses =
    {
        "IOUSBHostInterface", "IOUSBInterface"
    };

    private static IEnumerable<MacUsbPrinterDevice> DevicesMatching(string className)
    {
        // IOServiceGetMatchingServices consumes the dictionary's reference, so it is not released
        // here.
        var matching = IOServiceMatching(className);
        if (matching == nint.Zero) yield break;
        // Port 0 selects the default main port; if either step fails, the class simply yields
        // nothing.
        if (IOServiceGetMatchingServices(0, matching, out var iterator) != KernSuccess) yield break;
        try
        {
            uint entry;
            // IOIteratorNext returns 0 once the iterator is exhausted.
            while ((entry = IOIteratorNext(iterator)) != 0)
            {
                try
                {
                    // A continue inside this try still runs the finally, so skipped entries are
                    // released too.
                    if (Number(entry, "bInterfaceClass") != PrinterInterfaceClass) continue;
                    // The interface's parent in the IOService plane is the USB device entry, which
                    // holds idVendor, idProduct and the name strings.
                    if (IORegistryEntryGetParentEntry(entry, "IOService", out var device) != KernSuccess)
                        continue;
                    try
                    {
                        var read = Read(device);
                        // Because the yield sits inside try/finally, the device is released when
                        // the consumer moves to the next item or disposes the enumerator.
                        if (read != null) yield return read;
                    }
                    finally
                    {
                        IOObjectRelease(device);
                    }
                }
                finally
                {
                    IOObjectRelease(entry);
                }
            }
        }
        finally
        {
            IOObjectRelease(iterator);
        }
    }

    private static MacUsbPrinterDevice? Read(uint device)
    {
        var vendor = Number(device, "idVendor");
        var product = Number(device, "idProduct");
        // A device without both ids is dropped; names and serial may be null, and a missing
        // locationID becomes 0.
        if (vendor == null || product == null) return null;
        return new MacUsbPrinterDevice(
            (int)vendor.Value,
            (int)product.Value,
            Text(device, "USB Vendor Name"),
            Text(device, "USB Product Name"),
            Text(device, "USB Serial Number"),
            Number(device, "locationID") ?? 0);
    }

    /// <summary>
    /// Two entries are the same printer when they share vendor, product and
    /// serial, or vendor, product and location when there is no serial.
    /// </summary>
    private static string Identity(MacUsbPrinterDevice device) =>
        string.IsNullOrWhiteSpace(device.Serial)
            ? $"{device.VendorId:X4}:{device.ProductId:X4}@{device.LocationId:x}"
            : $"{device.VendorId:X4}:{device.ProductId:X4}#{device.Serial.Trim()}";

    private static long? Number(uint entry, string key)
    {
        var value = Property(entry, key);
        if (value == nint.Zero) return null;
        try
        {
            // The type check keeps a property that is not a number from being read as one; the
            // finally releases the value either way.
            if (CFGetTypeID(value) != CFNumberGetTypeID()) return null;
            return CFNumberGetValue(value, NumberSInt64, out var number) ? number : null;
        }
        finally
        {
            CFRelease(value);
        }
    }

    private static string? Text(uint entry, string key)
    {
        var value = Property(entry, key);
        if (value == nint.Zero) return null;
        try
        {
            if (CFGetTypeID(value) != CFStringGetTypeID()) return null;
            // CFStringGetCString fails when the text and its terminator don't fit in 512 bytes, so
            // longer values read as null. The text ends at the first zero byte and is trimmed, and
            // blank text also becomes null.
            var buffer = new byte[512];
            if (!CFStringGetCString(value, buffer, buffer.Length, Utf8)) return null;
            var end = Array.IndexOf(buffer, (byte)0);
            var text = Encoding.UTF8.GetString(buffer, 0, end < 0 ? buffer.Length : end).Trim();
            return text.Length == 0 ? null : text;
        }
        finally
        {
            CFRelease(value);
        }
    }

    private static nint Property(uint entry, string key)
    {
        // The registry key must be a CFString; one is created for each lookup and released after
        // the lookup.
        var cfKey = CFStringCreateWithCString(nint.Zero, key, Utf8);
        if (cfKey == nint.Zero) return nint.Zero;
        try
        {
            // The returned value is a created reference, so Number and Text must release it with
            // CFRelease.
            return IORegistryEntryCreateCFProperty(entry, cfKey, nint.Zero, 0);
        }
        finally
        {
            CFRelease(cfKey);
        }
    }
}

public sealed record MacUsbPrinterDevice(
    int VendorId,
    int ProductId,
    string? Manufacturer,
    string? Product,
    string? Serial,
    long LocationId);
