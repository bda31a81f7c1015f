/*
 * Feeds the bytes of a copy into one incremental hasher per selected algorithm and turns them into
 * lowercase hex digests at the end. The constructor builds the hashers from a flag set, and
 * AppendCommittedBytes adds each chunk to all of them. The replay path rereads target data that
 * was already written from a stream and counts it both as hashed and as replayed. FinalizeHashes
 * reads and resets every hasher, and Dispose releases them. Static helpers convert between the
 * flag set, a comma-separated text form and display names.
 */
using System.Security.Cryptography;

namespace RawCopy.Core;

public sealed class CopyHashingSession : IDisposable
{
    /// <summary>
    /// Empty when no algorithm flag is set, which turns every append and replay into a no-op.
    /// </summary>
    private readonly List<HashWorker> workers;

    public CopyHashingSession(CopyHashAlgorithm algorithms)
    {
        Algorithms = algorithms;
        workers = CreateWorkers(algorithms);
    }

    public CopyHashAlgorithm Algorithms { get; }

    public bool Enabled => workers.Count > 0;

    /// <summary>
    /// Counts every byte fed to the hashers, replayed bytes included.
    /// </summary>
    public long BytesHashed { get; private set; }

    /// <summary>
    /// Counts only the share of BytesHashed that arrived through the replay methods.
    /// </summary>
    public long ReplayedBytes { get; private set; }

    public void AppendCommittedBytes(ReadOnlySpan<byte> data)
    {
        if (workers.Count == 0 || data.IsEmpty)
        {
            return;
        }

        foreach (HashWorker worker in workers)
        {
            worker.Hasher.AppendData(data.ToArray());
        }

        BytesHashed += data.Length;
    }

    public void AppendReplayedCommittedBytes(ReadOnlySpan<byte> data)
    {
        if (workers.Count == 0 || data.IsEmpty)
        {
            return;
        }

        // Goes through the normal append, so the bytes also count in BytesHashed; replaying 4,096
        // bytes raises both counters by 4,096.
        AppendCommittedBytes(data);
        ReplayedBytes += data.Length;
    }

    public async Task ReplayCommittedBytesAsync(Stream stream, long byteCount, CancellationToken cancellationToken)
    {
        if (workers.Count == 0 || byteCount <= 0)
        {
            return;
        }

        long remaining = byteCount;
        // Reads in chunks of at most 1 MiB, so 2.5 MiB is requested as 1 MiB, 1 MiB and 0.5 MiB; a
        // shorter read just loops again for the rest.
        byte[] buffer = new byte[1024 * 1024];
        while (remaining > 0)
        {
            int requested = (int)Math.Min(buffer.Length, remaining);
            int read = await stream.ReadAsync(buffer.AsMemory(0, requested), cancellationToken).ConfigureAwait(false);
            // A zero-byte read means the stream ended before byteCount bytes arrived, which would
            // leave the digests covering too little data, so it throws instead.
            if (read == 0)
            {
                throw new EndOfStreamException("Committed target data ended before hash replay completed.");
            }

            AppendReplayedCommittedBytes(buffer.AsSpan(0, read));
            remaining -= read;
        }
    }

    public CopyHashSummary FinalizeHashes()
    {
        // GetHashAndReset clears each hasher, so a later call covers only bytes appended after
        // this one, while BytesHashed and ReplayedBytes keep their totals.
        CopyHashResult[] values = workers
            .Select(worker => new CopyHashResult(
                worker.Algorithm,
                Convert.ToHexString(worker.Hasher.GetHashAndReset()).ToLowerInvariant()))
            .ToArray();

        return new CopyHashSummary(Algorithms, BytesHashed, ReplayedBytes, values);
    }

    public void Dispose()
    {
        foreach (HashWorker worker in workers)
        {
            worker.Hasher.Dispose();
        }
    }

    public static string FormatAlgorithms(CopyHashAlgorithm algorithms)
    {
        if (algorithms == CopyHashAlgorithm.None)
        {
            return "None";
        }

        // Names follow EnumerateAlgorithms order, so Sha256 | Md5 formats as "MD5, SHA-256"; a
        // value with only unknown bits gives an empty string.
        var names = new List<string>();
        foreach (CopyHashAlgorithm algorithm in EnumerateAlgorithms(algorithms))
        {
            names.Add(algorithm switch
            {
                CopyHashAlgorithm.Md5 => "MD5",
                CopyHashAlgorithm.Sha1 => "SHA-1",
                CopyHashAlgorithm.Sha256 => "SHA-256",
                CopyHashAlgorithm.Sha512 => "SHA-512",
                _ => algorithm.ToString()
            });
        }

        return string.Join(", ", names);
    }

    /// <summary>
    /// Returns the set flags in the fixed order MD5, SHA-1, SHA-256, SHA-512 whatever the input;
    /// bits outside these four are dropped.
    /// </summary>
    public static IReadOnlyList<CopyHashAlgorithm> EnumerateAlgorithms(CopyHashAlgorithm algorithms)
    {
        CopyHashAlgorithm[] known =
        [
            CopyHashAlgorithm.Md5,
            CopyHashAlgorithm.Sha1,
            CopyHashAlgorithm.Sha256,
            CopyHashAlgorithm.Sha512
        ];

        var values = new List<CopyHashAlgorithm>();
        foreach (CopyHashAlgorithm algorithm in known)
        {
            if ((algorithms & algorithm) != 0)
            {
                values.Add(algorithm);
            }
        }

        return values;
    }

    public static CopyHashAlgorithm ParseAlgorithms(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return CopyHashAlgorithm.None;
        }

        CopyHashAlgorithm result = CopyHashAlgorithm.None;
        // Tokens are trimmed and matched case-insensitively, blank ones are skipped, and repeats
        // set the same bit again, so " sha256,,MD5,md5" gives Md5 | Sha256; any other token
        // throws.
        foreach (string token in text.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0))
        {
            result |= token.ToUpperInvariant() switch
            {
                "MD5" => CopyHashAlgorithm.Md5,
                "SHA1" or "SHA-1" => CopyHashAlgorithm.Sha1,
                "SHA256" or "SHA-256" => CopyHashAlgorithm.Sha256,
                "SHA512" or "SHA-512" => CopyHashAlgorithm.Sha512,
                _ => throw new InvalidOperationException($"Unsupported hash algorithm '{token}'.")
            };
        }

        return result;
    }

    private static List<HashWorker> CreateWorkers(CopyHashAlgorithm algorithms)
    {
        var values = new List<HashWorker>();
        foreach (CopyHashAlgorithm algorithm in EnumerateAlgorithms(algorithms))
        {
            IncrementalHash hasher = algorithm switch
            {
                CopyHashAlgorithm.Md5 => IncrementalHash.CreateHash(HashAlgorithmName.MD5),
                CopyHashAlgorithm.Sha1 => IncrementalHash.CreateHash(HashAlgorithmName.SHA1),
                CopyHashAlgorithm.Sha256 => IncrementalHash.CreateHash(HashAlgorithmName.SHA256),
                CopyHashAlgorithm.Sha512 => IncrementalHash.CreateHash(HashAlgorithmName.SHA512),
                _ => throw new InvalidOperationException($"Unsupported hash algorithm {algorithm}.")
            };
            values.Add(new HashWorker(algorithm, hasher));
        }

        return values;
    }

    /// <summary>
    /// Pairs each hasher with its flag so FinalizeHashes can label each digest.
    /// </summary>
    private sealed record HashWorker(CopyHashAlgorithm Algorithm, IncrementalHash Hasher);
}
