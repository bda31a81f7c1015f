/*
 * Finds the machine's physical drives and the volumes on each. EnumeratePhysicalDrivesAsync tries
 * \\.\PhysicalDrive0 to 63 and keeps those that open and answer the geometry query. It fills each
 * drive's identity from the storage device and adapter descriptors. The volumes are listed once
 * per scan with the disk extents they occupy, then matched to a drive by the disk number that
 * drive reports. QueryVolumes(string) does the same matching for a single drive. All Win32
 * structures come back as raw bytes and are read at fixed layout offsets.
 */
using System.Text;
using RawCopy.Core;
using RawCopy.Win32.Interop;

namespace RawCopy.Win32.Devices;

/// <summary>
/// Lists \\.\PhysicalDrive0 to 63 that open, with what the drive reports about itself and the
/// volumes that lie on it.
/// </summary>
public sealed class PhysicalDriveCatalog : IDeviceCatalog
{
    private const int MaximumDriveNumber = 63;

    // STORAGE_BUS_TYPE values, in order.
    private static readonly string[] BusTypeNames =
    {
        "Unknown", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre", "USB", "RAID", "iSCSI",
        "SAS", "SATA", "SD", "MMC", "Virtual", "FileBackedVirtual", "Spaces", "NVMe", "SCM", "UFS",
    };

    public Task<IReadOnlyList<CopyEndpoint>> EnumeratePhysicalDrivesAsync(CancellationToken cancellationToken)
    {
        // The blocking device calls run on a pool thread, and cancellation is checked before each
        // drive number.
        return Task.Run<IReadOnlyList<CopyEndpoint>>(() =>
        {
            var volumes = QueryVolumes();
            var drives = new List<CopyEndpoint>();
            for (var number = 0; number <= MaximumDriveNumber; number++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = @"\\.\PhysicalDrive" + number;
                // Access 0 is enough for the queries; a drive that does not open is not there.
                using var handle = OpenDevice(path, 0);
                if (handle.IsInvalid || QueryGeometry(handle) is not { } geometry)
                {
                    continue;
                }

                var device = QueryProperty(handle, 0);
                var adapter = QueryProperty(handle, 1);
                // If the device number query fails, the N of the path is used as the disk number
                // when matching volumes.
                var diskNumber = QueryDeviceNumber(handle) ?? number;
                // The device descriptor (STORAGE_DEVICE_DESCRIPTOR) holds at 12 and 16 the offsets
                // of the vendor and product strings, at 20 the revision, at 24 the serial number
                // and at 28 the bus type; byte 10 is its removable-media flag. Offset 8 of the
                // adapter descriptor is the maximum transfer length, capped at int.MaxValue. A
                // missing descriptor gives empty strings, Unknown or 0.
                var identity = new DeviceIdentity(
                    device is null ? string.Empty : JoinNonBlank(ReadDescriptorString(device, 12), ReadDescriptorString(device, 16)),
                    device is null ? string.Empty : ReadDescriptorString(device, 20),
                    device is null ? string.Empty : ReadDescriptorString(device, 24),
                    geometry.SizeBytes,
                    geometry.SectorSize,
                    device is null ? "Unknown" : FormatBusType(BitConverter.ToInt32(device, 28)),
                    adapter is null ? 0 : (int)Math.Min(BitConverter.ToUInt32(adapter, 8), int.MaxValue),
                    device is not null && device[10] != 0);

                // A volume whose extents lie on two disks appears under both drives.
                var driveVolumes = volumes.Where(volume => volume.DiskNumber == diskNumber).ToList();
                // A drive without volumes gets null for both volume strings. A volume mounted at
                // E:\ with label Data on NTFS is summarized as "E: Data (NTFS)".
                drives.Add(new CopyEndpoint(
                    EndpointKind.PhysicalDrive,
                    path,
                    identity,
                    IsCompressedImage: false,
                    AssociatedVolumes: driveVolumes.Count == 0
                        ? null
                        : string.Join(", ", driveVolumes.Select(volume => $"{volume.LockPath} [{JoinNonBlank(volume.Label, volume.FileSystem)}, offset {volume.OffsetBytes:N0}, {volume.LengthBytes:N0} bytes]")),
                    AssociatedVolumesSummary: driveVolumes.Count == 0
                        ? null
                        : string.Join(", ", driveVolumes.Select(volume => JoinNonBlank(volume.MountPath?.TrimEnd('\\'), volume.Label, $"({volume.FileSystem})")))));
            }

            return drives;
        }, cancellationToken);
    }

    /// <summary>
    /// The volumes on the drive at a \\.\PhysicalDriveN path. A drive that does not open has none
    /// to reach; opening it for the copy then reports why.
    /// </summary>
    internal static IReadOnlyList<DriveVolume> QueryVolumes(string devicePath)
    {
        using var handle = OpenDevice(devicePath, 0);
        // A drive that does not open, or does not report its device number, yields an empty list
        // rather than an exception.
        if (handle.IsInvalid || QueryDeviceNumber(handle) is not { } diskNumber)
        {
            return Array.Empty<DriveVolume>();
        }

        return QueryVolumes().Where(volume => volume.DiskNumber == diskNumber).ToList();
    }

    /// <summary>Disk size and logical sector size (IOCTL_DISK_GET_DRIVE_GEOMETRY_EX).</summary>
    internal static (long SizeBytes, int SectorSize)? QueryGeometry(SafeDeviceHandle handle)
    {
        // The buffer starts with DISK_GEOMETRY, whose BytesPerSector is at 20, followed by
        // DiskSize at 24. Fewer than 32 returned bytes would leave DiskSize unread, so that also
        // counts as failure.
        var geometry = new byte[256];
        if (!Kernel32.DeviceIoControl(handle, Kernel32.IoctlDiskGetDriveGeometryEx, null, 0, geometry, geometry.Length, out var returned, IntPtr.Zero) || returned < 32)
        {
            return null;
        }

        return (BitConverter.ToInt64(geometry, 24), BitConverter.ToInt32(geometry, 20));
    }

    internal static SafeDeviceHandle OpenDevice(string path, uint access)
    {
        // Read and write sharing is granted so the device opens while others hold it; an access of
        // 0 allows queries only.
        return Kernel32.CreateDeviceFile(
            path,
            access,
            Kernel32.FileShareRead | Kernel32.FileShareWrite,
            IntPtr.Zero,
            Kernel32.OpenExisting,
            0,
            IntPtr.Zero);
    }

    /// <summary>Every volume of the machine with the disk extents it occupies (one entry per disk).</summary>
    private static List<DriveVolume> QueryVolumes()
    {
        var result = new List<DriveVolume>();
        var name = new StringBuilder(260);
        var find = Kernel32.FindFirstVolume(name, name.Capacity);
        // FindFirstVolume signals failure with INVALID_HANDLE_VALUE, and then no volumes are
        // returned.
        if (find == new IntPtr(-1))
        {
            return result;
        }

        try
        {
            do
            {
                var volumeName = name.ToString();
                var (label, fileSystem) = QueryVolumeInformation(volumeName);
                var mountPath = QueryMountPath(volumeName);
                // The volume opens by its name without the trailing backslash.
                using var handle = OpenDevice(volumeName.TrimEnd('\\'), 0);
                if (handle.IsInvalid)
                {
                    // In a do-while, continue jumps to the FindNextVolume condition, so a volume
                    // that fails to open or answer is skipped without ending the walk.
                    continue;
                }

                // VOLUME_DISK_EXTENTS is an extent count padded to 8 bytes, followed by 24-byte
                // DISK_EXTENT entries with the disk number at 0, the starting offset at 8 and the
                // length at 16. The buffer has room for 16 entries, and at most 16 are read.
                var extents = new byte[8 + (24 * 16)];
                if (!Kernel32.DeviceIoControl(handle, Kernel32.IoctlVolumeGetVolumeDiskExtents, null, 0, extents, extents.Length, out _, IntPtr.Zero))
                {
                    continue;
                }

                var count = BitConverter.ToInt32(extents, 0);
                for (var index = 0; index < Math.Min(count, 16); index++)
                {
                    var diskNumber = BitConverter.ToInt32(extents, 8 + (index * 24));
                    // Only the first extent of a volume on a given disk is kept. A volume with
                    // extents at 1 MiB and at 5 GiB on disk 2 gets one entry with the 1 MiB offset
                    // and that extent's length.
                    if (result.Any(volume => volume.VolumeName == volumeName && volume.DiskNumber == diskNumber))
                    {
                        continue;
                    }

                    result.Add(new DriveVolume(
                        volumeName,
                        mountPath,
                        label,
                        fileSystem,
                        diskNumber,
                        BitConverter.ToInt64(extents, 16 + (index * 24)),
                        BitConverter.ToInt64(extents, 24 + (index * 24))));
                }
            }
            while (Kernel32.FindNextVolume(find, name, name.Capacity));
        }
        finally
        {
            Kernel32.FindVolumeClose(find);
        }

        return result;
    }

    private static (string Label, string FileSystem) QueryVolumeInformation(string volumeName)
    {
        // On failure the label is empty and the file system reads RAW.
        var label = new StringBuilder(261);
        var fileSystem = new StringBuilder(261);
        // A volume without a recognized file system fails this query.
        return Kernel32.GetVolumeInformation(volumeName, label, label.Capacity, out _, out _, out _, fileSystem, fileSystem.Capacity)
            ? (label.ToString(), fileSystem.ToString())
            : (string.Empty, "RAW");
    }

    private static string? QueryMountPath(string volumeName)
    {
        // If the query fails, the volume gets no mount path and LockPath falls back to the volume
        // name.
        var names = new char[1024];
        if (!Kernel32.GetVolumePathNamesForVolumeName(volumeName, names, names.Length, out _))
        {
            return null;
        }

        // The list is NUL-separated; the first entry is the drive letter or mount folder.
        var first = new string(names).Split('\0')[0];
        // A volume with no drive letter or mount folder gets an empty list, so its first entry is
        // empty and null is returned.
        return string.IsNullOrEmpty(first) ? null : first;
    }

    private static int? QueryDeviceNumber(SafeDeviceHandle handle)
    {
        var number = new byte[12];
        // STORAGE_DEVICE_NUMBER holds the device type, then the device number at offset 4, then
        // the partition number, and all 12 bytes must come back.
        return Kernel32.DeviceIoControl(handle, Kernel32.IoctlStorageGetDeviceNumber, null, 0, number, number.Length, out var returned, IntPtr.Zero) && returned >= 12
            ? BitConverter.ToInt32(number, 4)
            : null;
    }

    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY, standard query: 0 = device descriptor, 1 = adapter descriptor.</summary>
    private static byte[]? QueryProperty(SafeDeviceHandle handle, int propertyId)
    {
        // STORAGE_PROPERTY_QUERY has the property id at 0 and a query type at 4 that stays 0.
        var query = new byte[12];
        BitConverter.GetBytes(propertyId).CopyTo(query, 0);
        var descriptor = new byte[1024];
        // At least 32 returned bytes keep the descriptor fields up to the bus type at 28 inside
        // what was filled.
        return Kernel32.DeviceIoControl(handle, Kernel32.IoctlStorageQueryProperty, query, query.Length, descriptor, descriptor.Length, out var returned, IntPtr.Zero) && returned >= 32
            ? descriptor
            : null;
    }

    /// <summary>The NUL-terminated ASCII string at the offset stored at <paramref name="offsetField"/>; 0 means none.</summary>
    private static string ReadDescriptorString(byte[] descriptor, int offsetField)
    {
        var offset = BitConverter.ToInt32(descriptor, offsetField);
        if (offset <= 0 || offset >= descriptor.Length)
        {
            return string.Empty;
        }

        var end = Array.IndexOf(descriptor, (byte)0, offset);
        // The string runs to the next NUL, or to the buffer end if there is none, and is then
        // trimmed: "ABC  " followed by a NUL gives "ABC".
        return Encoding.ASCII.GetString(descriptor, offset, (end < 0 ? descriptor.Length : end) - offset).Trim();
    }

    private static string FormatBusType(int busType)
    {
        // Negative codes, or codes past the table's 20 names, read as Unknown.
        return busType >= 0 && busType < BusTypeNames.Length ? BusTypeNames[busType] : "Unknown";
    }

    private static string JoinNonBlank(params string?[] parts)
    {
        // Null and whitespace parts are dropped, so JoinNonBlank(null, "NTFS") gives "NTFS" and
        // all-blank parts give an empty string.
        return string.Join(" ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }
}

/// <summary>A volume's part on one disk. LockPath is its drive letter or mount folder, else its volume name.</summary>
internal sealed record DriveVolume(
    string VolumeName,
    string? MountPath,
    string Label,
    string FileSystem,
    int DiskNumber,
    long OffsetBytes,
    long LengthBytes)
{
    public string LockPath => MountPath ?? VolumeName;
}
