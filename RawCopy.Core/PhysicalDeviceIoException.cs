/*
 * Wraps an IOException from a raw device read, write or flush, together with where it happened:
 * the operation, device path, display name, bus type, byte offset and sector size. The constructor
 * derives a Win32 code from the inner HResult and flags codes 2 and 55 as the device having gone
 * away. That flag and the bus type decide which text BuildOperatorMessage produces: a USB
 * checklist, a general lost-device text, or a generic I/O failure. BuildDetailedLogMessage gives a
 * single line for the session log.
 */
using System.ComponentModel;

namespace RawCopy.Core;

public sealed class PhysicalDeviceIoException : IOException
{
    public PhysicalDeviceIoException(
        PhysicalDeviceIoOperation operation,
        string endpointPath,
        string endpointDisplayName,
        string endpointBusType,
        long absoluteOffsetBytes,
        int sectorSize,
        IOException innerException)
        : base(BuildSummaryMessage(operation, endpointPath, innerException), innerException)
    {
        Operation = operation;
        EndpointPath = endpointPath;
        EndpointDisplayName = endpointDisplayName;
        EndpointBusType = endpointBusType;
        AbsoluteOffsetBytes = absoluteOffsetBytes;
        SectorSize = sectorSize;
        // Copying the inner HResult lets callers that check HResult on this exception see the
        // native value.
        HResult = innerException.HResult;
        // The low 16 bits of a Win32 HRESULT (facility 7) carry the Win32 code. Example:
        // 0x80070037 gives 55. Any other HRESULT has no Win32 code (0).
        Win32Code = (innerException.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? innerException.HResult & 0xFFFF : 0;
        // Only codes 2 and 55 count as the device being gone; every other code, and 0, leads to
        // the generic operator message.
        IsDeviceRemovedLike = Win32Code is 2 or 55;
    }

    public PhysicalDeviceIoOperation Operation { get; }

    public string EndpointPath { get; }

    public string EndpointDisplayName { get; }

    public string EndpointBusType { get; }

    public long AbsoluteOffsetBytes { get; }

    public int SectorSize { get; }

    public int Win32Code { get; }

    public bool IsDeviceRemovedLike { get; }

    /// <summary>
    /// A short one-line status that leaves out the device and the offset.
    /// </summary>
    public string StatusText => $"Copy failed during {FormatOperation(Operation)}.";

    public string BuildDetailedLogMessage()
    {
        // A SectorSize of 0 or less drops the sector number and avoids dividing by zero. Otherwise
        // the division truncates, so byte 1,049,000 with 512-byte sectors shows sector 2,048.
        string sectorText = SectorSize > 0
            ? $" (sector {AbsoluteOffsetBytes / SectorSize:N0})"
            : string.Empty;
        // Win32Code is 0 when the HResult was not a Win32 one, so no native text is added.
        string nativeText = Win32Code > 0
            ? $" Native error: Win32 {Win32Code} ({DescribeWin32Code(Win32Code)})."
            : string.Empty;
        string deviceGoneText = IsDeviceRemovedLike
            ? " Windows reported that the device became unavailable during copy."
            : string.Empty;

        return $"Copy failed during {FormatOperation(Operation)} at byte {AbsoluteOffsetBytes:N0}{sectorText} on {EndpointPath} (Bus: {FormatBusType(EndpointBusType)}).{nativeText}{deviceGoneText}";
    }

    public string BuildOperatorMessage()
    {
        if (!IsDeviceRemovedLike)
        {
            return BuildGenericIoFailureMessage();
        }

        // Reached only when the device was flagged as gone. A USB bus adds a list of USB causes,
        // and any other bus gets a shorter closing paragraph.
        string headline = $"Copy failed because Windows lost access to the {FormatBusType(EndpointBusType)} storage device during {FormatOperation(Operation)}.";
        string deviceLine = $"Device:{Environment.NewLine}{EndpointDisplayName}";
        string offsetLine = SectorSize > 0
            ? $"Offset:{Environment.NewLine}{AbsoluteOffsetBytes:N0} bytes (sector {AbsoluteOffsetBytes / SectorSize:N0})"
            : $"Offset:{Environment.NewLine}{AbsoluteOffsetBytes:N0} bytes";
        string nativeLine = Win32Code > 0
            ? $"Native error:{Environment.NewLine}Win32 {Win32Code} ({DescribeWin32Code(Win32Code)})"
            : string.Empty;

        if (IsDeviceRemovedLike && IsUsbBusType(EndpointBusType))
        {
            string paragraphBreak = Environment.NewLine + Environment.NewLine;
            return string.Join(
                paragraphBreak,
                headline,
                deviceLine,
                offsetLine,
                nativeLine,
                "This usually means the USB device was disconnected, reset, or became unavailable. Common causes include:" + Environment.NewLine +
                    "- bad or loose USB cable" + Environment.NewLine +
                    "- unstable USB enclosure or USB-SATA/NVMe bridge" + Environment.NewLine +
                    "- insufficient power" + Environment.NewLine +
                    "- USB controller reset" + Environment.NewLine +
                    "- the drive dropping off the USB bus under sustained transfer",
                "Check the session log to see whether the failure happened during source read or target write, then check the cable, enclosure, power, and USB connection before retrying.");
        }

        string paragraphSeparator = Environment.NewLine + Environment.NewLine;
        return string.Join(
            paragraphSeparator,
            headline,
            deviceLine,
            offsetLine,
            nativeLine,
            "The source or target device became unavailable while the copy was running. Check the session log to see whether the failure happened during source read or target write, then verify the device connection and controller state before retrying.");
    }

    public static bool IsUsbBusType(string? busType)
    {
        // Trims and ignores case, so " usb " matches, while null or any other text does not.
        return string.Equals(busType?.Trim(), "USB", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildSummaryMessage(
        PhysicalDeviceIoOperation operation,
        string endpointPath,
        IOException innerException)
    {
        // Repeats the constructor's Win32 extraction, because base-constructor arguments are
        // evaluated before the constructor body sets Win32Code or any other property.
        int win32Code = (innerException.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) ? innerException.HResult & 0xFFFF : 0;
        return win32Code > 0
            ? $"Physical {FormatOperation(operation)} failed on {endpointPath}. Win32 {win32Code}."
            : $"Physical {FormatOperation(operation)} failed on {endpointPath}.";
    }

    private static string FormatOperation(PhysicalDeviceIoOperation operation)
    {
        return operation switch
        {
            PhysicalDeviceIoOperation.SourceRead => "source read",
            PhysicalDeviceIoOperation.TargetWrite => "target write",
            PhysicalDeviceIoOperation.TargetFlush => "target flush",
            _ => "device I/O"
        };
    }

    private static string FormatBusType(string busType)
    {
        // A null or blank bus type reads as "physical", giving for example "on a physical storage
        // device".
        return string.IsNullOrWhiteSpace(busType) ? "physical" : busType.Trim();
    }

    private string BuildGenericIoFailureMessage()
    {
        string headline = $"Copy failed during {FormatOperation(Operation)} on a {FormatBusType(EndpointBusType)} storage device.";
        string deviceLine = $"Device:{Environment.NewLine}{EndpointDisplayName}";
        string offsetLine = SectorSize > 0
            ? $"Offset:{Environment.NewLine}{AbsoluteOffsetBytes:N0} bytes (sector {AbsoluteOffsetBytes / SectorSize:N0})"
            : $"Offset:{Environment.NewLine}{AbsoluteOffsetBytes:N0} bytes";
        string nativeLine = Win32Code > 0
            ? $"Native error:{Environment.NewLine}Win32 {Win32Code} ({DescribeWin32Code(Win32Code)})"
            : string.Empty;
        string paragraphBreak = Environment.NewLine + Environment.NewLine;
        return string.Join(
            paragraphBreak,
            headline,
            deviceLine,
            offsetLine,
            nativeLine,
            "The physical source or target reported an I/O failure. Check the session log for the failing side and offset before retrying.");
    }

    private static string DescribeWin32Code(int win32Code)
    {
        // The two device-gone codes get their symbolic names, and any other code uses the system
        // message text that Win32Exception looks up for it.
        return win32Code switch
        {
            2 => "ERROR_FILE_NOT_FOUND",
            55 => "ERROR_DEV_NOT_EXIST",
            _ => new Win32Exception(win32Code).Message
        };
    }
}
