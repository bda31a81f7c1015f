/*
 * Coordinates pause, resume and stop for a running copy and tracks total paused time. The copy
 * loop awaits WaitIfPausedAsync at its checkpoints. That call blocks on a completion source that
 * Pause swaps in and that Resume or RequestStop completes, after which the loop checks
 * IsStopRequested. Each state change runs under one lock, and each closed pause interval is added
 * to accumulatedPaused. An optional job-context updater is invoked through
 * ApplyJobContextChangeAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RawCopy.Core;

public sealed record CopyTimingSnapshot(DateTimeOffset TimestampUtc, TimeSpan ActiveCopyElapsed, TimeSpan PausedElapsed);

public sealed record CopyLogEntry(DateTimeOffset TimestampUtc, string Message);

public sealed record CopyHashResult(CopyHashAlgorithm Algorithm, string HexDigest);

public sealed record CopyHashSummary(
    CopyHashAlgorithm Algorithms,
    long BytesHashed,
    long ReplayedBytes,
    IReadOnlyList<CopyHashResult> Results);

/// <summary>
/// Controls pause/resume/stop behavior of a copy at a safe user-visible checkpoint boundary.
/// </summary>
public sealed class CopyExecutionController
{
    private readonly object sync = new();
    private DateTimeOffset? pausedStartedUtc;
    /// <summary>
    /// Starts completed, so the source is only unfinished while a pause is active.
    /// </summary>
    private TaskCompletionSource<bool> resumeTcs = CompletedSource();
    private TimeSpan accumulatedPaused = TimeSpan.Zero;
    private Func<JobContextChangeRequest, CancellationToken, Task>? jobContextUpdater;

    public bool IsPaused { get; private set; }
    public bool IsStopRequested { get; private set; }

    public bool SupportsLiveJobContext
    {
        get
        {
            lock (sync)
            {
                return jobContextUpdater != null;
            }
        }
    }

    public void Pause()
    {
        lock (sync)
        {
            if (IsPaused) return;
            IsPaused = true;
            pausedStartedUtc = DateTimeOffset.UtcNow;
            // Each pause gets a fresh, unfinished source. RunContinuationsAsynchronously keeps
            // awaiting code off the thread that later completes it while holding the lock.
            resumeTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    public void Resume()
    {
        lock (sync)
        {
            if (!IsPaused) return;
            // Adds the open interval before pausedStartedUtc and IsPaused are cleared, because the
            // helper returns zero once either is reset.
            accumulatedPaused += PauseDurationSinceLastTransition(DateTimeOffset.UtcNow);
            pausedStartedUtc = null;
            IsPaused = false;
            resumeTcs.TrySetResult(true);
            resumeTcs = CompletedSource();
        }
    }

    public void RequestStop()
    {
        lock (sync)
        {
            // The flag stays set; nothing here clears it.
            IsStopRequested = true;

            // If paused, unblock the waiter so it can return and then check IsStopRequested.
            if (IsPaused)
            {
                accumulatedPaused += PauseDurationSinceLastTransition(DateTimeOffset.UtcNow);
                pausedStartedUtc = null;
                IsPaused = false;
                resumeTcs.TrySetResult(true);
                resumeTcs = CompletedSource();
            }
        }
    }

    public Task WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        Task waitTask;
        lock (sync)
        {
            if (!IsPaused)
                return Task.CompletedTask;
            waitTask = resumeTcs.Task;
        }
        // Waits outside the lock on the captured task. Cancelling the token ends only this wait,
        // not the pause.
        return waitTask.WaitAsync(cancellationToken);
    }

    public TimeSpan GetPausedElapsed(DateTimeOffset timestampUtc)
    {
        lock (sync)
        {
            // For example, 10 s already accumulated plus a pause that began 3 s before
            // timestampUtc gives 13 s.
            return accumulatedPaused + PauseDurationSinceLastTransition(timestampUtc);
        }
    }

    public void SetJobContextUpdater(
        Func<JobContextChangeRequest, CancellationToken, Task>? updater)
    {
        lock (sync)
        {
            jobContextUpdater = updater;
        }
    }

    public Task ApplyJobContextChangeAsync(
        JobContextChangeRequest request,
        CancellationToken cancellationToken = default)
    {
        Func<JobContextChangeRequest, CancellationToken, Task>? updater;
        lock (sync)
        {
            updater = jobContextUpdater;
        }

        // The updater is invoked outside the lock, so a slow updater does not block Pause or
        // Resume. When no updater is set, this returns a completed task.
        return updater?.Invoke(request, cancellationToken) ?? Task.CompletedTask;
    }

    private TimeSpan PauseDurationSinceLastTransition(DateTimeOffset timestampUtc)
    {
        // Callers hold the lock. A timestamp at or before the pause start gives zero instead of a
        // negative span.
        if (!IsPaused || pausedStartedUtc == null || timestampUtc <= pausedStartedUtc.Value)
            return TimeSpan.Zero;
        return timestampUtc - pausedStartedUtc.Value;
    }

    private static TaskCompletionSource<bool> CompletedSource()
    {
        var source = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.TrySetResult(true);
        return source;
    }
}
