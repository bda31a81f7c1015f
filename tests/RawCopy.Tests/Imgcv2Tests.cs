/*
 * Writes imgcv2 containers through Imgcv2WriteStream with 64 KiB blocks, using a non-public
 * CreateAsync overload. The files are checked with Imgcv2MetadataReader, and their logical bytes
 * are read back through Imgcv2ReadStream. Writes go in 10,000-byte pieces and reads use
 * 50,000-byte buffers, and neither size aligns to blocks. Tests cover the block encodings, resume
 * after a torn tail, and job tag and notes history from live, at-rest and post-completion edits.
 * They also cover refusal and salvage of damaged files and the source check that guards resume.
 */
using System.Reflection;
using RawCopy.Core;
using RawCopy.Core.Imgcv2;

namespace RawCopy.Tests;

public sealed class Imgcv2Tests : IDisposable
{
    /// <summary>
    /// Block indexes and resume offsets here are multiples of this size, and the last source block
    /// is a third of it, 21,845 bytes.
    /// </summary>
    private const int BlockSize = 64 * 1024;
    private readonly string directory = Path.Combine(Path.GetTempPath(), "rawcopy-imgcv2-" + Guid.NewGuid().ToString("N"));

    public Imgcv2Tests() => Directory.CreateDirectory(directory);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Blocks cycle through zeros, 0xFF, repeated text and random bytes, and a short random block
    /// ends the image, so every encoding and the short last block occur.
    /// </summary>
    private static byte[] SourceBytes(int fullBlocks = 20)
    {
        // With the default 20 blocks this is 20 * 65,536 + 21,845 = 1,332,565 bytes.
        byte[] data = new byte[fullBlocks * BlockSize + BlockSize / 3];
        // The fixed seed gives the same data on every call, so a resumed write repeats the same
        // bytes.
        Random random = new(7);
        byte[] text = System.Text.Encoding.ASCII.GetBytes("sector text 0123456789 ");
        for (int block = 0; block * BlockSize < data.Length; block++)
        {
            Span<byte> span = data.AsSpan(block * BlockSize, Math.Min(BlockSize, data.Length - block * BlockSize));
            // A new array is already zero, so case 0 (blocks 0, 4, 8, ...) writes nothing. The
            // short last block is forced to case 3, so the image ends in random bytes.
            switch (block == fullBlocks ? 3 : block % 4)
            {
                case 1:
                    span.Fill(0xFF);
                    break;
                case 2:
                    for (int i = 0; i < span.Length; i++)
                        span[i] = text[i % text.Length];
                    break;
                case 3:
                    byte[] noise = new byte[span.Length];
                    random.NextBytes(noise);
                    noise.CopyTo(span);
                    break;
            }
        }

        return data;
    }

    /// <summary>
    /// Source and target share one identity except the model, so a changed serial or size builds a
    /// source that no longer matches. Every plan asks for SHA-256 and may carry staged job changes.
    /// </summary>
    private CopyPlan Plan(long size, string serial = "SN-1", IReadOnlyList<JobContextChangeRequest>? staged = null)
    {
        DeviceIdentity identity = new("Test Disk", "FW1", serial, size, 512, "SATA", 1 << 20, false);
        CopyEndpoint source = new(EndpointKind.PhysicalDrive, @"\\.\PhysicalDrive1", identity, false);
        CopyEndpoint target = new(EndpointKind.ImageFile, Path.Combine(directory, "image.imgcv2"), identity with { Model = "image.imgcv2" }, true);
        return CopyPlanFactory.Create(source, target, stagedJobContextChanges: staged, hashAlgorithms: CopyHashAlgorithm.Sha256);
    }

    /// <summary>
    /// The public CreateAsync always uses 16 MiB blocks; its internal overload takes the block size,
    /// so these images stay small.
    /// </summary>
    private static Task<Imgcv2WriteStream> CreateSmallBlockWriterAsync(Stream file, CopyPlan plan, long size) =>
        (Task<Imgcv2WriteStream>)typeof(Imgcv2WriteStream)
            .GetMethod(nameof(Imgcv2WriteStream.CreateAsync), BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { file, plan, size, BlockSize, CancellationToken.None })!;

    /// <summary>
    /// Builds a completion two seconds long, with bytes in both byte counts and half of it in the
    /// last two values; only status and byte count vary between tests.
    /// </summary>
    private static CopyCompletionInfo Completion(CopyCompletionStatus status, long bytes) =>
        new(status, DateTimeOffset.UtcNow.AddSeconds(-2), DateTimeOffset.UtcNow, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2), TimeSpan.Zero, bytes, bytes, bytes / 2.0, bytes / 2.0);

    /// <summary>
    /// Pieces of 10,000 bytes cross block boundaries; for example, the piece at 60,000 runs into
    /// the second block. The writer must therefore buffer across blocks, and the last piece is end
    /// - offset long.
    /// </summary>
    private static async Task WriteInPiecesAsync(Imgcv2WriteStream writer, byte[] data, int start, int end)
    {
        for (int offset = start; offset < end; offset += 10_000)
            await writer.WriteAsync(data.AsMemory(offset, Math.Min(10_000, end - offset)));
    }

    /// <summary>
    /// using declarations dispose in reverse order, so the writer is disposed before the FileStream
    /// under it. The log entry added here later appears in the inspected LogText.
    /// </summary>
    private async Task<string> WriteImageAsync(byte[] data, CopyPlan plan, CopyCompletionStatus status, int? stopAt = null)
    {
        string path = plan.Target.Path;
        using FileStream file = new(path, FileMode.Create, FileAccess.ReadWrite);
        await using Imgcv2WriteStream writer = await CreateSmallBlockWriterAsync(file, plan, data.Length);
        writer.AddLogEntry(new CopyLogEntry(DateTimeOffset.UtcNow, "Copy session started."));
        await WriteInPiecesAsync(writer, data, 0, stopAt ?? data.Length);
        await writer.FinalizeAsync(Completion(status, stopAt ?? data.Length), CancellationToken.None);
        return path;
    }

    private static async Task<byte[]> ReadLogicalAsync(string path, bool allowDamaged = false)
    {
        using Imgcv2ReadStream stream = await Imgcv2ReadStream.OpenAsync(path, allowDamaged);
        MemoryStream copy = new();
        // The length check proves the stream gave exactly its declared Length of logical bytes, in
        // salvage mode too.
        await stream.CopyToAsync(copy, 50_000);
        Assert.Equal(stream.Length, copy.Length);
        return copy.ToArray();
    }

    [Fact]
    public async Task WrittenImageReadsBackWithEveryBlockEncoding()
    {
        byte[] data = SourceBytes();
        string path = await WriteImageAsync(data, Plan(data.Length), CopyCompletionStatus.Completed);

        await Imgcv2MetadataReader.ValidateStructureAsync(path);
        Imgcv2InspectionResult inspection = await Imgcv2MetadataReader.ReadAsync(path);
        Assert.Equal(Imgcv2ContainerState.Completed, inspection.Header.CurrentState);
        // Blocks 0 to 19 give five of each pattern, and the random short block adds a sixth raw
        // one. Zeros, 0xFF fills and repeated text land in the zero, FF-fill and LZ4 counts, while
        // random bytes stay raw.
        Assert.Equal(new long[] { 5, 5, 5, 6 }, new[] { inspection.Footer.ZeroBlockCount, inspection.Footer.FillFFBlockCount, inspection.Footer.Lz4BlockCount, inspection.Footer.RawBlockCount });
        // The six raw blocks hold 5 * 65,536 + 21,845 = 349,525 of 1,332,565 bytes, about 26%. The
        // 45% bound therefore also limits what the other fifteen blocks and all metadata may take.
        Assert.True(new FileInfo(path).Length < data.Length * 0.45);
        Assert.Equal(data, await ReadLogicalAsync(path));
    }

    [Fact]
    public async Task StoppedImageResumesToTheSameLogicalBytes()
    {
        byte[] data = SourceBytes();
        CopyPlan plan = Plan(data.Length);
        // The stop falls 5,000 bytes into the tenth block, so the writer resumes at nine whole
        // blocks, 9 * 65,536 = 589,824 bytes.
        string path = await WriteImageAsync(data, plan, CopyCompletionStatus.Stopped, stopAt: 9 * BlockSize + 5_000);
        // Bytes past the last checkpoint, as a crash would leave them, are cut off on resume.
        File.AppendAllText(path, "torn record");

        using (FileStream file = new(path, FileMode.Open, FileAccess.ReadWrite))
        await using (Imgcv2WriteStream writer = await Imgcv2WriteStream.ResumeAsync(file, plan with { ExistingTargetMode = ExistingTargetMode.Resume }))
        {
            Assert.Equal(9 * BlockSize, writer.CommittedLogicalBytes);
            // Writing restarts at the block boundary, so the 5,000 bytes of the partial block are
            // written again.
            await WriteInPiecesAsync(writer, data, 9 * BlockSize, data.Length);
            await writer.FinalizeAsync(Completion(CopyCompletionStatus.Completed, data.Length), CancellationToken.None);
        }

        await Imgcv2MetadataReader.ValidateStructureAsync(path);
        Assert.Equal(data, await ReadLogicalAsync(path));
    }

    [Fact]
    public async Task CompletedImageAnnotatedTwiceKeepsHistoryAndData()
    {
        byte[] data = SourceBytes(4);
        // This pre-start change becomes revision 1, with tag CASE-1.
        JobContextChangeRequest staged = new(DateTimeOffset.UtcNow, "CASE-1", "Initial notes.", ImportedFromPreStart: true);
        string path = await WriteImageAsync(data, Plan(data.Length, staged: new[] { staged }), CopyCompletionStatus.Completed);

        Imgcv2JobContextEntry first = await Imgcv2JobContextEditor.ApplyChangeAsync(path, new JobContextChangeRequest(DateTimeOffset.UtcNow, "CASE-2", "Initial notes.\nReviewed.", IsPostCompletionAnnotation: true, StateAtCommit: Imgcv2ContainerState.Completed));
        // A null tag keeps CASE-2, as the history below shows, while the notes are built from the
        // entry returned by the first edit.
        await Imgcv2JobContextEditor.ApplyChangeAsync(path, new JobContextChangeRequest(DateTimeOffset.UtcNow, null, first.CurrentNotes + "\nSent to lab.", IsPostCompletionAnnotation: true, StateAtCommit: Imgcv2ContainerState.Completed));

        IReadOnlyList<Imgcv2JobContextEntry> history = await Imgcv2MetadataReader.ReadJobContextHistoryAsync(path);
        Assert.Equal(new long[] { 1, 2, 3 }, history.Select(entry => entry.RevisionNumber));
        Assert.Equal(new[] { "CASE-1", "CASE-2", "CASE-2" }, history.Select(entry => entry.CurrentTag));
        Assert.Contains("Reviewed.", history[2].CurrentNotes);
        Assert.EndsWith("Sent to lab.", history[2].CurrentNotes);
        Assert.StartsWith("Job Tag / Notes history: " + path, Imgcv2TextReportBuilder.BuildAllJobChangesText(path, history));

        await Imgcv2MetadataReader.ValidateStructureAsync(path);
        Imgcv2InspectionResult inspection = await Imgcv2MetadataReader.ReadAsync(path);
        Assert.Equal(3, inspection.LatestJobContext.RevisionNumber);
        // The log keeps both the tag change written by the annotation and the entry added when the
        // image was written.
        Assert.Contains("Job Tag changed: 'CASE-1' -> 'CASE-2'.", inspection.LogText);
        Assert.Contains("Copy session started.", inspection.LogText);
        string summary = Imgcv2TextReportBuilder.BuildSummaryText(path, inspection);
        Assert.Contains("  State: Completed", summary);
        Assert.Contains("  Job Tag: CASE-2", summary);
        Assert.Equal(data, await ReadLogicalAsync(path));

        // On a full disk the annotation fails part way, and the image is left as it was.
        byte[] before = File.ReadAllBytes(path);
        // The stream holds a copy of the finished image, with its length as capacity. The
        // non-public ApplyChangeAsync overload edits that stream, using the inspection taken
        // above.
        using var fullDisk = new FullDiskStream(before);
        MethodInfo apply = typeof(Imgcv2JobContextEditor).GetMethod("ApplyChangeAsync", BindingFlags.Static | BindingFlags.NonPublic)!;
        JobContextChangeRequest change = new(DateTimeOffset.UtcNow, "CASE-3", null, IsPostCompletionAnnotation: true, StateAtCommit: Imgcv2ContainerState.Completed);
        await Assert.ThrowsAsync<IOException>(() => (Task)apply.Invoke(null, new object[] { fullDisk, inspection, change, CancellationToken.None })!);
        // Equal bytes mean the edit changed nothing in the existing data before its first write
        // past the end failed.
        Assert.Equal(before, fullDisk.ToArray());
    }

    /// <summary>
    /// A file on a full disk: a write past its original length fails.
    /// </summary>
    private sealed class FullDiskStream : MemoryStream
    {
        private readonly long capacity;

        /// <summary>
        /// base.Write fills the stream without the capacity check and leaves Position at the end,
        /// so a write starting there already exceeds capacity.
        /// </summary>
        public FullDiskStream(byte[] bytes)
        {
            base.Write(bytes, 0, bytes.Length);
            capacity = bytes.Length;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The check runs before any byte is written, so a failing write leaves the stream
            // unchanged rather than partly extended.
            if (Position + count > capacity)
            {
                throw new IOException("There is not enough space on the disk.");
            }

            base.Write(buffer, offset, count);
        }
    }

    [Fact]
    public async Task JobEditsWhileWritingAndWhileStoppedCarryIntoTheResumedImage()
    {
        byte[] data = SourceBytes(4);
        CopyPlan plan = Plan(data.Length);
        string path = plan.Target.Path;
        using (FileStream file = new(path, FileMode.Create, FileAccess.ReadWrite))
        await using (Imgcv2WriteStream writer = await CreateSmallBlockWriterAsync(file, plan, data.Length))
        {
            await WriteInPiecesAsync(writer, data, 0, 2 * BlockSize);
            // Applied while the writer is still open, after two blocks of data have been written.
            await writer.ApplyJobContextChangeAsync(new JobContextChangeRequest(DateTimeOffset.UtcNow, "LIVE", "During copy."), CancellationToken.None);
            await writer.FinalizeAsync(Completion(CopyCompletionStatus.Stopped, 2 * BlockSize), CancellationToken.None);
        }

        // This edit is made on the closed, stopped file, with StateAtCommit matching its
        // StoppedResumable state.
        await Imgcv2JobContextEditor.ApplyChangeAsync(path, new JobContextChangeRequest(DateTimeOffset.UtcNow, "AT-REST", "During copy.\nWhile stopped.", StateAtCommit: Imgcv2ContainerState.StoppedResumable));
        Imgcv2InspectionResult stopped = await Imgcv2MetadataReader.ReadAsync(path);
        Assert.Equal(Imgcv2ContainerState.StoppedResumable, stopped.Header.CurrentState);
        Assert.True(stopped.Capabilities.CanEditJobContext);

        using (FileStream file = new(path, FileMode.Open, FileAccess.ReadWrite))
        await using (Imgcv2WriteStream writer = await Imgcv2WriteStream.ResumeAsync(file, plan))
        {
            // Continues from whatever offset the resumed writer reports, so the test does not fix
            // where the stopped image ended.
            await WriteInPiecesAsync(writer, data, (int)writer.CommittedLogicalBytes, data.Length);
            await writer.FinalizeAsync(Completion(CopyCompletionStatus.Completed, data.Length), CancellationToken.None);
        }

        IReadOnlyList<Imgcv2JobContextEntry> history = await Imgcv2MetadataReader.ReadJobContextHistoryAsync(path);
        // This plan carries no staged change, so the history holds only the live edit and the
        // at-rest edit, in that order.
        Assert.Equal(new[] { "LIVE", "AT-REST" }, history.Select(entry => entry.CurrentTag));
        Assert.Equal("During copy.\nWhile stopped.", (await Imgcv2MetadataReader.ReadAsync(path)).LatestJobContext.CurrentNotes);
        Assert.Equal(data, await ReadLogicalAsync(path));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DamagedImageIsRefusedUnlessSalvaged(bool truncate)
    {
        byte[] data = SourceBytes(8);
        string path = await WriteImageAsync(data, Plan(data.Length), CopyCompletionStatus.Completed);
        using (FileStream file = new(path, FileMode.Open, FileAccess.ReadWrite))
        {
            if (truncate)
            {
                // Halving the file removes everything past its middle.
                file.SetLength(file.Length / 2);
            }
            else
            {
                // Breaks the magic of the record that starts nearest the middle of the file.
                byte[] bytes = File.ReadAllBytes(path);
                // Only one byte changes, so the file length and every other record stay intact.
                int middle = Enumerable.Range(bytes.Length / 2, bytes.Length / 2).First(i => bytes[i] == 'R' && bytes[i + 1] == 'E' && bytes[i + 2] == 'C' && bytes[i + 3] == '2');
                file.Position = middle;
                file.WriteByte((byte)'X');
            }
        }

        await Assert.ThrowsAsync<InvalidDataException>(() => Imgcv2MetadataReader.ValidateStructureAsync(path));
        await Assert.ThrowsAsync<InvalidDataException>(() => Imgcv2ReadStream.OpenAsync(path, allowDamaged: false));
        Imgcv2DamagedSourceInfo damaged = await Imgcv2MetadataReader.InspectDamagedSourceAsync(path);
        // At least one whole block must survive and at least one byte must be missing, and the two
        // counts add up to the full logical length.
        Assert.InRange(damaged.RecoverableLogicalBytes, BlockSize, data.Length - 1);
        Assert.Equal(data.Length - damaged.RecoverableLogicalBytes, damaged.MissingLogicalBytes);

        int recoverable = (int)damaged.RecoverableLogicalBytes;
        byte[] salvaged = await ReadLogicalAsync(path, allowDamaged: true);
        Assert.Equal(data.Take(recoverable), salvaged.Take(recoverable));
        // Salvage returns the recoverable prefix as written and zeros after it, up to the full
        // length.
        Assert.True(salvaged.Skip(recoverable).All(b => b == 0));
    }

    [Fact]
    public async Task ResumeCheckRefusesAnotherSource()
    {
        byte[] data = SourceBytes(2);
        CopyPlan plan = Plan(data.Length);
        // The image is stopped after one block, so it can be checked as a resume target.
        Imgcv2InspectionResult inspection = await Imgcv2MetadataReader.ReadAsync(await WriteImageAsync(data, plan, CopyCompletionStatus.Stopped, stopAt: BlockSize));

        Assert.True(Imgcv2ResumeValidator.TryValidateSource(plan.Source, inspection, out string? reason));
        Assert.Null(reason);
        // Only the serial differs here, and the reason names the serial recorded in the image.
        Assert.False(Imgcv2ResumeValidator.TryValidateSource(Plan(data.Length, serial: "SN-2").Source, inspection, out reason));
        Assert.Contains("serial number 'SN-1'", reason);
        // Same serial, but the size is one 512-byte sector larger.
        Assert.False(Imgcv2ResumeValidator.TryValidateSource(Plan(data.Length + 512).Source, inspection, out reason));
        Assert.Contains("size", reason);
    }
}
