/*
 * Writes a fixed set of five deterministic disk-image files into one directory, each seeded from
 * the same integer, and records each file's absolute path, length, SHA-256 and purpose text.
 * CreateAsync drives the sequence. The three uniform images and the odd-tail image come from
 * TestImageGenerator, while the mixed image is written block by block here. Each image reaches
 * FinalizeArtifactAsync only after it is fully written, so the hash and size describe the finished
 * file. A plain-text manifest listing the artifacts in creation order, plus manual conversion
 * steps, is written last beside the images.
 */
using System.IO;
using System.Security.Cryptography;

namespace RawCopy.App;

internal static class ImgcResearchSetGenerator
{
    /// <summary>
    /// 32 MiB, or 33,554,432 bytes, which is exactly 512 blocks of LegacyBlockSize.
    /// </summary>
    private const long StandardCaseSizeBytes = 32L * 1024L * 1024L;
    /// <summary>
    /// 33,566,777 bytes: 512 full 64 KiB blocks followed by a 12,345-byte partial block.
    /// </summary>
    private const long OddTailCaseSizeBytes = StandardCaseSizeBytes + 12_345L;
    /// <summary>
    /// 65,536 bytes; sets the mixed image's block size and the boundary that the odd tail runs
    /// past.
    /// </summary>
    private const int LegacyBlockSize = 64 * 1024;

    public static async Task<IReadOnlyList<ImgcResearchArtifact>> CreateAsync(string outputDirectory, int seed, CancellationToken cancellationToken)
    {
        // Resolving to a full path up front keeps every artifact path and the manifest location
        // independent of later changes to the current directory.
        var root = Path.GetFullPath(outputDirectory);
        Directory.CreateDirectory(root);

        var artifacts = new List<ImgcResearchArtifact>();

        // The purpose strings are free text copied into the manifest; the expectations they state
        // are not checked by this code.
        artifacts.Add(await CreateStandardCaseAsync(root, "imgc-research-zero-32MiB.img", StandardCaseSizeBytes, CliTestImageLayout.Zero, seed, "All-zero image. Expected to exercise legacy 'omg!' zero-block records only.", cancellationToken).ConfigureAwait(false));
        artifacts.Add(await CreateStandardCaseAsync(root, "imgc-research-ff-32MiB.img", StandardCaseSizeBytes, CliTestImageLayout.Ff, seed, "All-0xFF image. Useful for checking whether legacy .imgc emits compressed blocks for highly repetitive non-zero data.", cancellationToken).ConfigureAwait(false));
        artifacts.Add(await CreateStandardCaseAsync(root, "imgc-research-random-32MiB.img", StandardCaseSizeBytes, CliTestImageLayout.Random, seed, "Pseudo-random image. Expected to produce incompressible 'lol!' blocks.", cancellationToken).ConfigureAwait(false));
        artifacts.Add(await CreateMixed64kCaseAsync(root, seed, cancellationToken).ConfigureAwait(false));
        artifacts.Add(await CreateOddTailCaseAsync(root, seed, cancellationToken).ConfigureAwait(false));

        // The manifest is written only after all five images succeed, so a cancellation or failure
        // earlier leaves no manifest behind.
        var manifestPath = Path.Combine(root, "imgc-research-manifest.txt");
        await File.WriteAllTextAsync(manifestPath, BuildManifest(artifacts, seed), cancellationToken).ConfigureAwait(false);
        return artifacts;
    }

    private static async Task<ImgcResearchArtifact> CreateStandardCaseAsync(string root, string fileName, long sizeBytes, CliTestImageLayout layout, int seed, string purpose, CancellationToken cancellationToken)
    {
        var path = Path.Combine(root, fileName);
        await TestImageGenerator.CreateAsync(path, sizeBytes, layout, seed, cancellationToken).ConfigureAwait(false);
        return await FinalizeArtifactAsync(path, purpose, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ImgcResearchArtifact> CreateMixed64kCaseAsync(string root, int seed, CancellationToken cancellationToken)
    {
        var path = Path.Combine(root, "imgc-research-mixed-64KiB-32MiB.img");
        var block = new byte[LegacyBlockSize];
        // XOR-ing the seed with a fixed constant gives the random blocks a sequence different from
        // a Random built on the bare seed, while the same seed still reproduces the same bytes.
        var random = new Random(unchecked(seed ^ 0x5A17));

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan);
        // 512 blocks of 65,536 bytes give a 33,554,432-byte file, the same size as the standard
        // cases, and the four-way rotation yields 128 blocks of each kind.
        for (long blockIndex = 0; blockIndex < 512; blockIndex++)
        {
            // Checked once per block, so cancellation stops between 64 KiB writes and leaves a
            // partially written file.
            cancellationToken.ThrowIfCancellationRequested();
            FillMixedLegacyBlock(block, blockIndex, random, seed);
            await stream.WriteAsync(block, cancellationToken).ConfigureAwait(false);
        }

        // The flush and close come before the hash is computed, because the read below opens the
        // file with FileShare.Read, which a writer still holding it open would refuse.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Dispose();
        return await FinalizeArtifactAsync(path, "Alternating 64 KiB legacy-style blocks: zero, 0xFF, deterministic pattern, pseudo-random. Useful for inspecting per-block .imgc record behavior against the old 64 KiB block size.", cancellationToken).ConfigureAwait(false);
    }

    private static async Task<ImgcResearchArtifact> CreateOddTailCaseAsync(string root, int seed, CancellationToken cancellationToken)
    {
        var path = Path.Combine(root, "imgc-research-odd-tail-sectortext.img");
        await TestImageGenerator.CreateAsync(path, OddTailCaseSizeBytes, CliTestImageLayout.SectorText, seed, cancellationToken).ConfigureAwait(false);
        return await FinalizeArtifactAsync(path, "Sector-text image with a non-64 KiB tail (+12,345 bytes). Useful for validating final partial-block handling in legacy .imgc.", cancellationToken).ConfigureAwait(false);
    }

    private static void FillMixedLegacyBlock(Span<byte> block, long blockIndex, Random random, int seed)
    {
        // Block index modulo 4 picks the content: 0 is zero, 1 is 0xFF, 2 is the pattern and 3 is
        // random; block 6 is a pattern block and block 7 a random one. The shared Random advances
        // only on random blocks, so each random block depends on how many came before it.
        switch (blockIndex % 4)
        {
            case 0:
                block.Clear();
                return;
            case 1:
                block.Fill(0xFF);
                return;
            case 2:
                FillPattern(block, blockIndex, seed);
                return;
            default:
                random.NextBytes(block);
                return;
        }
    }

    private static void FillPattern(Span<byte> buffer, long blockIndex, int seed)
    {
        for (var i = 0; i < buffer.Length; i++)
        {
            // Each byte is (i + seed + blockIndex mod 251) mod 251, so the pattern repeats every
            // 251 bytes. With seed 0 and block 2, the bytes run 2, 3, …, 250, 0, 1, … A negative
            // seed can make the remainder negative, and the unchecked cast then wraps it into the
            // 6–255 range.
            buffer[i] = unchecked((byte)((i + seed + (int)(blockIndex % 251)) % 251));
        }
    }

    private static async Task<ImgcResearchArtifact> FinalizeArtifactAsync(string path, string purpose, CancellationToken cancellationToken)
    {
        // Both the hash and the length are read back from disk after writing, so they describe the
        // stored file rather than what was meant to be written.
        var sha = await ComputeSha256Async(path, cancellationToken).ConfigureAwait(false);
        var info = new FileInfo(path);

        return new ImgcResearchArtifact(
            Path.GetFullPath(path),
            info.Length,
            sha,
            purpose);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        // The file is opened read-only and shared for reading; the 1 MiB buffer and
        // sequential-scan hint suit a single front-to-back pass.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(stream);
        // Convert.ToHexString yields uppercase hex with no separators, which is 64 characters for
        // a SHA-256 digest.
        return Convert.ToHexString(hash);
    }

    private static string BuildManifest(IReadOnlyList<ImgcResearchArtifact> artifacts, int seed)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Legacy .imgc research set");
        // Local time is written with its UTC offset, so the stamp stays unambiguous when the
        // manifest is read elsewhere.
        sb.AppendLine($"Generated: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        // Invariant culture keeps numbers free of locale-specific digits or group separators, so
        // they format the same on any machine.
        sb.AppendLine($"Seed: {seed.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
        sb.AppendLine();
        sb.AppendLine("Manual next step:");
        sb.AppendLine("1. Open each .img file in legacy HDD Raw Copy Tool v1.");
        sb.AppendLine("2. Save it as a .imgc target.");
        sb.AppendLine("3. Keep the generated .img alongside the resulting .imgc for byte-for-byte comparison.");
        sb.AppendLine();

        foreach (var artifact in artifacts)
        {
            // Only the file name is listed, since the manifest sits in the same directory as the
            // images.
            sb.AppendLine(Path.GetFileName(artifact.Path));
            sb.AppendLine($"  Size bytes: {artifact.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            sb.AppendLine($"  SHA-256: {artifact.Sha256}");
            sb.AppendLine($"  Purpose: {artifact.Purpose}");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}

/// <summary>
/// Immutable description of one generated image: its absolute path, on-disk length in bytes,
/// uppercase hex SHA-256 and a human-readable purpose.
/// </summary>
internal sealed record ImgcResearchArtifact(
    string Path,
    long SizeBytes,
    string Sha256,
    string Purpose);
