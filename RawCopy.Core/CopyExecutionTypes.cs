using System;

namespace RawCopy.Core;

/// <summary>
/// How a copy run ended.
/// </summary>
public enum CopyCompletionStatus
{
    /// <summary>
    /// Any value other than Completed means the target may hold only part of the data.
    /// </summary>
    Completed = 0,
    Stopped = 1,
    Cancelled = 2,
    Failed = 3,
}

/// <summary>
/// Selects which classical hashes are computed while the copy pipeline processes
/// the copied image bytes. The flags may be combined, e.g.
/// <c>CopyHashAlgorithm.Md5 | CopyHashAlgorithm.Sha256</c> computes both MD5 and SHA-256.
/// </summary>
[Flags]
public enum CopyHashAlgorithm
{
    /// <summary>
    /// Because these are bit flags, each algorithm needs its own power of two. None, which is zero,
    /// turns hashing off, and values can be combined with a bitwise OR.
    /// </summary>
    None = 0,
    Md5 = 1 << 0,
    Sha1 = 1 << 1,
    Sha256 = 1 << 2,
    Sha512 = 1 << 3,
}
