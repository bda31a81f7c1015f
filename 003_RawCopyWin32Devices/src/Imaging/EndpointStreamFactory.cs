using RawCopy.Core;
using RawCopy.Core.LegacyImgc;
using RawCopy.Win32.Devices;

namespace RawCopy.Win32.Imaging;

/// <summary>
/// Opens the streams of a copy: image-file sources (raw, .imgcv2, legacy .imgc), raw and .imgcv2
/// image targets and the read-only target. The session of the last run leaves its completion in
/// <see cref="LastCompletionInfo"/>.
/// </summary>
public class EndpointStreamFactory : IEndpointStreamFactory
{
    private const int FileBufferBytes = 1024 * 1024;

    public CopyCompletionInfo? LastCompletionInfo { get; set; }

    public Task<ICopyExecutionSession> PrepareAsync(
        CopyPlan plan,
        long totalBytes,
        IProgress<CopyLogEntry>? logProgress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        cancellationToken.ThrowIfCancellationRequested();
        switch (plan.Target.Kind)
        {
            case EndpointKind.ReadOnlyTarget:
                break;
            case EndpointKind.ImageFile:
                CheckImageTarget(plan, totalBytes);
                break;
            default:
                // Drive targets come with the issue "Physical drives".
                throw new NotSupportedException($"Writing to physical drive '{plan.Target.Path}' is not supported yet.");
        }

        // A drive source has its volumes locked here by the issue "Physical drives".
        return Task.FromResult<ICopyExecutionSession>(new CopySession(this, plan));
    }

    public virtual async Task<Stream> OpenSourceReadAsync(CopyEndpoint endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (endpoint.Kind == EndpointKind.PhysicalDrive)
        {
            // Drive sources come with the issue "Physical drives".
            throw new NotSupportedException($"Reading physical drive '{endpoint.Path}' is not supported yet.");
        }

        if (HasExtension(endpoint.Path, ".imgc"))
        {
            return await DecodeLegacyImgcAsync(endpoint.Path, cancellationToken).ConfigureAwait(false);
        }

        return new FileStream(endpoint.Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferBytes, FileOptions.SequentialScan);
    }

    public Task<Stream> OpenHashReplayAsync(CopyPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Target.Kind != EndpointKind.ImageFile)
        {
            throw new NotSupportedException("Only an image file target holds committed bytes to hash again.");
        }

        return Task.FromResult<Stream>(new FileStream(plan.Target.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileBufferBytes, FileOptions.SequentialScan));
    }

    private static void CheckImageTarget(CopyPlan plan, long totalBytes)
    {
        string path = plan.Target.Path;
        bool exists = File.Exists(path);
        if (plan.ExistingTargetMode == ExistingTargetMode.CreateNew && exists)
        {
            throw new IOException($"The target '{path}' already exists.");
        }

        if (plan.ExistingTargetMode == ExistingTargetMode.Resume && !exists)
        {
            throw new FileNotFoundException($"The target '{path}' to resume does not exist.", path);
        }

        // A resumed target already holds everything before the target offset.
        long requiredBytes = plan.ExistingTargetMode == ExistingTargetMode.Resume || plan.Target.IsCompressedImage
            ? totalBytes
            : plan.TargetOffsetBytes + totalBytes;
        (string volumePath, long availableBytes) = VolumeFreeSpace.QueryAvailableBytes(path);
        if (availableBytes < requiredBytes)
        {
            throw new IOException($"Not enough free space on '{volumePath}' for '{path}': {requiredBytes:N0} bytes needed, {availableBytes:N0} available.");
        }
    }

    private static async Task<Stream> DecodeLegacyImgcAsync(string path, CancellationToken cancellationToken)
    {
        // The legacy container is decoded once into a temporary raw image that goes away with
        // the stream.
        string decodedPath = Path.Combine(Path.GetTempPath(), "rawcopy-imgc-" + Guid.NewGuid().ToString("N") + ".img");
        var decoded = new FileStream(decodedPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileBufferBytes, FileOptions.DeleteOnClose);
        try
        {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferBytes, FileOptions.SequentialScan))
            {
                LegacyImgcInspectionResult inspection = await LegacyImgcContainerReader.InspectAsync(input, path, cancellationToken).ConfigureAwait(false);
                await LegacyImgcDecoder.DecodeToAsync(input, inspection, decoded, cancellationToken).ConfigureAwait(false);
            }

            await decoded.FlushAsync(cancellationToken).ConfigureAwait(false);
            decoded.Seek(0, SeekOrigin.Begin);
            return decoded;
        }
        catch
        {
            decoded.Dispose();
            throw;
        }
    }

    private static bool HasExtension(string path, string extension) =>
        string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);

    private sealed class CopySession : ICopyExecutionSession
    {
        private readonly EndpointStreamFactory factory;
        private readonly CopyPlan plan;
        private Stream? file;

        public CopySession(EndpointStreamFactory factory, CopyPlan plan)
        {
            this.factory = factory;
            this.plan = plan;
        }

        public Task<Stream> OpenTargetWriteAsync(CancellationToken cancellationToken)
        {
            if (plan.Target.Kind == EndpointKind.ReadOnlyTarget)
            {
                return Task.FromResult(Stream.Null);
            }

            FileMode mode = plan.ExistingTargetMode switch
            {
                ExistingTargetMode.Resume => FileMode.Open,
                ExistingTargetMode.Overwrite => FileMode.Create,
                _ => FileMode.CreateNew
            };
            file = new FileStream(plan.Target.Path, mode, FileAccess.Write, FileShare.Read, FileBufferBytes);
            file.Seek(plan.TargetOffsetBytes, SeekOrigin.Begin);
            return Task.FromResult(file);
        }

        public void AddLogEntry(CopyLogEntry entry)
        {
            // A raw image has nowhere to keep its log; the caller's log sink already has it.
        }

        public void SetTimingSnapshotProvider(Func<CopyTimingSnapshot> provider)
        {
            // The timings reach the session in the completion info.
        }

        public void AttachExecutionController(CopyExecutionController controller)
        {
        }

        public Task CompleteAsync(CopyCompletionInfo completion, CancellationToken cancellationToken)
        {
            factory.LastCompletionInfo = completion;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            file?.Dispose();
            file = null;
            return default;
        }
    }
}
