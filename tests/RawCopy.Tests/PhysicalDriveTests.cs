/*
 * Tests the physical drive catalog, the copy engine and volume locking against drives described by
 * files. Each PhysicalDriveN.img holds a drive's bytes, and the .txt beside it holds key = value
 * lines that the catalog reports. AddDrive writes both files and DrivesAsync lists the drives.
 * CopyAsync runs a plan through a fresh engine and returns the completion info its factory
 * recorded. The tests copy a drive to an image and back, compare the bytes, and check which side a
 * held volume blocks.
 */
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Win32.Devices;
using RawCopy.Win32.Imaging;

namespace RawCopy.Tests;

/// <summary>
/// Drives of the kernel32 stand-in: PhysicalDriveN.img files with a .txt beside each, in the folder
/// that RAWCOPY_STUB_DRIVES names.
/// </summary>
public sealed class PhysicalDriveTests : IDisposable
{
    /// <summary>
    /// 4 MiB per drive; this is also the size the catalog reports, as the first test asserts.
    /// </summary>
    private const int DriveBytes = 4 * 1024 * 1024;
    /// <summary>
    /// The first test shows model, firmware, serial, bus, removable and maxtransfer becoming the
    /// DeviceIdentity. The volume lines become the summary "E: DATA (NTFS), (FAT32)", where "-"
    /// leaves out the letter and label.
    /// </summary>
    private const string Described = """
        model = Stand-in SSD 480
        firmware = FW1.02
        serial = SIM0001
        bus = USB
        removable = yes
        maxtransfer = 131072
        volume = 1048576 2097152 E DATA NTFS
        volume = 3145728 1048576 - - FAT32
        """;

    private readonly string directory = Path.Combine(Path.GetTempPath(), "rawcopy-drives-" + Guid.NewGuid().ToString("N"));

    public PhysicalDriveTests()
    {
        Directory.CreateDirectory(directory);
        Environment.SetEnvironmentVariable("RAWCOPY_STUB_DRIVES", directory);
    }

    public void Dispose()
    {
        // Cleared so catalogs built after this test do not look in the deleted folder.
        Environment.SetEnvironmentVariable("RAWCOPY_STUB_DRIVES", null);
        Directory.Delete(directory, recursive: true);
    }

    /// <summary>
    /// Calls report synchronously on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// a captured context; log lines reach the list as they are reported.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    private byte[] AddDrive(int number, string description, bool random = true)
    {
        byte[] data = new byte[DriveBytes];
        if (random)
        {
            // Seeded by drive number; with random false the drive stays all zero, so a copy onto
            // it is visible.
            new Random(number).NextBytes(data);
        }

        File.WriteAllBytes(Path.Combine(directory, $"PhysicalDrive{number}.img"), data);
        File.WriteAllText(Path.Combine(directory, $"PhysicalDrive{number}.txt"), description);
        return data;
    }

    private static async Task<IReadOnlyList<CopyEndpoint>> DrivesAsync() =>
        await new PhysicalDriveCatalog().EnumeratePhysicalDrivesAsync(CancellationToken.None);

    /// <summary>
    /// Each call makes its own factory, so LastCompletionInfo belongs to this copy. Progress is
    /// discarded, and log messages are collected when a list is given.
    /// </summary>
    private static async Task<CopyCompletionInfo> CopyAsync(CopyPlan plan, List<string>? log = null)
    {
        var factory = new EndpointStreamFactory();
        await new CopyEngine(factory).ExecuteAsync(plan, new SyncProgress<CopyProgress>(_ => { }), new SyncProgress<CopyLogEntry>(e => log?.Add(e.Message)));
        return factory.LastCompletionInfo!;
    }

    /// <summary>
    /// The identity's model is the file name and its bus is "IMAGE-IMGCV2" or "IMAGE-RAW" according
    /// to compressed. Size is 0 for a new target and DriveBytes when an image is read back.
    /// </summary>
    private static CopyEndpoint Image(string path, long size, bool compressed) =>
        new(EndpointKind.ImageFile, path, new DeviceIdentity(Path.GetFileName(path), "", "", size, 512, compressed ? "IMAGE-IMGCV2" : "IMAGE-RAW", 0, false), compressed);

    [Fact]
    public async Task CatalogListsTheStandInDrivesWithTheirVolumes()
    {
        AddDrive(1, Described);
        // No drive 2 exists here, and the listed paths skip it.
        AddDrive(3, "sector = 4096\n", random: false);

        IReadOnlyList<CopyEndpoint> drives = await DrivesAsync();

        Assert.Equal(new[] { @"\\.\PhysicalDrive1", @"\\.\PhysicalDrive3" }, drives.Select(drive => drive.Path));
        Assert.Equal(new DeviceIdentity("Stand-in SSD 480", "FW1.02", "SIM0001", DriveBytes, 512, "USB", 131072, true), drives[0].Identity);
        Assert.Equal("E: DATA (NTFS), (FAT32)", drives[0].AssociatedVolumesSummary);
        Assert.Equal(4096, drives[1].Identity.SectorSize);
        // Drive 3's description has no volume lines, so AssociatedVolumes is null rather than
        // empty.
        Assert.Null(drives[1].AssociatedVolumes);
    }

    [Fact]
    public async Task DriveCopiesToImgcv2AndTheImageWritesBackToAnotherDriveByteIdentical()
    {
        byte[] data = AddDrive(1, Described);
        // Drive 2 starts all zero, so byte equality after the second copy proves the write.
        AddDrive(2, "model = Blank\n", random: false);
        IReadOnlyList<CopyEndpoint> drives = await DrivesAsync();
        string image = Path.Combine(directory, "drive1.imgcv2");

        CopyCompletionInfo toImage = await CopyAsync(CopyPlanFactory.Create(drives[0], Image(image, 0, compressed: true)));
        CopyCompletionInfo toDrive = await CopyAsync(CopyPlanFactory.Create(Image(image, DriveBytes, compressed: true), drives[1]));

        Assert.Equal(CopyCompletionStatus.Completed, toImage.Status);
        Assert.Equal(CopyCompletionStatus.Completed, toDrive.Status);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(directory, "PhysicalDrive2.img")));
        // The source volumes' flush events are recorded in the image with their detail.
        Assert.Contains(@"Flushed source volume E:\.", (await Imgcv2MetadataReader.ReadAsync(image)).LogText);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task HeldVolumeRaisesVolumeLockExceptionNamingItsHolder(bool sourceHeld)
    {
        const string held = "held = 2 4242 notepad.exe MainWindow\n";
        AddDrive(1, Described + (sourceHeld ? "\n" + held : string.Empty));
        AddDrive(2, "volume = 0 1048576 F - NTFS\n" + (sourceHeld ? string.Empty : held.Replace("held = 2", "held = 1")));
        IReadOnlyList<CopyEndpoint> drives = await DrivesAsync();

        // An unlocked source read is allowed, yet a held target still refuses.
        var exception = await Assert.ThrowsAsync<VolumeLockException>(() => CopyAsync(CopyPlanFactory.Create(drives[0], drives[1], allowUnlockedSourceRead: !sourceHeld)));

        Assert.Equal(sourceHeld, exception.IsSource);
        Assert.Equal(sourceHeld ? @"\\.\PhysicalDrive1" : @"\\.\PhysicalDrive2", exception.DevicePath);
        // Assert.Single requires exactly one candidate process.
        Assert.Equal(new LockingProcessInfo("notepad.exe", 4242, "MainWindow"), Assert.Single(exception.CandidateProcesses));
    }

    [Fact]
    public async Task AllowedUnlockedSourceReadCopiesAHeldSourceAndLogsTheBypass()
    {
        byte[] data = AddDrive(1, Described + "\nheld = 1 77 explorer.exe Explorer\n");
        string image = Path.Combine(directory, "drive1.img");
        var log = new List<string>();

        // 1000 is the source start offset: the image holds the drive's bytes from offset 1000 on,
        // 4194304 − 1000 = 4193304 bytes.
        CopyCompletionInfo completion = await CopyAsync(CopyPlanFactory.Create((await DrivesAsync())[0], Image(image, 0, compressed: false), 1000, allowUnlockedSourceRead: true), log);

        Assert.Equal(CopyCompletionStatus.Completed, completion.Status);
        Assert.Equal(data.Skip(1000), File.ReadAllBytes(image));
        // The bypass is logged, naming both the volume and the drive.
        Assert.Contains(log, line => line.Contains("E:\\ on \\\\.\\PhysicalDrive1 could not be locked"));
    }
}
