/*
 * Converts imgcv2 container structures to and from fixed little-endian byte layouts on a Stream:
 * two fixed-header forms sharing one magic, a metadata container, two block-record header forms, a
 * common record header with typed payloads, and two trailer forms. Most writers fill one
 * zero-initialized buffer at hard-coded offsets and send it with a single WriteAsync. Each reader
 * fills a buffer through FillBufferAsync, then checks whatever magic, version and size fields the
 * structure carries. Header, record and payload readers use the current position, while the
 * metadata container and trailer readers seek to an absolute offset and need a seekable stream.
 */
using System.Buffers.Binary;
using System.Text;

namespace RawCopy.Core.Imgcv2;

/// <summary>
/// Every member is static and no field is kept, so calls do not depend on each other. Multi-byte
/// integers go through the BinaryPrimitives little-endian methods, so the byte order on disk does
/// not depend on the host. Each writer and its matching reader repeat the same hard-coded offsets.
/// Moving or resizing a field means editing both sides, or files written before the change will not
/// read back.
/// </summary>
public static class Imgcv2Serializer
{
    /// <summary>
    /// Validation runs before the buffer is built, so a rejected header throws without writing a
    /// byte. The version pair and header size come from Imgcv2Constants rather than from the header
    /// value. That keeps every header written here acceptable to the exact checks in
    /// ReadFixedHeaderAsync. Bytes go to the stream's current position.
    /// </summary>
    public static async Task WriteFixedHeaderAsync(Stream stream, Imgcv2FixedHeader header, CancellationToken cancellationToken = default)
    {
        ValidateFixedHeader(header);
        // A new array is zero-filled, so any byte range that no field below covers is written as
        // zeros.
        var buffer = new byte[Imgcv2Constants.FixedHeaderSize];
        Imgcv2Constants.HeaderMagic.Span.CopyTo(buffer.AsSpan(0, 8));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(8, 2), Imgcv2Constants.FormatMajorVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(10, 2), Imgcv2Constants.FormatMinorVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12, 4), Imgcv2Constants.FixedHeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(16, 4), (uint)header.Flags);
        // ValidateFixedHeader has already rejected zero and negative block sizes, so this checked
        // cast only converts a positive int to uint, which always fits.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(20, 4), checked((uint)header.BlockSizeBytes));
        // The compression algorithm takes four bytes here, whereas the block record header stores
        // it in a single byte.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(24, 4), (uint)header.CompressionAlgorithm);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(28, 2), header.ZeroPrecheckBytes);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(30, 2), header.SampleSizeBytes);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(32, 2), header.SampleCompressedThresholdBytes);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(34, 2), header.CompressionFallbackThresholdPercent);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(36, 8), header.LogicalImageSizeBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(44, 8), header.LogicalBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(52, 8), header.SessionStartUnixMilliseconds);
        // ToByteArray gives the session identifier's 16 bytes in the runtime's Guid byte order,
        // and the reader rebuilds it with the matching Guid constructor.
        header.SessionId.ToByteArray().CopyTo(buffer, 60);
        // The four values from byte 76 to 107 are stored exactly as given: metadata offset and
        // length, first block record offset and footer trailer offset. Nothing here compares them
        // with each other or with the stream length, so the caller is responsible for their
        // consistency.
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(76, 8), header.HeaderMetadataOffset);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(84, 8), header.HeaderMetadataLength);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(92, 8), header.FirstBlockRecordOffset);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(100, 8), header.FooterTrailerOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(108, 4), header.SourceLogicalSectorSize);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(112, 4), header.TargetLogicalSectorSize);

        // The whole header goes out in one WriteAsync call, and the stream position is left just
        // after it.
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads exactly the fixed header size from the current position without seeking. Magic,
    /// version and header size are checked in that order, so data that is not imgcv2 at all reports
    /// a magic error before any version message. Both major and minor must equal the constants
    /// exactly. A header with the same magic but any other version pair throws
    /// InvalidDataException.
    /// </summary>
    public static async Task<Imgcv2FixedHeader> ReadFixedHeaderAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.FixedHeaderSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);

        ValidateMagic(buffer.AsSpan(0, 8), Imgcv2Constants.HeaderMagic.Span, "imgcv2 header");
        var major = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(8, 2));
        var minor = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(10, 2));
        if (major != Imgcv2Constants.FormatMajorVersion || minor != Imgcv2Constants.FormatMinorVersion)
        {
            throw new InvalidDataException($"Unsupported imgcv2 version {major}.{minor}.");
        }

        // A stored header size other than the constant fails even when the version matched, so a
        // differently sized layout is never parsed with these offsets.
        var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(12, 4));
        if (headerSize != Imgcv2Constants.FixedHeaderSize)
        {
            throw new InvalidDataException($"Unexpected imgcv2 fixed header size {headerSize}.");
        }

        // Beyond magic, version and size, the fields are returned unchecked: enum casts accept any
        // stored number, and ValidateFixedHeader is not applied. The checked cast on the block
        // size at offset 20 throws OverflowException for a stored value above int.MaxValue, such
        // as 0x80000000.
        return new Imgcv2FixedHeader(
            (Imgcv2HeaderFlags)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(16, 4)),
            checked((int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(20, 4))),
            (Imgcv2CompressionAlgorithm)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(24, 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(28, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(30, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(32, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(34, 2)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(36, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(44, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(52, 8)),
            new Guid(buffer.AsSpan(60, 16).ToArray()),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(76, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(84, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(92, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(100, 8)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(108, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(112, 4)));
    }

    /// <summary>
    /// Writes a metadata container at the current position in three passes. First comes a header
    /// with the section count, entry size and total size, then one fixed-size directory entry per
    /// section, then the payloads back to back in the same order. The returned container size
    /// equals the number of bytes this call wrote.
    /// </summary>
    public static async Task<long> WriteMetadataContainerAsync(Stream stream, Imgcv2MetadataContainer container, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(container);

        // A container whose Sections is null is rejected with ArgumentNullException naming the
        // container argument, before any byte is written.
        var sections = container.Sections ?? throw new ArgumentNullException(nameof(container));
        // Materializing the sequence once means the count, the size sum and both loops see the
        // same sections in the same order, even if Sections is lazily evaluated.
        var sectionList = sections.ToList();

        // Sizes are computed in long under checked arithmetic, so an overflow throws before
        // anything is written. Example: two sections with payloads of 10 and 30 bytes give a
        // directory of the header size plus two entry sizes, and a container size 40 bytes larger
        // than that.
        var directorySize = checked(Imgcv2Constants.MetadataContainerHeaderSize + sectionList.Count * (long)Imgcv2Constants.MetadataDirectoryEntrySize);
        var payloadSize = sectionList.Sum(section => (long)section.Payload.Length);
        var containerSize = checked(directorySize + payloadSize);

        var headerBuffer = new byte[Imgcv2Constants.MetadataContainerHeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(headerBuffer.AsSpan(0, 4), checked((uint)sectionList.Count));
        BinaryPrimitives.WriteUInt32LittleEndian(headerBuffer.AsSpan(4, 4), Imgcv2Constants.MetadataDirectoryEntrySize);
        // The total size is stored at offset 8, but ReadMetadataContainerAsync never reads this
        // field back.
        BinaryPrimitives.WriteInt64LittleEndian(headerBuffer.AsSpan(8, 8), containerSize);
        await stream.WriteAsync(headerBuffer, cancellationToken).ConfigureAwait(false);

        // Payload offsets are relative to the start of the container, not the stream. The first
        // payload starts right after the last directory entry. Continuing the example, the two
        // entries record that point and that point plus 10.
        var payloadOffset = Imgcv2Constants.MetadataContainerHeaderSize + sectionList.Count * Imgcv2Constants.MetadataDirectoryEntrySize;
        foreach (var section in sectionList)
        {
            var entryBuffer = new byte[Imgcv2Constants.MetadataDirectoryEntrySize];
            BinaryPrimitives.WriteUInt32LittleEndian(entryBuffer.AsSpan(0, 4), (uint)section.SectionType);
            BinaryPrimitives.WriteUInt16LittleEndian(entryBuffer.AsSpan(4, 2), section.SectionVersion);
            BinaryPrimitives.WriteUInt16LittleEndian(entryBuffer.AsSpan(6, 2), (ushort)section.Flags);
            // ReadMetadataContainerAsync seeks to its own offset argument plus this value, so the
            // container can sit anywhere in the stream.
            BinaryPrimitives.WriteInt64LittleEndian(entryBuffer.AsSpan(8, 8), payloadOffset);
            BinaryPrimitives.WriteInt64LittleEndian(entryBuffer.AsSpan(16, 8), section.Payload.Length);
            await stream.WriteAsync(entryBuffer, cancellationToken).ConfigureAwait(false);
            // Each recorded offset points at its own payload only because this loop advances by
            // each payload length in the same order the second loop writes them. Changing the
            // order of either loop alone breaks that match.
            payloadOffset += section.Payload.Length;
        }

        // Payloads are written in a second pass because the offsets computed above assume they
        // start right after the directory. A zero-length payload writes nothing but still has its
        // own entry.
        foreach (var section in sectionList)
        {
            await stream.WriteAsync(section.Payload, cancellationToken).ConfigureAwait(false);
        }

        return containerSize;
    }

    /// <summary>
    /// Seeks to the absolute offset of the container start and reads its header and all directory
    /// entries in sequence. It then seeks to each payload at offset plus the entry's relative
    /// payload offset, so payload order and any gaps between payloads are honored. The stream is
    /// left just after the last payload read, or right after the header when there are no sections.
    /// </summary>
    public static async Task<Imgcv2MetadataContainer> ReadMetadataContainerAsync(Stream stream, long offset, CancellationToken cancellationToken = default)
    {
        if (!stream.CanSeek)
        {
            throw new NotSupportedException("Metadata container reads require a seekable stream.");
        }

        stream.Seek(offset, SeekOrigin.Begin);

        var headerBuffer = new byte[Imgcv2Constants.MetadataContainerHeaderSize];
        await FillBufferAsync(stream, headerBuffer, cancellationToken).ConfigureAwait(false);

        // The stored count is unsigned. The checked conversion throws OverflowException for counts
        // above int.MaxValue instead of producing a negative list capacity.
        var sectionCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(headerBuffer.AsSpan(0, 4)));
        var entrySize = BinaryPrimitives.ReadUInt32LittleEndian(headerBuffer.AsSpan(4, 4));
        // Only the directory entry size is validated here. The section count is accepted as
        // stored, and the total size at offset 8 is ignored.
        if (entrySize != Imgcv2Constants.MetadataDirectoryEntrySize)
        {
            throw new InvalidDataException($"Unexpected imgcv2 metadata directory entry size {entrySize}.");
        }

        var directoryEntries = new List<Imgcv2MetadataDirectoryEntry>(sectionCount);
        for (var index = 0; index < sectionCount; index++)
        {
            var entryBuffer = new byte[Imgcv2Constants.MetadataDirectoryEntrySize];
            await FillBufferAsync(stream, entryBuffer, cancellationToken).ConfigureAwait(false);
            directoryEntries.Add(new Imgcv2MetadataDirectoryEntry(
                (Imgcv2SectionType)BinaryPrimitives.ReadUInt32LittleEndian(entryBuffer.AsSpan(0, 4)),
                BinaryPrimitives.ReadUInt16LittleEndian(entryBuffer.AsSpan(4, 2)),
                (Imgcv2SectionFlags)BinaryPrimitives.ReadUInt16LittleEndian(entryBuffer.AsSpan(6, 2)),
                BinaryPrimitives.ReadInt64LittleEndian(entryBuffer.AsSpan(8, 8)),
                BinaryPrimitives.ReadInt64LittleEndian(entryBuffer.AsSpan(16, 8))));
        }

        var sections = new List<Imgcv2MetadataSection>(sectionCount);
        foreach (var entry in directoryEntries)
        {
            // Seeking per entry, rather than reading straight on, lets the entries name payloads
            // in any order. A stored length above int.MaxValue makes the checked conversion on the
            // next line throw OverflowException before any allocation.
            stream.Seek(offset + entry.PayloadOffset, SeekOrigin.Begin);
            var payload = new byte[checked((int)entry.PayloadLength)];
            await FillBufferAsync(stream, payload, cancellationToken).ConfigureAwait(false);
            sections.Add(new Imgcv2MetadataSection(entry.SectionType, entry.SectionVersion, entry.Flags, payload));
        }

        return new Imgcv2MetadataContainer(sections);
    }

    /// <summary>
    /// Runs ValidateBlockRecordHeader first, so an inconsistent header throws InvalidDataException
    /// without writing. This record form packs encoding and compression into one byte each and the
    /// block index into 32 bits, unlike the resumable payload header.
    /// </summary>
    public static async Task WriteBlockRecordHeaderAsync(Stream stream, Imgcv2BlockRecordHeader header, CancellationToken cancellationToken = default)
    {
        ValidateBlockRecordHeader(header);
        var buffer = new byte[Imgcv2Constants.BlockRecordHeaderSize];
        Imgcv2Constants.BlockRecordMagic.Span.CopyTo(buffer.AsSpan(0, 4));
        buffer[4] = (byte)header.EncodingType;
        // The checked cast throws OverflowException for a compression value above 255 instead of
        // truncating it to one byte. The encoding cast on the line before is unchecked.
        buffer[5] = checked((byte)header.CompressionAlgorithm);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(6, 2), (ushort)header.Flags);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(8, 4), header.LogicalBlockIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12, 4), header.RawLogicalBlockSizeBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(16, 4), header.StoredPayloadSizeBytes);
        // The CRC is stored as supplied; nothing in this method computes or verifies it.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(20, 4), header.PayloadCrc32);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one block record header from the current position and checks only its magic.
    /// ValidateBlockRecordHeader is not applied on this side, so a header whose encoding and
    /// compression disagree is returned as stored.
    /// </summary>
    public static async Task<Imgcv2BlockRecordHeader> ReadBlockRecordHeaderAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.BlockRecordHeaderSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);
        ValidateMagic(buffer.AsSpan(0, 4), Imgcv2Constants.BlockRecordMagic.Span, "imgcv2 block record");

        return new Imgcv2BlockRecordHeader(
            (Imgcv2BlockEncodingType)buffer[4],
            (Imgcv2CompressionAlgorithm)buffer[5],
            (Imgcv2BlockRecordFlags)BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(6, 2)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(8, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(12, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(16, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(20, 4)));
    }

    /// <summary>
    /// The trailer is framed by a start magic at offset 0 and an end magic at offset 104. As in the
    /// fixed header, the version pair and size come from the constants. The counters are written as
    /// given, with no check that the per-encoding counts add up to the total.
    /// </summary>
    public static async Task WriteFooterTrailerAsync(Stream stream, Imgcv2FooterTrailer trailer, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.FooterTrailerSize];
        Imgcv2Constants.FooterMagic.Span.CopyTo(buffer.AsSpan(0, 8));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(8, 2), Imgcv2Constants.FormatMajorVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(10, 2), Imgcv2Constants.FormatMinorVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12, 4), Imgcv2Constants.FooterTrailerSize);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(16, 4), (uint)trailer.FinalStatus);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(20, 4), (uint)trailer.Flags);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(24, 8), trailer.SessionStopUnixMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(32, 8), trailer.ElapsedMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(40, 8), trailer.AverageBytesPerSecond);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(48, 8), trailer.FooterMetadataOffset);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(56, 8), trailer.FooterMetadataLength);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(64, 8), trailer.TotalBlockRecordCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(72, 8), trailer.ZeroBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(80, 8), trailer.FillFFBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(88, 8), trailer.RawBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(96, 8), trailer.Lz4BlockCount);
        Imgcv2Constants.FooterEndMagic.Span.CopyTo(buffer.AsSpan(104, 8));

        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Seeks to the given absolute offset and checks both magics before the size field. An
    /// overwritten end marker therefore fails even when the start magic is intact. Unlike
    /// ReadFixedHeaderAsync, this reader does not compare the stored version pair.
    /// </summary>
    public static async Task<Imgcv2FooterTrailer> ReadFooterTrailerAsync(Stream stream, long offset, CancellationToken cancellationToken = default)
    {
        if (!stream.CanSeek)
        {
            throw new NotSupportedException("Footer trailer reads require a seekable stream.");
        }

        stream.Seek(offset, SeekOrigin.Begin);
        var buffer = new byte[Imgcv2Constants.FooterTrailerSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);
        ValidateMagic(buffer.AsSpan(0, 8), Imgcv2Constants.FooterMagic.Span, "imgcv2 footer");
        ValidateMagic(buffer.AsSpan(104, 8), Imgcv2Constants.FooterEndMagic.Span, "imgcv2 footer end marker");

        var size = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(12, 4));
        if (size != Imgcv2Constants.FooterTrailerSize)
        {
            throw new InvalidDataException($"Unexpected imgcv2 footer trailer size {size}.");
        }

        return new Imgcv2FooterTrailer(
            (Imgcv2FinalStatus)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(16, 4)),
            (Imgcv2FooterFlags)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(20, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(24, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(32, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(40, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(48, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(56, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(64, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(72, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(80, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(88, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(96, 8)));
    }

    /// <summary>
    /// Stores the JSON text as encoded bytes with no flags. The text is not parsed, so only null,
    /// empty or whitespace-only strings are rejected: ArgumentNullException for null,
    /// ArgumentException otherwise.
    /// </summary>
    public static Imgcv2MetadataSection CreateJsonSection(Imgcv2SectionType sectionType, string json, ushort sectionVersion = 1)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        return new Imgcv2MetadataSection(sectionType, sectionVersion, Imgcv2SectionFlags.None, Imgcv2Constants.TextEncoding.GetBytes(json));
    }

    /// <summary>
    /// Unlike CreateJsonSection, only null is rejected here, so an empty string produces a section
    /// with a zero-length payload.
    /// </summary>
    public static Imgcv2MetadataSection CreateTextSection(Imgcv2SectionType sectionType, string text, ushort sectionVersion = 1)
    {
        ArgumentNullException.ThrowIfNull(text);
        return new Imgcv2MetadataSection(sectionType, sectionVersion, Imgcv2SectionFlags.None, Imgcv2Constants.TextEncoding.GetBytes(text));
    }

    /// <summary>
    /// Writes the resumable header form, which starts with the same magic as the fixed header but
    /// differs in version, size and layout. Its validation rules match those of the fixed header
    /// and run before any byte is written.
    /// </summary>
    public static async Task WriteResumableFixedHeaderAsync(Stream stream, Imgcv2ResumableFixedHeader header, CancellationToken cancellationToken = default)
    {
        ValidateResumableFixedHeader(header);
        // A zero major version means unset and becomes the resumable constant. The minor is
        // replaced only when both are zero. For example, (0,0) writes the constant pair, (0,3)
        // writes the constant major with minor 3, and (2,0) writes 2.0 unchanged.
        var formatMajor = header.FormatMajorVersion == 0 ? Imgcv2Constants.ResumableFormatMajorVersion : header.FormatMajorVersion;
        var formatMinor = header.FormatMinorVersion == 0 && header.FormatMajorVersion == 0
            ? Imgcv2Constants.ResumableFormatMinorVersion
            : header.FormatMinorVersion;
        var buffer = new byte[Imgcv2Constants.ResumableFixedHeaderSize];
        Imgcv2Constants.HeaderMagic.Span.CopyTo(buffer.AsSpan(0, 8));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(8, 2), formatMajor);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(10, 2), formatMinor);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12, 4), Imgcv2Constants.ResumableFixedHeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(16, 4), (uint)header.Flags);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(20, 4), (uint)header.CurrentState);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(24, 4), checked((uint)header.BlockSizeBytes));
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(28, 4), (uint)header.CompressionAlgorithm);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(32, 2), header.ZeroPrecheckBytes);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(34, 2), header.SampleSizeBytes);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(36, 2), header.SampleCompressedThresholdBytes);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(38, 2), header.CompressionFallbackThresholdPercent);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(40, 8), header.LogicalImageSizeBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(48, 8), header.LogicalBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(56, 8), header.SessionStartUnixMilliseconds);
        // The session identifier occupies bytes 64 to 79, in the same Guid byte order as the fixed
        // header. The acquisition identifier further down uses bytes 176 to 191.
        header.SessionId.ToByteArray().CopyTo(buffer, 64);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(80, 8), header.HeaderMetadataOffset);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(88, 8), header.HeaderMetadataLength);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(96, 8), header.FirstAppendRecordOffset);
        // The latest-position fields from byte 104 through 151, ending with the completion footer
        // offset, are stored exactly as given, with no cross-check between them.
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(104, 8), header.LatestCheckpointRecordOffset);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(112, 8), header.LatestCommittedSourceOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(120, 8), header.LatestCommittedTargetLogicalOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(128, 8), header.LatestCommittedLogicalBlockIndex);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(136, 8), header.LatestCommittedFileAppendOffset);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(144, 8), header.CompletionFooterTrailerOffset);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(152, 4), header.SourceLogicalSectorSize);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(156, 4), header.TargetLogicalSectorSize);
        // The source and target start offsets at 160 and 168 follow the two sector sizes, and none
        // of them is checked against those sizes here.
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(160, 8), header.SourceStartOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(168, 8), header.TargetStartOffsetBytes);
        header.AcquisitionId.ToByteArray().CopyTo(buffer, 176);
        // The offset and revision of the latest job context record close the layout at bytes 192
        // to 207.
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(192, 8), header.LatestJobContextRecordOffset);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(200, 8), header.LatestJobContextRevision);

        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the resumable header from the current position. Two major versions are accepted,
    /// ResumableFormatMajorVersion and LegacyDraftFormatMajorVersion. The minor version is never
    /// checked and only appears in the error message. The header size must equal the resumable
    /// constant exactly.
    /// </summary>
    public static async Task<Imgcv2ResumableFixedHeader> ReadResumableFixedHeaderAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.ResumableFixedHeaderSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);
        ValidateMagic(buffer.AsSpan(0, 8), Imgcv2Constants.HeaderMagic.Span, "imgcv2 header");

        var major = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(8, 2));
        var minor = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(10, 2));
        if (major != Imgcv2Constants.ResumableFormatMajorVersion && major != Imgcv2Constants.LegacyDraftFormatMajorVersion)
        {
            throw new InvalidDataException($"Unsupported imgcv2 major version {major}.{minor}.");
        }

        var headerSize = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(12, 4));
        if (headerSize != Imgcv2Constants.ResumableFixedHeaderSize)
        {
            throw new InvalidDataException($"Unexpected resumable imgcv2 fixed header size {headerSize}.");
        }

        // Enum casts accept any stored number. The block size at offset 24 goes through a checked
        // conversion that throws OverflowException above int.MaxValue.
        return new Imgcv2ResumableFixedHeader(
            (Imgcv2HeaderFlags)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(16, 4)),
            (Imgcv2ContainerState)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(20, 4)),
            checked((int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(24, 4))),
            (Imgcv2CompressionAlgorithm)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(28, 4)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(32, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(34, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(36, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(38, 2)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(40, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(48, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(56, 8)),
            new Guid(buffer.AsSpan(64, 16).ToArray()),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(80, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(88, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(96, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(104, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(112, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(120, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(128, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(136, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(144, 8)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(152, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(156, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(160, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(168, 8)),
            new Guid(buffer.AsSpan(176, 16).ToArray()),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(192, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(200, 8)))
        {
            // Copying the stored version pair into the result makes the writer's
            // zero-means-default rule keep a nonzero stored major when the same header is written
            // back, instead of switching to the current constants.
            FormatMajorVersion = major,
            FormatMinorVersion = minor
        };
    }

    /// <summary>
    /// Writes the fixed common record header at the current position with no validation.
    /// HeaderSize, TotalRecordSize and the sequence number are stored as supplied, so the caller
    /// must compute them to match the payload it writes next.
    /// </summary>
    public static async Task WriteCommonRecordHeaderAsync(Stream stream, Imgcv2CommonRecordHeader header, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.CommonRecordHeaderSize];
        Imgcv2Constants.CommonRecordMagic.Span.CopyTo(buffer.AsSpan(0, 4));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(4, 2), (ushort)header.RecordType);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(6, 2), header.RecordVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(8, 4), header.RecordFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12, 4), header.HeaderSize);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(16, 8), header.TotalRecordSize);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(24, 8), header.RecordSequenceNumber);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Only the magic is checked. The record type is cast without range checking, and HeaderSize
    /// and TotalRecordSize are returned as stored. A caller that derives a payload length from them
    /// has to check them itself.
    /// </summary>
    public static async Task<Imgcv2CommonRecordHeader> ReadCommonRecordHeaderAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.CommonRecordHeaderSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);
        ValidateMagic(buffer.AsSpan(0, 4), Imgcv2Constants.CommonRecordMagic.Span, "imgcv2 record");

        return new Imgcv2CommonRecordHeader(
            (Imgcv2RecordType)BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(4, 2)),
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(6, 2)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(8, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(12, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(16, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(24, 8)));
    }

    /// <summary>
    /// Unlike the block record header, this form carries no magic. Encoding and compression take
    /// four bytes each, and the logical block index and source offset are 64-bit values. Nothing is
    /// validated, so no encoding and compression pairing rule applies on this path.
    /// </summary>
    public static async Task WriteResumableBlockRecordPayloadHeaderAsync(Stream stream, Imgcv2ResumableBlockRecordHeader header, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.ResumableBlockRecordPayloadHeaderSize];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(0, 4), (uint)header.EncodingType);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(4, 4), (uint)header.CompressionAlgorithm);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(8, 8), header.LogicalBlockIndex);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(16, 8), header.SourceOffsetBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(24, 4), header.RawLogicalBlockSizeBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(28, 4), header.StoredPayloadSizeBytes);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// With no magic to check, this reader relies entirely on the stream position. If the caller is
    /// misaligned, whatever bytes are there come back as a header without error.
    /// </summary>
    public static async Task<Imgcv2ResumableBlockRecordHeader> ReadResumableBlockRecordPayloadHeaderAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.ResumableBlockRecordPayloadHeaderSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);

        return new Imgcv2ResumableBlockRecordHeader(
            (Imgcv2BlockEncodingType)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(0, 4)),
            (Imgcv2CompressionAlgorithm)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(8, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(16, 8)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(24, 4)),
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(28, 4)));
    }

    /// <summary>
    /// Writes a fixed-size checkpoint payload at the current position with no validation.
    /// </summary>
    public static async Task WriteCheckpointRecordAsync(Stream stream, Imgcv2CheckpointRecord record, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.CheckpointRecordPayloadSize];
        record.SessionId.ToByteArray().CopyTo(buffer, 0);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(16, 8), record.TimestampUnixMilliseconds);
        // The state takes bytes 24 to 27. Bytes 28 to 31 stay zero from the allocation, and the
        // next field starts at 32. The reader skips the same four bytes, so the gap must stay on
        // both sides.
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(24, 4), (uint)record.ContainerState);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(32, 8), record.NextLogicalBlockIndex);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(40, 8), record.CommittedSourceOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(48, 8), record.CommittedTargetLogicalOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(56, 8), record.NextAppendFileOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(64, 8), record.ActiveCopyElapsedMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(72, 8), record.PausedElapsedMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(80, 8), record.BytesCommitted);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the checkpoint payload from the current position. The state is cast without range
    /// checks, and bytes 28 to 31 are ignored.
    /// </summary>
    public static async Task<Imgcv2CheckpointRecord> ReadCheckpointRecordAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.CheckpointRecordPayloadSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);
        return new Imgcv2CheckpointRecord(
            new Guid(buffer.AsSpan(0, 16).ToArray()),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(16, 8)),
            (Imgcv2ContainerState)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(24, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(32, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(40, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(48, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(56, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(64, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(72, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(80, 8)));
    }

    /// <summary>
    /// Writes a fixed-size session event payload. Unlike the checkpoint, its fields are packed with
    /// no gap: the event type and the state after the event fill bytes 24 to 31.
    /// </summary>
    public static async Task WriteSessionEventRecordAsync(Stream stream, Imgcv2SessionEventRecord record, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.SessionEventRecordPayloadSize];
        record.SessionId.ToByteArray().CopyTo(buffer, 0);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(16, 8), record.TimestampUnixMilliseconds);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(24, 4), (uint)record.EventType);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(28, 4), (uint)record.StateAfterEvent);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(32, 8), record.SourceOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(40, 8), record.TargetLogicalOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(48, 8), record.ActiveElapsedMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(56, 8), record.PausedElapsedMilliseconds);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the same layout back from the current position, with no validation of the event type
    /// or state values.
    /// </summary>
    public static async Task<Imgcv2SessionEventRecord> ReadSessionEventRecordAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.SessionEventRecordPayloadSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);
        return new Imgcv2SessionEventRecord(
            new Guid(buffer.AsSpan(0, 16).ToArray()),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(16, 8)),
            (Imgcv2SessionEventType)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(24, 4)),
            (Imgcv2ContainerState)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(28, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(32, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(40, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(48, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(56, 8)));
    }

    /// <summary>
    /// The log text is written as encoded bytes with no length prefix or terminator. The reader
    /// cannot find its end on its own and must be given the payload length.
    /// </summary>
    public static async Task WriteLogChunkRecordAsync(Stream stream, Imgcv2LogChunkRecord record, CancellationToken cancellationToken = default)
    {
        var bytes = Imgcv2Constants.TextEncoding.GetBytes(record.Text);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The supplied length must fit in int, or the checked conversion throws OverflowException. A
    /// length of zero reads nothing and yields an empty string. If the stream ends before the
    /// length is reached, EndOfStreamException is thrown.
    /// </summary>
    public static async Task<Imgcv2LogChunkRecord> ReadLogChunkRecordAsync(Stream stream, long payloadLength, CancellationToken cancellationToken = default)
    {
        var payload = new byte[checked((int)payloadLength)];
        await FillBufferAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        return new Imgcv2LogChunkRecord(Imgcv2Constants.TextEncoding.GetString(payload));
    }

    /// <summary>
    /// Writes a fixed-size prefix followed by three variable-length strings, in the order current
    /// tag, previous tag, current notes. The prefix stores each string's length in encoded bytes,
    /// not characters, which is what lets the reader split the tail.
    /// </summary>
    public static async Task WriteJobContextRecordAsync(Stream stream, Imgcv2JobContextRecord record, CancellationToken cancellationToken = default)
    {
        // Null strings are encoded as empty, so a null value and an empty value both read back as
        // an empty string.
        var currentTagBytes = Imgcv2Constants.TextEncoding.GetBytes(record.CurrentTag ?? string.Empty);
        var previousTagBytes = Imgcv2Constants.TextEncoding.GetBytes(record.PreviousTag ?? string.Empty);
        var currentNotesBytes = Imgcv2Constants.TextEncoding.GetBytes(record.CurrentNotes ?? string.Empty);
        var headerBuffer = new byte[Imgcv2Constants.JobContextRecordPrefixSize];
        record.SessionId.ToByteArray().CopyTo(headerBuffer, 0);
        BinaryPrimitives.WriteInt64LittleEndian(headerBuffer.AsSpan(16, 8), record.TimestampUnixMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(headerBuffer.AsSpan(24, 8), record.PreviousJobContextRecordOffset);
        BinaryPrimitives.WriteInt64LittleEndian(headerBuffer.AsSpan(32, 8), record.RevisionNumber);
        BinaryPrimitives.WriteUInt32LittleEndian(headerBuffer.AsSpan(40, 4), (uint)record.ChangeFlags);
        BinaryPrimitives.WriteUInt32LittleEndian(headerBuffer.AsSpan(44, 4), (uint)record.ContainerState);
        BinaryPrimitives.WriteInt64LittleEndian(headerBuffer.AsSpan(48, 8), record.SourceOffsetBytes);
        BinaryPrimitives.WriteInt64LittleEndian(headerBuffer.AsSpan(56, 8), record.TargetLogicalOffsetBytes);
        // Example: a current tag encoding to 2 bytes, no previous tag and notes encoding to 5
        // bytes store lengths 2, 0 and 5. The whole payload is then the prefix size plus 7 bytes.
        BinaryPrimitives.WriteUInt32LittleEndian(headerBuffer.AsSpan(64, 4), checked((uint)currentTagBytes.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(headerBuffer.AsSpan(68, 4), checked((uint)previousTagBytes.Length));
        BinaryPrimitives.WriteUInt32LittleEndian(headerBuffer.AsSpan(72, 4), checked((uint)currentNotesBytes.Length));

        await stream.WriteAsync(headerBuffer, cancellationToken).ConfigureAwait(false);
        // Empty strings are skipped, so nothing is written for them. Their zero length in the
        // prefix tells the reader to skip them too.
        if (currentTagBytes.Length > 0)
        {
            await stream.WriteAsync(currentTagBytes, cancellationToken).ConfigureAwait(false);
        }
        if (previousTagBytes.Length > 0)
        {
            await stream.WriteAsync(previousTagBytes, cancellationToken).ConfigureAwait(false);
        }
        if (currentNotesBytes.Length > 0)
        {
            await stream.WriteAsync(currentNotesBytes, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// payloadLength comes from the caller, and the method checks it against the lengths recorded
    /// in the prefix before reading any string bytes.
    /// </summary>
    public static async Task<Imgcv2JobContextRecord> ReadJobContextRecordAsync(Stream stream, long payloadLength, CancellationToken cancellationToken = default)
    {
        // This check runs before the prefix is read, so a length too small for even the prefix
        // fails without consuming stream bytes.
        if (payloadLength < Imgcv2Constants.JobContextRecordPrefixSize)
        {
            throw new InvalidDataException("imgcv2 job-context payload is too small.");
        }

        var prefix = new byte[Imgcv2Constants.JobContextRecordPrefixSize];
        await FillBufferAsync(stream, prefix, cancellationToken).ConfigureAwait(false);

        var currentTagLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(64, 4)));
        var previousTagLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(68, 4)));
        var currentNotesLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(72, 4)));
        // The payload length must match exactly. Continuing the earlier example, lengths 2, 0 and
        // 5 require payloadLength to equal the prefix size plus 7. Any other value throws
        // InvalidDataException, after the prefix has already been consumed from the stream.
        var expectedPayloadLength = Imgcv2Constants.JobContextRecordPrefixSize + currentTagLength + previousTagLength + currentNotesLength;
        if (payloadLength != expectedPayloadLength)
        {
            throw new InvalidDataException("imgcv2 job-context payload size mismatch.");
        }

        // Strings are read in the same order the writer emitted them; reordering these calls would
        // assign bytes to the wrong fields. A zero length returns an empty string without reading.
        var currentTag = await ReadUtf8Async(stream, currentTagLength, cancellationToken).ConfigureAwait(false);
        var previousTag = await ReadUtf8Async(stream, previousTagLength, cancellationToken).ConfigureAwait(false);
        var currentNotes = await ReadUtf8Async(stream, currentNotesLength, cancellationToken).ConfigureAwait(false);

        return new Imgcv2JobContextRecord(
            new Guid(prefix.AsSpan(0, 16).ToArray()),
            BinaryPrimitives.ReadInt64LittleEndian(prefix.AsSpan(16, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(prefix.AsSpan(24, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(prefix.AsSpan(32, 8)),
            (Imgcv2JobContextChangeFlags)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(40, 4)),
            (Imgcv2ContainerState)BinaryPrimitives.ReadUInt32LittleEndian(prefix.AsSpan(44, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(prefix.AsSpan(48, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(prefix.AsSpan(56, 8)),
            currentTag,
            previousTag,
            currentNotes);
    }

    /// <summary>
    /// Writes the completion trailer with a start magic at 0, an end magic at 128, and the version
    /// pair and size from the resumable constants. Wall-clock, active and paused times are recorded
    /// separately, plus average and effective rates, all stored as supplied.
    /// </summary>
    public static async Task WriteCompletionFooterTrailerAsync(Stream stream, Imgcv2CompletionFooterTrailer trailer, CancellationToken cancellationToken = default)
    {
        var buffer = new byte[Imgcv2Constants.CompletionFooterTrailerSize];
        Imgcv2Constants.CompletionFooterMagic.Span.CopyTo(buffer.AsSpan(0, 8));
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(8, 2), Imgcv2Constants.ResumableFormatMajorVersion);
        BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(10, 2), Imgcv2Constants.ResumableFormatMinorVersion);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(12, 4), Imgcv2Constants.CompletionFooterTrailerSize);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(16, 4), (uint)trailer.FinalState);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(20, 4), (uint)trailer.Flags);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(24, 8), trailer.SessionStopUnixMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(32, 8), trailer.WallClockElapsedMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(40, 8), trailer.ActiveCopyElapsedMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(48, 8), trailer.PausedElapsedMilliseconds);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(56, 8), trailer.AverageBytesPerSecond);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(64, 8), trailer.EffectiveBytesPerSecond);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(72, 8), trailer.FooterMetadataOffset);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(80, 8), trailer.FooterMetadataLength);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(88, 8), trailer.TotalCommittedBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(96, 8), trailer.ZeroBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(104, 8), trailer.FillFFBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(112, 8), trailer.RawBlockCount);
        BinaryPrimitives.WriteInt64LittleEndian(buffer.AsSpan(120, 8), trailer.Lz4BlockCount);
        Imgcv2Constants.CompletionFooterEndMagic.Span.CopyTo(buffer.AsSpan(128, 8));

        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Seeks to the given absolute offset, then checks both magics and the size. Like the other
    /// trailer reader, it ignores the stored version pair, and the state and flags are cast without
    /// range checks.
    /// </summary>
    public static async Task<Imgcv2CompletionFooterTrailer> ReadCompletionFooterTrailerAsync(Stream stream, long offset, CancellationToken cancellationToken = default)
    {
        if (!stream.CanSeek)
        {
            throw new NotSupportedException("Completion footer reads require a seekable stream.");
        }

        stream.Seek(offset, SeekOrigin.Begin);
        var buffer = new byte[Imgcv2Constants.CompletionFooterTrailerSize];
        await FillBufferAsync(stream, buffer, cancellationToken).ConfigureAwait(false);
        ValidateMagic(buffer.AsSpan(0, 8), Imgcv2Constants.CompletionFooterMagic.Span, "imgcv2 completion footer");
        ValidateMagic(buffer.AsSpan(128, 8), Imgcv2Constants.CompletionFooterEndMagic.Span, "imgcv2 completion footer end marker");

        var size = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(12, 4));
        if (size != Imgcv2Constants.CompletionFooterTrailerSize)
        {
            throw new InvalidDataException($"Unexpected imgcv2 completion footer trailer size {size}.");
        }

        return new Imgcv2CompletionFooterTrailer(
            (Imgcv2ContainerState)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(16, 4)),
            (Imgcv2FooterFlags)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(20, 4)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(24, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(32, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(40, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(48, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(56, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(64, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(72, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(80, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(88, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(96, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(104, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(112, 8)),
            BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(120, 8)));
    }

    /// <summary>
    /// The fixed header writer requires a positive block size, Lz4 as the only accepted compression
    /// algorithm, and nonzero zero-precheck and sample sizes. Range problems throw
    /// ArgumentOutOfRangeException; an unsupported algorithm throws NotSupportedException. The
    /// sample threshold and fallback percent fields are not checked.
    /// </summary>
    private static void ValidateFixedHeader(Imgcv2FixedHeader header)
    {
        if (header.BlockSizeBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(header), "Block size must be positive.");
        }

        if (header.CompressionAlgorithm != Imgcv2CompressionAlgorithm.Lz4)
        {
            throw new NotSupportedException($"Unsupported imgcv2 compression algorithm '{header.CompressionAlgorithm}'.");
        }

        // Both fields are ushort, so the <= 0 test can only catch zero.
        if (header.ZeroPrecheckBytes <= 0 || header.SampleSizeBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(header), "Sampling sizes must be positive.");
        }
    }

    /// <summary>
    /// Applies the same three rules as ValidateFixedHeader to the resumable header; only the
    /// algorithm error message differs.
    /// </summary>
    private static void ValidateResumableFixedHeader(Imgcv2ResumableFixedHeader header)
    {
        if (header.BlockSizeBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(header), "Block size must be positive.");
        }

        if (header.CompressionAlgorithm != Imgcv2CompressionAlgorithm.Lz4)
        {
            throw new NotSupportedException($"Unsupported resumable imgcv2 compression algorithm '{header.CompressionAlgorithm}'.");
        }

        if (header.ZeroPrecheckBytes <= 0 || header.SampleSizeBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(header), "Sampling sizes must be positive.");
        }
    }

    /// <summary>
    /// Enforces pairing rules between encoding type and compression algorithm. Zero and FillFF must
    /// store no payload bytes and declare None. Raw must declare None but may store any payload
    /// size. Lz4 must declare Lz4, with no limit on its stored size. Encoding types outside these
    /// four pass unchecked, and failures throw InvalidDataException.
    /// </summary>
    private static void ValidateBlockRecordHeader(Imgcv2BlockRecordHeader header)
    {
        if ((header.EncodingType == Imgcv2BlockEncodingType.Zero) && header.StoredPayloadSizeBytes != 0)
        {
            throw new InvalidDataException("Zero block records must not store payload bytes.");
        }

        if (header.EncodingType == Imgcv2BlockEncodingType.Zero && header.CompressionAlgorithm != Imgcv2CompressionAlgorithm.None)
        {
            throw new InvalidDataException("Zero block records must not declare a compression algorithm.");
        }

        if (header.EncodingType == Imgcv2BlockEncodingType.FillFF && header.StoredPayloadSizeBytes != 0)
        {
            throw new InvalidDataException("FillFF block records must not store payload bytes.");
        }

        if (header.EncodingType == Imgcv2BlockEncodingType.Raw && header.CompressionAlgorithm != Imgcv2CompressionAlgorithm.None)
        {
            throw new InvalidDataException("Raw block records must not declare a compression algorithm.");
        }

        if (header.EncodingType == Imgcv2BlockEncodingType.FillFF && header.CompressionAlgorithm != Imgcv2CompressionAlgorithm.None)
        {
            throw new InvalidDataException("FillFF block records must not declare a compression algorithm.");
        }

        if (header.EncodingType == Imgcv2BlockEncodingType.Lz4 && header.CompressionAlgorithm != Imgcv2CompressionAlgorithm.Lz4)
        {
            throw new InvalidDataException("Lz4 block records must declare the Lz4 compression algorithm.");
        }
    }

    /// <summary>
    /// Reads until the buffer is full, because ReadAsync may return fewer bytes than requested.
    /// Example: for a 24-byte buffer, reads of 10 and then 14 bytes complete it in two calls. An
    /// empty buffer returns immediately without reading.
    /// </summary>
    private static async Task FillBufferAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var totalRead = 0;
        while (totalRead < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(totalRead), cancellationToken).ConfigureAwait(false);
            // A zero result means the stream has ended. Throwing here instead of looping prevents
            // an endless loop, and the partly filled buffer is abandoned with
            // EndOfStreamException.
            if (read <= 0)
            {
                throw new EndOfStreamException("Unexpected end of stream.");
            }

            totalRead += read;
        }
    }

    /// <summary>
    /// Decodes exactly length bytes with Imgcv2Constants.TextEncoding. The zero case returns early,
    /// so no buffer is allocated and no read is attempted.
    /// </summary>
    private static async Task<string> ReadUtf8Async(Stream stream, int length, CancellationToken cancellationToken)
    {
        if (length == 0)
        {
            return string.Empty;
        }

        var payload = new byte[length];
        await FillBufferAsync(stream, payload, cancellationToken).ConfigureAwait(false);
        return Imgcv2Constants.TextEncoding.GetString(payload);
    }

    /// <summary>
    /// SequenceEqual compares lengths as well as contents, so a span of the wrong length also
    /// fails. The message names the structure the caller passed in, such as the header or a footer
    /// end marker.
    /// </summary>
    private static void ValidateMagic(ReadOnlySpan<byte> actual, ReadOnlySpan<byte> expected, string name)
    {
        if (!actual.SequenceEqual(expected))
        {
            throw new InvalidDataException($"Invalid {name} magic.");
        }
    }
}
