/*
 * Writes a test disk image of exactly the requested size, one 1 MiB chunk at a time, filling each
 * chunk according to the chosen layout. For a given size, layout and seed the content is
 * deterministic. Random is seeded once and consumed in chunk order, patterns depend on the chunk
 * index and seed, and sector text depends on the absolute sector number. Because the single Random
 * instance is shared across chunks, random bytes in a chunk depend on how many random chunks came
 * before it.
 */
namespace RawCopy.App;

internal static class TestImageGenerator
{
    /// <summary>
    /// This is both the I/O buffer size and the chunk unit that the pattern and mixed layouts key
    /// on through chunkIndex.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    private const int SectorSize = 512;

    public static async Task CreateAsync(string path, long sizeBytes, CliTestImageLayout layout, int seed, CancellationToken cancellationToken)
    {
        // A size of zero skips the write loop and leaves an empty file, while negative sizes are
        // rejected.
        if (sizeBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sizeBytes));
        }

        // The path is made absolute first, so a relative path still yields its parent directory. A
        // root path has no parent, so nothing is created.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, FileOptions.SequentialScan);
        // An uninitialized buffer is enough because every FillBuffer branch overwrites each byte
        // of the slice that gets written.
        var buffer = GC.AllocateUninitializedArray<byte>(BufferSize);
        var random = new Random(seed);
        long chunkIndex = 0;
        long written = 0;
        while (written < sizeBytes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the last chunk can be short. For example, 2.5 MiB is written as chunks of 1
            // MiB, 1 MiB and 0.5 MiB.
            var length = (int)Math.Min(buffer.Length, sizeBytes - written);
            FillBuffer(buffer.AsSpan(0, length), layout, chunkIndex, written, random, seed);
            await output.WriteAsync(buffer.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
            written += length;
            chunkIndex++;
        }

        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static void FillBuffer(Span<byte> buffer, CliTestImageLayout layout, long chunkIndex, long absoluteOffsetBytes, Random random, int seed)
    {
        switch (layout)
        {
            case CliTestImageLayout.Zero:
                buffer.Clear();
                break;

            case CliTestImageLayout.Ff:
                buffer.Fill(0xFF);
                break;

            case CliTestImageLayout.Random:
                random.NextBytes(buffer);
                break;

            case CliTestImageLayout.Patterned:
                FillPattern(buffer, chunkIndex, seed);
                break;

            case CliTestImageLayout.SectorText:
                FillSectorText(buffer, absoluteOffsetBytes, seed);
                break;

            case CliTestImageLayout.Mixed:
            // Any layout value not listed above also produces the mixed layout.
            default:
                FillMixed(buffer, chunkIndex, random, seed);
                break;
        }
    }

    private static void FillSectorText(Span<byte> buffer, long absoluteOffsetBytes, int seed)
    {
        // Offsets passed here are multiples of 1 MiB, which is itself a multiple of 512, so the
        // division is exact. For example, offset 1048576 starts at sector 2048.
        var firstSector = absoluteOffsetBytes / SectorSize;
        var fullSectors = buffer.Length / SectorSize;
        for (var i = 0; i < fullSectors; i++)
        {
            FillSector(buffer.Slice(i * SectorSize, SectorSize), firstSector + i, seed);
        }

        // When the size is not a multiple of 512, the last sector is built whole on the stack and
        // only its first tail bytes are copied. The truncated sector therefore matches the start
        // of the full one.
        var tail = buffer.Length % SectorSize;
        if (tail > 0)
        {
            Span<byte> sector = stackalloc byte[SectorSize];
            FillSector(sector, firstSector + fullSectors, seed);
            sector[..tail].CopyTo(buffer[(fullSectors * SectorSize)..]);
        }
    }

    private static void FillSector(Span<byte> sector, long sectorIndex, int seed)
    {
        sector.Fill((byte)' ');
        // With a non-negative seed and values within the field widths, the header is a fixed 60
        // bytes. The remaining 452 bytes of each sector come from the loop below.
        var text = $"SECTOR {sectorIndex:D12} OFFSET {sectorIndex * SectorSize:D16} SEED {seed:D10} ";
        var bytes = System.Text.Encoding.ASCII.GetBytes(text);
        bytes.AsSpan(0, Math.Min(bytes.Length, sector.Length)).CopyTo(sector);
        // The generator state depends only on the seed and the sector index, so any sector can be
        // regenerated on its own. Each step is an xorshift with shifts 13, 7 and 17.
        var value = unchecked((ulong)seed << 32 ^ (ulong)sectorIndex ^ 0x9E3779B97F4A7C15UL);
        for (var i = bytes.Length; i < sector.Length; i++)
        {
            value ^= value << 13;
            value ^= value >> 7;
            value ^= value << 17;
            // The low 6 bits select a character: 0–9 give digits, 10–35 give A–Z, and 36–61 give
            // a–z. The values 62 and 63 map past 'z' to '{' and '|'.
            var selector = (byte)(value & 63);
            sector[i] = selector switch
            {
                < 10 => (byte)('0' + selector),
                < 36 => (byte)('A' + (selector - 10)),
                _ => (byte)('a' + (selector - 36))
            };
        }
    }

    private static void FillPattern(Span<byte> buffer, long chunkIndex, int seed)
    {
        Span<byte> pattern = stackalloc byte[4096];
        for (var i = 0; i < pattern.Length; i++)
        {
            // Each byte is (i + seed + chunkIndex % 251) % 251. For example, with seed 0 and chunk
            // 1 the block runs 1, 2, … 250, 0, 1, … The 4096-byte block then repeats, so a full 1
            // MiB chunk holds exactly 256 copies.
            pattern[i] = (byte)((i + seed + (int)(chunkIndex % 251)) % 251);
        }

        for (var offset = 0; offset < buffer.Length; offset += pattern.Length)
        {
            var length = Math.Min(pattern.Length, buffer.Length - offset);
            pattern[..length].CopyTo(buffer[offset..]);
        }
    }

    private static void FillMixed(Span<byte> buffer, long chunkIndex, Random random, int seed)
    {
        // An eight-chunk cycle: zeros at 0 and 4, 0xFF at 1 and 6, the pattern at 2 and 5, and
        // random bytes at 3 and 7. Random advances only on those last two, so runs of the same
        // size and seed match.
        switch (chunkIndex % 8)
        {
            case 0:
            case 4:
                buffer.Clear();
                break;
            case 1:
            case 6:
                buffer.Fill(0xFF);
                break;
            case 2:
            case 5:
                FillPattern(buffer, chunkIndex, seed);
                break;
            case 3:
            case 7:
                random.NextBytes(buffer);
                break;
        }
    }
}
