/*
 * Checks that the algorithm list parser trims names, ignores case, dashes and empty entries, and
 * rejects unknown names. It also checks that a session fed by replaying committed bytes from a
 * stream, then appending the rest, gives the digests of the whole buffer.
 */
using System.Security.Cryptography;
using RawCopy.Core;

namespace RawCopy.Tests;

public sealed class CopyHashingSessionTests
{
    [Fact]
    public void ParseAlgorithmsAcceptsNamesWithSpacesAndDashesAndRejectsUnknown()
    {
        Assert.Equal(CopyHashAlgorithm.Md5 | CopyHashAlgorithm.Sha256, CopyHashingSession.ParseAlgorithms(" md5 , SHA-256,, "));
        Assert.Equal(CopyHashAlgorithm.None, CopyHashingSession.ParseAlgorithms("  "));
        Assert.Throws<InvalidOperationException>(() => CopyHashingSession.ParseAlgorithms("md5,crc32"));
    }

    [Fact]
    public async Task ReplayedAndCommittedBytesHashAsOneImage()
    {
        byte[] data = Enumerable.Range(0, 10_000).Select(i => (byte)(i * 7)).ToArray();
        using var session = new CopyHashingSession(CopyHashAlgorithm.Sha1 | CopyHashAlgorithm.Sha512);
        // Replays the first 4,000 bytes from the stream; the remaining 6,000 come through
        // AppendCommittedBytes.
        await session.ReplayCommittedBytesAsync(new MemoryStream(data), 4_000, CancellationToken.None);
        session.AppendCommittedBytes(data.AsSpan(4_000));

        CopyHashSummary summary = session.FinalizeHashes();
        Assert.Equal(4_000, summary.ReplayedBytes);
        Assert.Equal(
            new[] { SHA1.Create().ComputeHash(data), SHA512.Create().ComputeHash(data) }.Select(d => Convert.ToHexString(d).ToLowerInvariant()),
            summary.Results.Select(r => r.HexDigest));
    }
}
