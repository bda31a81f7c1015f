/*
 * Declares the contracts a copy run is built on. A copy engine runs a CopyPlan and reports
 * progress, log entries and an optional controller. A device catalog lists physical drives. An
 * endpoint stream factory prepares a per-run session and opens source and hash-replay streams. The
 * async-disposable session opens the target stream, gathers log entries and takes a completion
 * record through CompleteAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace RawCopy.Core;

public interface ICopyEngine
{
    /// <summary>
    /// The log sink and controller are optional and default to null, and the cancellation token
    /// defaults to none.
    /// </summary>
    Task ExecuteAsync(
        CopyPlan plan,
        IProgress<CopyProgress> progress,
        IProgress<CopyLogEntry>? logProgress = null,
        CopyExecutionController? controller = null,
        CancellationToken cancellationToken = default);
}

public interface IDeviceCatalog
{
    Task<IReadOnlyList<CopyEndpoint>> EnumeratePhysicalDrivesAsync(CancellationToken cancellationToken);
}

public interface IEndpointStreamFactory
{
    /// <summary>
    /// The total byte count is passed in with the plan, and the returned session is what later
    /// opens the target write stream.
    /// </summary>
    Task<ICopyExecutionSession> PrepareAsync(
        CopyPlan plan,
        long totalBytes,
        IProgress<CopyLogEntry>? logProgress,
        CancellationToken cancellationToken);

    Task<Stream> OpenSourceReadAsync(CopyEndpoint endpoint, CancellationToken cancellationToken);

    /// <summary>
    /// Re-reads the already-copied target bytes for optional hashing. Must close source and target
    /// image streams (flushed) before returning so we never hash the same stream pair
    /// concurrently with pipeline I/O.
    /// </summary>
    Task<Stream> OpenHashReplayAsync(CopyPlan plan, CancellationToken cancellationToken);
}

public interface ICopyExecutionSession : IAsyncDisposable
{
    Task<Stream> OpenTargetWriteAsync(CancellationToken cancellationToken);
    void AddLogEntry(CopyLogEntry entry);
    /// <summary>
    /// Takes a callback rather than a value, so the session can ask for a current timing snapshot
    /// at any later point.
    /// </summary>
    void SetTimingSnapshotProvider(Func<CopyTimingSnapshot> provider);
    void AttachExecutionController(CopyExecutionController controller);
    Task CompleteAsync(CopyCompletionInfo completion, CancellationToken cancellationToken);
}
