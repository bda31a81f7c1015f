/*
 * Rebuilds a raw image from a legacy imgc container. DecodeFileAsync opens the container, has
 * LegacyImgcContainerReader inspect it into a list of records, and then streams those records into
 * the output; DecodeToAsync does the record walk for any seekable input. Zero records become runs
 * of zero bytes whose length is read from the record payload. Compressed records are decompressed
 * and checked against their declared length. Each record seeks the input to its own payload, so
 * record order alone decides where bytes land in the output.
 */
using System.Buffers.Binary;

namespace RawCopy.Core.LegacyImgc;

public static class LegacyImgcDecoder
{
    private const int ZeroWriteBufferSize = 64 * 1024;

    public static async Task DecodeFileAsync(string imgcPath, string outputPath, CancellationToken cancellationToken = default)
    {
        string fullImgcPath = Path.GetFullPath(imgcPath);
        string fullOutputPath = Path.GetFullPath(outputPath);
        string? outputDirectory = Path.GetDirectoryName(fullOutputPath);
        if (!string.IsNullOrWhiteSpace(outputDirectory))
        {
            Directory.CreateDirectory(outputDirectory);
        }

        using FileStream input = new(
            fullImgcPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1024 * 1024,
            FileOptions.SequentialScan);
        // Inspection runs before the output is opened, so a container that fails inspection never
        // creates or truncates the output file.
        LegacyImgcInspectionResult inspection = await LegacyImgcContainerReader.InspectAsync(input, fullImgcPath, cancellationToken).ConfigureAwait(false);
        using FileStream output = new(
            fullOutputPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 1024 * 1024,
            FileOptions.SequentialScan);
        await DecodeToAsync(input, inspection, output, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task DecodeToAsync(
        Stream input,
        LegacyImgcInspectionResult inspection,
        Stream output,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(inspection);
        ArgumentNullException.ThrowIfNull(output);

        // Every record seeks to its payload offset, which a non-seekable stream cannot do.
        if (!input.CanSeek)
        {
            throw new NotSupportedException("Legacy imgc decoding requires a seekable source stream.");
        }

        // One zero buffer serves all zero records, since its contents are never changed.
        byte[] zeroBuffer = new byte[ZeroWriteBufferSize];
        // Output is only appended, never positioned, so the decoded image is the records' bytes
        // joined in the order inspection listed them.
        foreach (LegacyImgcRecordInfo record in inspection.Records)
        {
            switch (record.Signature)
            {
                case LegacyImgcConstants.ZeroSignature:
                    await WriteZeroRecordAsync(output, zeroBuffer, input, record, cancellationToken).ConfigureAwait(false);
                    break;
                case LegacyImgcConstants.CompressedSignature:
                    byte[] decoded = await DecodeCompressedRecordAsync(input, record, cancellationToken).ConfigureAwait(false);
                    await output.WriteAsync(decoded, cancellationToken).ConfigureAwait(false);
                    break;
                default:
                    throw new InvalidDataException($"Unsupported imgc record signature '{record.Signature}' at offset {record.FileOffsetBytes:N0}.");
            }
        }
    }

    internal static async Task<byte[]> DecodeCompressedRecordAsync(
        Stream input,
        LegacyImgcRecordInfo record,
        CancellationToken cancellationToken = default)
    {
        if (!string.Equals(record.Signature, LegacyImgcConstants.CompressedSignature, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Record #{record.Index} is not a compressed legacy imgc block.");
        }

        byte[] payload = await ReadRecordPayloadAsync(input, record, cancellationToken).ConfigureAwait(false);
        byte[] decoded = LegacySynLzoDecoder.Decompress(payload, null);
        // A length mismatch means the decompressed data and the record header disagree, so the
        // record is rejected rather than shifting every later byte of the output.
        if (decoded.Length != record.LogicalLengthBytes)
        {
            throw new InvalidDataException($"Compressed imgc record #{record.Index} decoded {decoded.Length:N0} bytes instead of the declared {record.LogicalLengthBytes:N0} bytes.");
        }

        return decoded;
    }

    private static async Task<byte[]> ReadRecordPayloadAsync(
        Stream input,
        LegacyImgcRecordInfo record,
        CancellationToken cancellationToken)
    {
        input.Seek(record.PayloadOffsetBytes, SeekOrigin.Begin);
        // Skipping zero initialisation works because the exact read below either overwrites every
        // byte or throws.
        byte[] payload = GC.AllocateUninitializedArray<byte>(record.PayloadLengthBytes);
        await LegacyImgcContainerReader.ReadExactlyAsync(
                input,
                payload,
                0,
                payload.Length,
                cancellationToken,
                $"imgc record payload at offset {record.PayloadOffsetBytes:N0}")
            .ConfigureAwait(false);
        return payload;
    }

    private static async Task WriteZeroRecordAsync(
        Stream output,
        byte[] zeroBuffer,
        Stream input,
        LegacyImgcRecordInfo record,
        CancellationToken cancellationToken)
    {
        input.Seek(record.PayloadOffsetBytes, SeekOrigin.Begin);
        byte[] lengthBuffer = new byte[8];
        await LegacyImgcContainerReader.ReadExactlyAsync(
                input,
                lengthBuffer,
                0,
                lengthBuffer.Length,
                cancellationToken,
                $"zero-block logical length at offset {record.FileOffsetBytes:N0}")
            .ConfigureAwait(false);
        // The zero record's payload starts with its logical length as an 8-byte little-endian
        // signed integer; only the length is stored, not the zeros.
        long zeroLength = BinaryPrimitives.ReadInt64LittleEndian(lengthBuffer);
        if (zeroLength < 0)
        {
            throw new InvalidDataException($"Zero-block imgc record at offset {record.FileOffsetBytes:N0} declared a negative logical length.");
        }

        // Writes the run in buffer-sized pieces, so 150,000 zero bytes go out as 65,536, 65,536
        // and 18,928; a length of 0 writes nothing.
        while (zeroLength > 0)
        {
            int chunk = (int)Math.Min(zeroBuffer.Length, zeroLength);
            await output.WriteAsync(zeroBuffer.AsMemory(0, chunk), cancellationToken).ConfigureAwait(false);
            zeroLength -= chunk;
        }
    }
}
