/*
 * Reads a legacy container front to back without decompressing anything. InspectAsync first checks
 * that the fixed header fits in the file. It then walks the records from the end of that header,
 * reading each record's signature and payload length, plus either a zero record's 8-byte logical
 * length or a compressed record's length prefix. Each length is checked against the bytes left in
 * the file. The path overload opens the file and hands the stream to the stream overload, and
 * every read goes through the public ReadExactlyAsync.
 */
using System.Buffers.Binary;

namespace RawCopy.Core.LegacyImgc;

/// <summary>
/// One record of a legacy container: where its 8-byte record header stands, where its payload
/// starts and how long it is, and how many raw image bytes it stands for.
/// </summary>
public sealed record LegacyImgcRecordInfo(
    int Index,
    string Signature,
    long FileOffsetBytes,
    long PayloadOffsetBytes,
    int PayloadLengthBytes,
    long LogicalLengthBytes);

/// <summary>
/// LogicalBytesFromRecords is the sum of the records' logical lengths, so it is 0 for a file that
/// holds only the header.
/// </summary>
public sealed record LegacyImgcInspectionResult(
    string Path,
    long FileLengthBytes,
    IReadOnlyList<LegacyImgcRecordInfo> Records,
    long LogicalBytesFromRecords);

/// <summary>
/// Walks a legacy container: a 0x1000-byte header, then records back to back, each a 4-byte
/// signature and a 4-byte little-endian payload length followed by that payload.
/// </summary>
public static class LegacyImgcContainerReader
{
    /// <summary>
    /// Opens the file for shared reading with a 64 KiB buffer and disposes it when the walk ends;
    /// the result carries the full path.
    /// </summary>
    public static async Task<LegacyImgcInspectionResult> InspectAsync(string path, CancellationToken cancellationToken = default)
    {
        string fullPath = Path.GetFullPath(path);
        using FileStream input = new(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 64 * 1024, FileOptions.SequentialScan);
        return await InspectAsync(input, fullPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The stream must be seekable, since its Length is read and each record is reached by Seek;
    /// path only labels messages and the result, and the stream is left open.
    /// </summary>
    public static async Task<LegacyImgcInspectionResult> InspectAsync(Stream input, string path, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        long fileLength = input.Length;
        if (fileLength < LegacyImgcConstants.HeaderSizeBytes)
        {
            throw new InvalidDataException($"Legacy imgc file '{path}' is shorter than its {LegacyImgcConstants.HeaderSizeBytes:N0}-byte header.");
        }

        var records = new List<LegacyImgcRecordInfo>();
        byte[] recordHeader = new byte[LegacyImgcConstants.RecordHeaderSizeBytes];
        byte[] lengthPrefix = new byte[8];
        // Records begin right after the header, so a file exactly as long as the header yields an
        // empty record list.
        long offset = LegacyImgcConstants.HeaderSizeBytes;
        long logicalBytes = 0;
        while (offset < fileLength)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (fileLength - offset < LegacyImgcConstants.RecordHeaderSizeBytes)
            {
                throw new InvalidDataException($"Truncated imgc record header at offset {offset:N0}.");
            }

            // The explicit seek is needed because a zero or compressed record leaves the stream
            // inside its payload, just after the bytes read from it.
            input.Seek(offset, SeekOrigin.Begin);
            await ReadExactlyAsync(input, recordHeader, 0, recordHeader.Length, cancellationToken, $"imgc record header at offset {offset:N0}").ConfigureAwait(false);
            string signature = System.Text.Encoding.ASCII.GetString(recordHeader, 0, 4);
            int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(recordHeader.AsSpan(4, 4));
            long payloadOffset = offset + LegacyImgcConstants.RecordHeaderSizeBytes;
            if (payloadLength < 0)
            {
                throw new InvalidDataException($"Imgc record at offset {offset:N0} declared a negative payload length.");
            }

            // Comparing against the bytes left, rather than adding to the offset, cannot overflow
            // and guarantees the next offset never passes the file end, so the loop stops exactly
            // at fileLength.
            if (payloadLength > fileLength - payloadOffset)
            {
                throw new InvalidDataException($"Truncated imgc record at offset {offset:N0}: {payloadLength:N0} payload bytes declared, {fileLength - payloadOffset:N0} present.");
            }

            long logicalLength;
            switch (signature)
            {
                case LegacyImgcConstants.ZeroSignature:
                    if (payloadLength != 8)
                    {
                        throw new InvalidDataException($"Zero-block imgc record at offset {offset:N0} has a {payloadLength:N0}-byte payload instead of 8.");
                    }

                    await ReadExactlyAsync(input, lengthPrefix, 0, 8, cancellationToken, $"zero-block logical length at offset {offset:N0}").ConfigureAwait(false);
                    logicalLength = BinaryPrimitives.ReadInt64LittleEndian(lengthPrefix);
                    break;
                case LegacyImgcConstants.CompressedSignature:
                    // A payload shorter than 4 bytes hands the decoder only the bytes it has, and
                    // a payload of 0 reads nothing.
                    int prefixLength = Math.Min(4, payloadLength);
                    await ReadExactlyAsync(input, lengthPrefix, 0, prefixLength, cancellationToken, $"compressed-block length header at offset {offset:N0}").ConfigureAwait(false);
                    logicalLength = LegacySynLzoDecoder.GetDecompressedLength(lengthPrefix.AsSpan(0, prefixLength));
                    break;
                default:
                    throw new InvalidDataException($"Unknown imgc record signature '{signature}' at offset {offset:N0}.");
            }

            if (logicalLength < 0)
            {
                throw new InvalidDataException($"Imgc record at offset {offset:N0} declared a negative logical length.");
            }

            records.Add(new LegacyImgcRecordInfo(records.Count, signature, offset, payloadOffset, payloadLength, logicalLength));
            logicalBytes += logicalLength;
            // With an 8-byte record header, a record at offset 4096 with a 100-byte payload has
            // its payload at 4104 and the next record at 4204.
            offset = payloadOffset + payloadLength;
        }

        return new LegacyImgcInspectionResult(path, fileLength, records, logicalBytes);
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than asked. A return of 0 means the
    /// stream ended, which becomes an EndOfStreamException naming what was read and how many bytes
    /// had arrived. A count of 0 returns at once.
    /// </summary>
    public static async Task ReadExactlyAsync(Stream input, byte[] buffer, int offset, int count, CancellationToken cancellationToken, string what)
    {
        int total = 0;
        while (total < count)
        {
            int read = await input.ReadAsync(buffer, offset + total, count - total, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new EndOfStreamException($"Unexpected end of file while reading {what}: {total:N0} of {count:N0} bytes read.");
            }

            total += read;
        }
    }
}
