/*
 * Runs CopyEngine end to end over files in a temp directory that belongs to one test. Each test
 * builds a plan with CopyPlanFactory, and RunAsync executes it with inline progress and log sinks,
 * then returns the completion info that the stream factory recorded. Target bytes, status, byte
 * counts and digests are then compared with values computed here from the same seeded data. Fault
 * cases swap in a factory whose source stream throws at a chosen offset.
 */
using System.Security.Cryptography;
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Win32.Imaging;

namespace RawCopy.Tests;

public sealed class CopyEngineTests : IDisposable
{
    private const int Chunk = 64 * 1024;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory, made in the
    /// constructor and deleted with its contents in Dispose.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "rawcopy-copy-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Collects the messages from every run in one test, so a later assertion sees lines from all
    /// earlier runs.
    /// </summary>
    private readonly List<string> log = new();

    public CopyEngineTests() => Directory.CreateDirectory(directory);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Progress&lt;T&gt; would post callbacks elsewhere; this one calls the handler inline. The
    /// pause and stop requests then act at exactly the reported count, and every log line is in the
    /// list once ExecuteAsync returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// The seed of 7 gives the same bytes for the same length on every call. The second quarter is
    /// zeroed: for 8 * Chunk bytes that is 131,072 to 262,143, a long zero run between random data.
    /// </summary>
    private static byte[] Bytes(int length)
    {
        byte[] data = new byte[length];
        new Random(7).NextBytes(data);
        Array.Clear(data, length / 4, length / 4);
        return data;
    }

    /// <summary>
    /// Every endpoint reports 512-byte sectors and uses the file name as its model. compressed is
    /// passed through unchanged, and the tests set it for .imgcv2 paths.
    /// </summary>
    private static CopyEndpoint Image(string path, long size, bool compressed = false, EndpointKind kind = EndpointKind.ImageFile) =>
        new(kind, path, new DeviceIdentity(Path.GetFileName(path), "", "", size, 512, "IMAGE-RAW", Chunk, false), compressed);

    private static readonly CopyEndpoint ReadOnly = Image("Read Only", 0, kind: EndpointKind.ReadOnlyTarget);

    private string Write(string name, byte[] data)
    {
        string path = Path.Combine(directory, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// The result is the factory's LastCompletionInfo after the run, not a value from ExecuteAsync.
    /// When the run throws, nothing is returned, so the fault test reads the factory directly.
    /// </summary>
    private async Task<CopyCompletionInfo> RunAsync(
        CopyPlan plan,
        EndpointStreamFactory? factory = null,
        CopyExecutionController? controller = null,
        Action<CopyProgress>? onProgress = null)
    {
        factory ??= new EndpointStreamFactory();
        await new CopyEngine(factory).ExecuteAsync(
            plan,
            new SyncProgress<CopyProgress>(p => onProgress?.Invoke(p)),
            new SyncProgress<CopyLogEntry>(e => log.Add(e.Message)),
            controller);
        return factory.LastCompletionInfo!;
    }

    private static string Hex(HashAlgorithm algorithm, byte[] data, int offset = 0) =>
        Convert.ToHexString(algorithm.ComputeHash(data, offset, data.Length - offset)).ToLowerInvariant();

    [Theory]
    [InlineData(0, 0)]
    [InlineData(3 * Chunk + 512, 4096)]
    public async Task RawSourceCopiesToImgFromItsOffsets(int sourceOffset, int targetOffset)
    {
        byte[] data = Bytes(8 * Chunk);
        string target = Path.Combine(directory, "out.img");

        // In the second case 197,120 source bytes are skipped, so BytesCompleted is 524,288 -
        // 197,120 = 327,168. The target holds 4,096 zero bytes before the copied data, and those
        // bytes do not add to the completed count.
        CopyCompletionInfo completion = await RunAsync(CopyPlanFactory.Create(Image(Write("source.bin", data), data.Length), Image(target, 0), sourceOffset, targetOffset));

        Assert.Equal(CopyCompletionStatus.Completed, completion.Status);
        Assert.Equal(data.Length - sourceOffset, completion.BytesCompleted);
        Assert.Equal(new byte[targetOffset].Concat(data.Skip(sourceOffset)), File.ReadAllBytes(target));
    }

    [Fact]
    public async Task LegacyImgcSourceCopiesToDecodedImg()
    {
        string imgc = Write("old.imgc", LegacyImgcTests.Container(
            LegacyImgcTests.Record("omg!", LegacyImgcTests.ZeroPayload(100_000)),
            LegacyImgcTests.Record("lol!", LegacyImgcTests.AbcdTwiceBlock)));
        string target = Path.Combine(directory, "old.img");

        // 100,008 is the logical length of the container's records, and the target receives the
        // decoded bytes, not the container.
        await RunAsync(CopyPlanFactory.Create(Image(imgc, 100_008), Image(target, 0)));

        Assert.Equal(new byte[100_000].Concat("ABCDABCD"u8.ToArray()), File.ReadAllBytes(target));
    }

    [Fact]
    public async Task ReadOnlyTargetHashesTheSourceBytesPastItsOffset()
    {
        byte[] data = Bytes(4 * Chunk);
        CopyPlan plan = CopyPlanFactory.Create(Image(Write("source.img", data), data.Length), ReadOnly, sourceOffsetBytes: 1024, hashAlgorithms: CopyHashAlgorithm.Md5 | CopyHashAlgorithm.Sha256);

        CopyCompletionInfo completion = await RunAsync(plan);

        Assert.Equal(CopyCompletionStatus.Completed, completion.Status);
        Assert.Equal(
            new[] { Hex(MD5.Create(), data, 1024), Hex(SHA256.Create(), data, 1024) },
            completion.HashSummary!.Results.Select(r => r.HexDigest));
        // A read-only target leaves no file behind, so only the source remains in the directory.
        Assert.Equal(new[] { "source.img" }, Directory.GetFiles(directory).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData("out.img", 3 * Chunk)]
    [InlineData("out.imgcv2", 0)]
    public async Task TargetPausedStoppedAndResumedEndsIdenticalWithWholeImageDigest(string name, long expectedCommitted)
    {
        byte[] data = Bytes(8 * Chunk);
        bool compressed = name.EndsWith(".imgcv2");
        CopyEndpoint source = Image(Write("source.img", data), data.Length);
        string target = Path.Combine(directory, name);
        var controller = new CopyExecutionController();

        CopyCompletionInfo first = await RunAsync(
            CopyPlanFactory.Create(source, Image(target, 0, compressed), hashAlgorithms: CopyHashAlgorithm.Sha256),
            controller: controller,
            onProgress: p =>
            {
                // The IsPaused check keeps a repeated report at the same count from pausing again
                // while a resume is pending.
                if (p.BytesCompleted == Chunk && !controller.IsPaused)
                {
                    controller.Pause();
                    // Resume runs on the thread pool after 150 ms; the assertion below accepts any
                    // recorded pause of 100 ms or more.
                    _ = Task.Delay(150).ContinueWith(_ => controller.Resume());
                }
                else if (p.BytesCompleted == 3 * Chunk)
                {
                    controller.RequestStop();
                }
            });

        Assert.Equal(CopyCompletionStatus.Stopped, first.Status);
        Assert.True(first.PausedElapsed >= TimeSpan.FromMilliseconds(100));
        Assert.Contains(log, line => line.Contains("paused"));
        // A stopped .imgcv2 keeps only whole 16 MiB blocks, so this one goes on from its first
        // checkpoint.
        long committed = compressed
            ? (await Imgcv2MetadataReader.ReadAsync(target)).LatestCheckpoint!.CommittedSourceOffsetBytes
            : new FileInfo(target).Length;
        // For .img the committed length is the file size at the stop request, 3 * Chunk = 196,608
        // bytes. For .imgcv2 no whole block was finished, so the checkpoint is 0.
        Assert.Equal(expectedCommitted, committed);

        // Source and target offsets both start at the committed length in Resume mode.
        // ReplayedBytes must equal that length, and the digest must match the whole source.
        CopyCompletionInfo second = await RunAsync(CopyPlanFactory.Create(source, Image(target, committed, compressed), committed, committed, ExistingTargetMode.Resume, hashAlgorithms: CopyHashAlgorithm.Sha256));

        Assert.Equal(CopyCompletionStatus.Completed, second.Status);
        Assert.Equal(committed, second.HashSummary!.ReplayedBytes);
        Assert.Equal(Hex(SHA256.Create(), data), second.HashSummary.Results.Single().HexDigest);
        if (compressed)
        {
            string back = Path.Combine(directory, "back.img");
            // A second engine run decodes the .imgcv2 back to raw bytes, reading the container as
            // a compressed source.
            await RunAsync(CopyPlanFactory.Create(Image(target, data.Length, true), Image(back, 0)));
            target = back;
        }

        Assert.Equal(data, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task ExistingTargetIsRefusedUnderCreateNew()
    {
        byte[] data = Bytes(Chunk);
        string target = Write("out.img", new byte[] { 1, 2, 3 });

        // With no existing-target mode given, the plan refuses a target that exists: the run
        // throws IOException and the three bytes already there stay untouched.
        await Assert.ThrowsAsync<IOException>(() => RunAsync(CopyPlanFactory.Create(Image(Write("source.img", data), data.Length), Image(target, 3))));

        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
    }

    /// <summary>
    /// Throws only for a read whose range, Position to Position + count, contains badOffset.
    /// Smaller reads around that offset succeed, which lets retries isolate the bad piece.
    /// </summary>
    private sealed class FaultySource(byte[] data, long badOffset, int hresult) : MemoryStream(data, false)
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (badOffset >= Position && badOffset < Position + count)
            {
                throw new IOException("Simulated unreadable sector.", hresult);
            }

            return base.Read(buffer, offset, count);
        }
    }

    private sealed class FaultyDriveFactory(byte[] data, long badOffset, int hresult) : EndpointStreamFactory
    {
        public override Task<Stream> OpenSourceReadAsync(CopyEndpoint endpoint, CancellationToken cancellationToken) =>
            Task.FromResult<Stream>(new FaultySource(data, badOffset, hresult));
    }

    [Theory]
    [InlineData(unchecked((int)0x8007001F), false)]
    [InlineData(unchecked((int)0x80070037), true)]
    public async Task PhysicalSourceReadFailureIsRecoveredIn4KPiecesUnlessTheDeviceIsGone(int hresult, bool deviceGone)
    {
        byte[] data = Bytes(4 * Chunk);
        CopyEndpoint drive = Image(@"\\.\PhysicalDrive9", data.Length, kind: EndpointKind.PhysicalDrive);
        string target = Path.Combine(directory, "drive.img");
        // The bad byte is at 75,536, inside the 64 KiB read that starts at 65,536. Read again in 4
        // KiB pieces, only the piece at 73,728 (Chunk + 8192) contains it, so those bytes become
        // zeros. With the device gone, the error reports 65,536, the start of the failing read.
        var factory = new FaultyDriveFactory(data, Chunk + 10_000, hresult);
        Task run = RunAsync(CopyPlanFactory.Create(drive, Image(target, 0)), factory);

        if (deviceGone)
        {
            PhysicalDeviceIoException exception = await Assert.ThrowsAsync<PhysicalDeviceIoException>(() => run);
            Assert.Equal(Chunk, exception.AbsoluteOffsetBytes);
            Assert.Equal(CopyCompletionStatus.Failed, factory.LastCompletionInfo!.Status);
            return;
        }

        await run;
        byte[] expected = (byte[])data.Clone();
        Array.Clear(expected, Chunk + 8192, 4096);
        Assert.Equal(expected, File.ReadAllBytes(target));
        Assert.Single(log, line => line.Contains("written as zeros"));
    }
}
