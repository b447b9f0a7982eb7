/*
 * Lists the USB printer-class devices present on Windows through SetupAPI and turns each into a
 * PrinterInfo whose Uri is the device interface path. GetPrintersAsync runs the blocking
 * enumeration on the thread pool. Read then names each device from the product name it reports, or
 * else from the vendor and product ids in its path. OpenForWriting later opens that same path with
 * CreateFile so raw bytes can be written straight to the device. Every native buffer and the
 * device list are freed in finally blocks.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace PeltaZa.LPS.Core.Printing;

/// <summary>
/// Printers plugged in over USB on Windows: the devices of the USB printer class, each reached
/// by its device interface path, which is what a receipt printer without a driver is written to.
/// </summary>
public sealed class UsbPrinterProvider : IPrinterProvider
{
    public string Name => "usb";

    public PrinterSource Source => PrinterSource.Usb;

    public bool IsSupported => OperatingSystem.IsWindows();

    public Task<IReadOnlyList<PrinterInfo>> GetPrintersAsync(CancellationToken ct)
    {
        // A caller that ignores IsSupported gets an exception here rather than an empty list.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("SetupAPI is only available on Windows.");
        // The token only stops a run that has not started yet; the SetupAPI calls themselves
        // cannot be cancelled.
        return Task.Run(Read, ct);
    }

    /// <summary>
    /// DisplayName stays null when the device reports no name, so a made-up Name is never shown as
    /// the device's own. The status is not queried, so every device is listed as unknown and none
    /// as the default.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<PrinterInfo> Read() =>
        UsbPrintInterop.GetPrinterInterfaces()
            .Select(device => new PrinterInfo
            {
                Name = UsbPrintInterop.NameOf(device.ReportedName, device.Path),
                DisplayName = string.IsNullOrWhiteSpace(device.ReportedName) ? null : device.ReportedName.Trim(),
                Source = PrinterSource.Usb,
                Uri = device.Path,
                IsDefault = false,
                Status = "unknown",
            })
            .ToList();
}

internal static partial class UsbPrintInterop
{
    private const string SetupApi = "setupapi.dll";

    /// <summary>GUID_DEVINTERFACE_USBPRINT: the interface usbprint.sys registers for each USB printer.</summary>
    private static readonly Guid UsbPrint = new("28d78fad-5a12-11d1-ae5b-0000f803a8c2");

    /// <summary>DEVPKEY_Device_BusReportedDeviceDesc: the product name the device itself reports.</summary>
    private static readonly DevPropKey BusReportedDeviceDesc = new(new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2"), 4);

    private const uint DigcfPresent = 0x2;
    private const uint DigcfDeviceInterface = 0x10;
    private const uint GenericWrite = 0x40000000;
    private const uint OpenExisting = 3;

    /// <summary>
    /// A path holding "vid_0416&amp;pid_5011" yields "USB Printer 0416:5011"; IgnoreCase matters
    /// because device paths may use either case.
    /// </summary>
    private static readonly Regex VendorProduct = new(
        @"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// SP_DEVICE_INTERFACE_DATA; Size must be set before the enumerate call accepts it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInterfaceData
    {
        public int Size;
        public Guid InterfaceClass;
        public int Flags;
        public nint Reserved;
    }

    /// <summary>
    /// SP_DEVINFO_DATA, filled by the detail call and then used to read the device's properties.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DevInfoData
    {
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public nint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly record struct DevPropKey(Guid Category, uint Id);

    [LibraryImport(SetupApi, EntryPoint = "SetupDiGetClassDevsW", SetLastError = true)]
    private static partial nint SetupDiGetClassDevs(in Guid classGuid, nint enumerator, nint parent, uint flags);

    [LibraryImport(SetupApi, EntryPoint = "SetupDiEnumDeviceInterfaces", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiEnumDeviceInterfaces(nint devices, nint device, in Guid interfaceClass, uint index, ref DeviceInterfaceData data);

    [LibraryImport(SetupApi, EntryPoint = "SetupDiGetDeviceInterfaceDetailW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiGetDeviceInterfaceDetail(nint devices, ref DeviceInterfaceData data, nint detail, int size, out int needed, ref DevInfoData device);

    [LibraryImport(SetupApi, EntryPoint = "SetupDiGetDevicePropertyW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiGetDeviceProperty(nint devices, ref DevInfoData device, in DevPropKey key, out uint type, nint buffer, int size, out int needed, uint flags);

    [LibraryImport(SetupApi, EntryPoint = "SetupDiDestroyDeviceInfoList")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetupDiDestroyDeviceInfoList(nint devices);

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFile(string path, uint access, FileShare share, nint security, uint disposition, uint flags, nint template);

    /// <summary>Every present USB printer interface: its device path and the name the device reports.</summary>
    [SupportedOSPlatform("windows")]
    public static IReadOnlyList<(string Path, string? ReportedName)> GetPrinterInterfaces()
    {
        // Asks only for devices that are plugged in, enumerated by interface class rather than
        // setup class.
        var devices = SetupDiGetClassDevs(in UsbPrint, nint.Zero, nint.Zero, DigcfPresent | DigcfDeviceInterface);
        // -1 is INVALID_HANDLE_VALUE; a failed query is reported as no printers, not as an error.
        if (devices == -1)
            return [];

        try
        {
            var result = new List<(string, string?)>();
            var data = new DeviceInterfaceData { Size = Marshal.SizeOf<DeviceInterfaceData>() };
            // The loop ends at the first index the call rejects, which is one past the last
            // interface; the same data struct is reused for each index.
            for (uint i = 0; SetupDiEnumDeviceInterfaces(devices, nint.Zero, in UsbPrint, i, ref data); i++)
            {
                var device = new DevInfoData { Size = Marshal.SizeOf<DevInfoData>() };
                // A call without a buffer only reports the size needed and fills device; it fails
                // by design, so its result is ignored and needed decides.
                SetupDiGetDeviceInterfaceDetail(devices, ref data, nint.Zero, 0, out var needed, ref device);
                if (needed <= 0)
                    continue;

                // needed covers cbSize and the whole path with its terminator. The cbSize written
                // is a 4-byte DWORD plus one WCHAR: padded to 8 on 64-bit and packed to 6 on
                // 32-bit.
                var detail = Marshal.AllocHGlobal(needed);
                try
                {
                    // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize is that of the fixed part, padded.
                    Marshal.WriteInt32(detail, nint.Size == 8 ? 8 : 6);
                    // Continue still runs the finally below, so a skipped device's buffer is
                    // freed.
                    if (!SetupDiGetDeviceInterfaceDetail(devices, ref data, detail, needed, out _, ref device))
                        continue;
                    // The device path starts right after the 4-byte cbSize.
                    var path = Marshal.PtrToStringUni(detail + 4);
                    if (!string.IsNullOrEmpty(path))
                        result.Add((path, ReportedName(devices, ref device)));
                }
                finally
                {
                    Marshal.FreeHGlobal(detail);
                }
            }
            return result;
        }
        finally
        {
            // Runs on every path, including when a marshal call or ReportedName throws.
            SetupDiDestroyDeviceInfoList(devices);
        }
    }

    /// <summary>The product name the device reports, or its vendor and product ids when it reports none.</summary>
    public static string NameOf(string? reportedName, string devicePath)
    {
        // Whitespace-only counts as no name, and trimming keeps descriptor padding out of names.
        if (!string.IsNullOrWhiteSpace(reportedName))
            return reportedName.Trim();
        var ids = VendorProduct.Match(devicePath);
        // With no id match the path itself is the name, so a listed device never has an empty
        // Name.
        return ids.Success
            ? $"USB Printer {ids.Groups[1].Value.ToUpperInvariant()}:{ids.Groups[2].Value.ToUpperInvariant()}"
            : devicePath;
    }

    /// <summary>Opens the printer's device path for writing, as a stream of raw bytes to the device.</summary>
    [SupportedOSPlatform("windows")]
    public static FileStream OpenForWriting(string devicePath)
    {
        // OPEN_EXISTING opens the device and creates nothing; flags 0 gives a synchronous handle
        // for FileStream.
        var handle = CreateFile(devicePath, GenericWrite, FileShare.ReadWrite, nint.Zero, OpenExisting, 0, nint.Zero);
        if (handle.IsInvalid)
        {
            // The error is read before Dispose, so closing the handle cannot overwrite it.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new System.ComponentModel.Win32Exception(error, $"The USB printer at {devicePath} would not open. It may have been unplugged.");
        }
        // The FileStream owns the handle, so disposing the stream closes the device.
        return new FileStream(handle, FileAccess.Write);
    }

    private static string? ReportedName(nint devices, ref DevInfoData device)
    {
        // The same sizing call as for the interface detail: it has no buffer, and its result is
        // ignored.
        SetupDiGetDeviceProperty(devices, ref device, in BusReportedDeviceDesc, out _, nint.Zero, 0, out var needed, 0);
        // A device with no bus-reported description gives null, and NameOf then falls back to the
        // vendor and product ids.
        if (needed <= 0)
            return null;

        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            // The property is a UTF-16 string, read up to its terminator.
            return SetupDiGetDeviceProperty(devices, ref device, in BusReportedDeviceDesc, out _, buffer, needed, out _, 0)
                ? Marshal.PtrToStringUni(buffer)
                : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
