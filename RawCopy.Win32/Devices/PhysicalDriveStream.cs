/*
 * Gives byte-level, seekable access to a raw drive whose handle only moves whole sectors. Open
 * takes a read or read-write handle and reads the drive's length and sector size from its
 * geometry. Read and Write widen each request to the covering sectors and pass it to
 * TransferSectors. That method sets the device's file pointer and does one ReadFile or WriteFile
 * through a single reusable sector buffer. The stream's own position is kept apart from the device
 * pointer and moves only after a transfer succeeds.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using RawCopy.Win32.Interop;

namespace RawCopy.Win32.Devices;

/// <summary>
/// A seekable stream over a \\.\PhysicalDriveN handle. The device moves only whole sectors, so a
/// read or write that starts or ends inside a sector goes through the covering sectors (a partial
/// write reads them first).
/// </summary>
public sealed class PhysicalDriveStream : Stream
{
    private readonly SafeDeviceHandle handle;
    private readonly string devicePath;
    private readonly bool writable;
    private byte[] sectorBuffer = Array.Empty<byte>();
    private long position;

    private PhysicalDriveStream(SafeDeviceHandle handle, string devicePath, bool writable, long length, int sectorSize)
    {
        this.handle = handle;
        this.devicePath = devicePath;
        this.writable = writable;
        Length = length;
        SectorSize = sectorSize;
    }

    public int SectorSize { get; }

    public override bool CanRead => true;

    public override bool CanSeek => true;

    public override bool CanWrite => writable;

    public override long Length { get; }

    public override long Position
    {
        get => position;
        set => Seek(value, SeekOrigin.Begin);
    }

    public static PhysicalDriveStream Open(string devicePath, bool writable)
    {
        var handle = PhysicalDriveCatalog.OpenDevice(devicePath, writable ? Kernel32.GenericRead | Kernel32.GenericWrite : Kernel32.GenericRead);
        if (handle.IsInvalid)
        {
            throw CreateIOException($"Unable to open {devicePath}", Marshal.GetLastWin32Error());
        }

        if (PhysicalDriveCatalog.QueryGeometry(handle) is not { } geometry || geometry.SectorSize <= 0)
        {
            // The error code is read before the handle is closed, so closing the handle cannot
            // replace it.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw CreateIOException($"Unable to query the geometry of {devicePath}", error);
        }

        return new PhysicalDriveStream(handle, devicePath, writable, geometry.SizeBytes, geometry.SectorSize);
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (position >= Length || count <= 0)
        {
            return 0;
        }

        // Reads stop at Length. With 512-byte sectors, position 1000 and count 100 give start 512
        // and span 1024 (ending at 1536), and the data is copied from buffer offset 488.
        count = (int)Math.Min(count, Length - position);
        var start = position - (position % SectorSize);
        var span = RoundUpToSector(position + count) - start;
        TransferSectors(start, (int)span, write: false);
        Buffer.BlockCopy(sectorBuffer, (int)(position - start), buffer, offset, count);
        position += count;
        return count;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!writable)
        {
            throw new NotSupportedException("The drive was opened for reading.");
        }

        if (count <= 0)
        {
            return;
        }

        var start = position - (position % SectorSize);
        var span = (int)(RoundUpToSector(position + count) - start);
        // An aligned write, such as 1024 bytes at position 512 with 512-byte sectors, skips the
        // read; 10 bytes at position 700 read, patch and rewrite the sector at 512.
        if (start != position || span != count)
        {
            // The sectors are read first so the bytes around the written range stay as they are.
            TransferSectors(start, span, write: false);
        }
        else
        {
            EnsureBuffer(span);
        }

        Buffer.BlockCopy(buffer, offset, sectorBuffer, (int)(position - start), count);
        TransferSectors(start, span, write: true);
        position += count;
    }

    public override void Flush()
    {
        // A read-only stream does nothing on Flush.
        if (writable && !Kernel32.FlushFileBuffers(handle))
        {
            throw CreateIOException($"Unable to flush {devicePath}", Marshal.GetLastWin32Error());
        }
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        // Any origin other than Begin or Current counts from Length. Positions past Length are
        // accepted, and Read then returns 0.
        var target = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => position + offset,
            _ => Length + offset,
        };
        if (target < 0)
        {
            throw new IOException($"Seek before the start of {devicePath}.");
        }

        position = target;
        return position;
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException("A drive's length is fixed.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The handle is released only on an explicit Dispose.
            handle.Dispose();
        }

        base.Dispose(disposing);
    }

    private long RoundUpToSector(long value)
    {
        // Rounds up to a whole sector: 1100 with 512-byte sectors gives 1536.
        return (value + SectorSize - 1) / SectorSize * SectorSize;
    }

    private void EnsureBuffer(int length)
    {
        // The buffer only grows and is reused by later transfers, so bytes past the current length
        // are left over from earlier ones.
        if (sectorBuffer.Length < length)
        {
            sectorBuffer = new byte[length];
        }
    }

    private void TransferSectors(long start, int length, bool write)
    {
        EnsureBuffer(length);
        // The device pointer is set for each transfer because the stream tracks its position
        // separately.
        if (!Kernel32.SetFilePointerEx(handle, start, out _, Kernel32.FileBegin))
        {
            throw CreateIOException($"Unable to seek {devicePath} to byte {start:N0}", Marshal.GetLastWin32Error());
        }

        int transferred;
        var succeeded = write
            ? Kernel32.WriteFile(handle, sectorBuffer, length, out transferred, IntPtr.Zero)
            : Kernel32.ReadFile(handle, sectorBuffer, length, out transferred, IntPtr.Zero);
        if (!succeeded)
        {
            throw CreateIOException($"Unable to {(write ? "write" : "read")} {length:N0} bytes at byte {start:N0} of {devicePath}", Marshal.GetLastWin32Error());
        }

        // A short transfer is also an error, so a normal return means the whole span moved.
        if (transferred != length)
        {
            throw new IOException($"Only {transferred:N0} of {length:N0} bytes at byte {start:N0} of {devicePath} were {(write ? "written" : "read")}.");
        }
    }

    /// <summary>The HRESULT carries the Win32 code in its low 16 bits (HRESULT_FROM_WIN32).</summary>
    private static IOException CreateIOException(string message, int error)
    {
        // For example, Win32 error 5 becomes HResult 0x80070005.
        return new IOException($"{message}. Win32 {error}: {new Win32Exception(error).Message}", unchecked((int)0x80070000) | (error & 0xFFFF));
    }
}
