using System.Security.Cryptography;
using RawCopy.Core.LegacyImgc;

namespace RawCopy.App;

/// <summary>
/// Checks legacy .imgc files against the raw .img files they were made from: each .imgc is decoded
/// beside itself and must match its sibling .img of the same name in size and SHA-256.
/// </summary>
internal static class LegacyImgcResearchVerifier
{
    /// <summary>
    /// Only the top directory is searched. Results follow the file names in case-insensitive order,
    /// and a directory with no .imgc files gives an empty list.
    /// </summary>
    public static async Task<IReadOnlyList<LegacyImgcVerificationResult>> VerifyDirectoryAsync(string directory, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(directory);
        var results = new List<LegacyImgcVerificationResult>();
        // The Where keeps only names whose extension is exactly .imgc, in any case, whatever else
        // the search pattern lets through.
        var imgcPaths = Directory.EnumerateFiles(root, "*.imgc")
            .Where(path => string.Equals(Path.GetExtension(path), ".imgc", StringComparison.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase);

        foreach (var imgcPath in imgcPaths)
        {
            // Cancellation is checked between files. A file already decoding stops only if the
            // decoder observes the token.
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await VerifyOneAsync(imgcPath, cancellationToken).ConfigureAwait(false));
        }

        return results;
    }

    private static async Task<LegacyImgcVerificationResult> VerifyOneAsync(string imgcPath, CancellationToken cancellationToken)
    {
        var baseName = Path.GetFileNameWithoutExtension(imgcPath);
        var directory = Path.GetDirectoryName(imgcPath)!;
        var rawPath = Path.Combine(directory, baseName + ".img");
        // For "disk1.imgc" the raw image is "disk1.img" and the decoded output is
        // "disk1.decoded.img", all in the same directory.
        var decodedPath = Path.Combine(directory, baseName + ".decoded.img");
        if (!File.Exists(rawPath))
        {
            return new LegacyImgcVerificationResult(baseName, false, 0, string.Empty, decodedPath, $"No raw image '{Path.GetFileName(rawPath)}' beside the .imgc file.");
        }

        var rawSize = new FileInfo(rawPath).Length;
        // The raw hash is taken before decoding, so every later failed result still carries the
        // raw size and hash.
        var rawSha256 = ComputeSha256(rawPath);
        try
        {
            // Only data, I/O and not-supported errors become a failed result. Any other exception,
            // cancellation included, ends the whole run.
            await LegacyImgcDecoder.DecodeFileAsync(imgcPath, decodedPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            return new LegacyImgcVerificationResult(baseName, false, rawSize, rawSha256, decodedPath, "Decoding failed: " + ex.Message);
        }

        var decodedSize = new FileInfo(decodedPath).Length;
        // Size is compared first, so a mismatch skips hashing the decoded file.
        if (decodedSize != rawSize)
        {
            return new LegacyImgcVerificationResult(baseName, false, rawSize, rawSha256, decodedPath, $"Size mismatch: decoded {decodedSize:N0} bytes, raw image {rawSize:N0} bytes.");
        }

        var decodedSha256 = ComputeSha256(decodedPath);
        // Both hashes come from Convert.ToHexString in the same letter case, so an ordinal compare
        // is enough.
        if (!string.Equals(decodedSha256, rawSha256, StringComparison.Ordinal))
        {
            return new LegacyImgcVerificationResult(baseName, false, rawSize, rawSha256, decodedPath, $"SHA-256 mismatch: decoded {decodedSha256}, raw image {rawSha256}.");
        }

        return new LegacyImgcVerificationResult(baseName, true, rawSize, rawSha256, decodedPath, string.Empty);
    }

    private static string ComputeSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        using var sha256 = SHA256.Create();
        return Convert.ToHexString(sha256.ComputeHash(stream));
    }
}
