/*
 * Builds legacy imgc containers in memory and checks the container reader and decoder against
 * them. A container is a zero-filled header of HeaderSizeBytes followed by records. Each record is
 * a 4-character ASCII signature, a 32-bit little-endian payload length and the payload. 'omg!'
 * records carry a 64-bit count of zero bytes, and 'lol!' records carry a compressed block. The
 * helpers are internal so CopyEngineTests can build the same container.
 */
using System.Buffers.Binary;
using System.Text;
using RawCopy.Core.LegacyImgc;

namespace RawCopy.Tests;

public sealed class LegacyImgcTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "rawcopy-imgc-" + Guid.NewGuid().ToString("N"));

    public LegacyImgcTests() => Directory.CreateDirectory(directory);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    // Declared length 8; literal run of 4 ("ABCD"); M2 match of 4 bytes at distance 4.
    internal static readonly byte[] AbcdTwiceBlock = { 0x08, 0x00, 0x15, (byte)'A', (byte)'B', (byte)'C', (byte)'D', 0x6C, 0x00 };

    /// <summary>
    /// An 'omg!' record built with ZeroPayload is 16 bytes: the signature, the length 8, then the
    /// 8-byte count.
    /// </summary>
    internal static byte[] Record(string signature, byte[] payload)
    {
        byte[] record = new byte[8 + payload.Length];
        Encoding.ASCII.GetBytes(signature).CopyTo(record, 0);
        BinaryPrimitives.WriteInt32LittleEndian(record.AsSpan(4), payload.Length);
        payload.CopyTo(record, 8);
        return record;
    }

    internal static byte[] ZeroPayload(long length)
    {
        byte[] payload = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(payload, length);
        return payload;
    }

    internal static byte[] Container(params byte[][] records)
    {
        // Records start right after the header, which is why every error below reports offset
        // 4,096.
        var bytes = new List<byte>(new byte[LegacyImgcConstants.HeaderSizeBytes]);
        foreach (byte[] record in records)
        {
            bytes.AddRange(record);
        }

        return bytes.ToArray();
    }

    private string Write(byte[] content)
    {
        string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".imgc");
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task ContainerWithZeroAndCompressedRecordsDecodesToRawBytes()
    {
        string imgc = Write(Container(Record("omg!", ZeroPayload(100_000)), Record("lol!", AbcdTwiceBlock)));

        LegacyImgcInspectionResult inspection = await LegacyImgcContainerReader.InspectAsync(imgc);
        Assert.Equal(new[] { "omg!", "lol!" }, inspection.Records.Select(r => r.Signature));
        // 100,000 zeros plus the 8 bytes the compressed block declares.
        Assert.Equal(100_008, inspection.LogicalBytesFromRecords);

        string output = Path.Combine(directory, "out.img");
        await LegacyImgcDecoder.DecodeFileAsync(imgc, output);
        byte[] expected = new byte[100_000].Concat(Encoding.ASCII.GetBytes("ABCDABCD")).ToArray();
        Assert.Equal(expected, File.ReadAllBytes(output));
    }

    [Theory]
    [InlineData("unknown signature", "Unknown imgc record signature 'bad!' at offset 4,096")]
    [InlineData("truncated payload", "Truncated imgc record at offset 4,096")]
    [InlineData("truncated header", "Truncated imgc record header at offset 4,096")]
    [InlineData("negative zero length", "negative logical length")]
    public async Task ReaderRejectsDamagedContainers(string damage, string expectedMessage)
    {
        // The truncated payload keeps the 8-byte record header and 4 of the 9 payload bytes. The
        // truncated header leaves only 3 bytes after the container header. The last case declares
        // a zero run of -1 bytes.
        byte[] content = damage switch
        {
            "unknown signature" => Container(Record("bad!", new byte[4])),
            "truncated payload" => Container(Record("lol!", AbcdTwiceBlock)).Take(LegacyImgcConstants.HeaderSizeBytes + 12).ToArray(),
            "truncated header" => Container(new byte[] { (byte)'o', (byte)'m', (byte)'g' }),
            _ => Container(Record("omg!", ZeroPayload(-1))),
        };

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => LegacyImgcContainerReader.InspectAsync(Write(content)));
        Assert.Contains(expectedMessage, error.Message);
    }

    [Fact]
    public async Task DecoderRejectsBadBlocksAndUnreadableContainersWithoutWritingOutput()
    {
        // After the literal run, 0x01 is no match marker the decoder knows.
        byte[] badMarker = { 0x08, 0x00, 0x15, (byte)'A', (byte)'B', (byte)'C', (byte)'D', 0x01, 0x00 };
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => LegacyImgcDecoder.DecodeFileAsync(Write(Container(Record("lol!", badMarker))), Path.Combine(directory, "bad.img")));
        Assert.Contains("Unsupported legacy SynLZO match marker 0x01", error.Message);

        // The body ends after 4 of the 8 declared bytes.
        byte[] shortBody = { 0x08, 0x00, 0x15, (byte)'A', (byte)'B', (byte)'C', (byte)'D' };
        error = await Assert.ThrowsAsync<InvalidDataException>(() => LegacyImgcDecoder.DecodeFileAsync(Write(Container(Record("lol!", shortBody))), Path.Combine(directory, "short.img")));
        Assert.Contains("decompressed to 4 bytes instead of the declared 8", error.Message);

        // 100 zero bytes cannot hold even the 4,096-byte header, and the decoder must fail without
        // creating the output path.
        string notImgc = Write(new byte[100]);
        await Assert.ThrowsAsync<InvalidDataException>(() => LegacyImgcDecoder.DecodeFileAsync(notImgc, Path.Combine(directory, "never.img")));
        Assert.False(File.Exists(Path.Combine(directory, "never.img")));
    }

    [Fact]
    public async Task ReadExactlyNamesWhatWasCutShort()
    {
        // Asks for 8 bytes from a 3-byte stream; the message must carry the field name the caller
        // passed.
        var error = await Assert.ThrowsAsync<EndOfStreamException>(() =>
            LegacyImgcContainerReader.ReadExactlyAsync(new MemoryStream(new byte[3]), new byte[8], 0, 8, CancellationToken.None, "the test field"));
        Assert.Contains("the test field", error.Message);
    }
}
