/*
 * Drives the command line end to end and checks both exit codes and file contents. Each test
 * instance gets its own temp folder and points the settings location into it. Run accepts the EULA
 * and Cli always adds --non-interactive. Test images are made through the CLI itself, and results
 * are compared byte for byte or by SHA-256 against the source. The outcomes tested use exit codes
 * 0, 2, 3 and 4; parse errors are checked directly against TryParse.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using RawCopy.App;

namespace RawCopy.Tests;

/// <summary>
/// The command line as Program joins it: CliCommandLine.TryParse, then CliRunner.RunAsync with the
/// settings store. The store lives under LocalApplicationData, which off Windows is XDG_DATA_HOME,
/// so the tests point that at their temp folder.
/// </summary>
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// A fresh GUID per test instance keeps the temp folders of tests that run in parallel apart.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "rawcopy-cli-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so Dispose can restore it, because environment variables are shared by the whole
    /// process.
    /// </summary>
    private readonly string? previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly AppSettingsStore settingsStore;

    public CliTests()
    {
        Directory.CreateDirectory(directory);
        // Set before the store is constructed, so the settings, including EULA acceptance, live
        // under this test's folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(directory, "settings"));
        settingsStore = new AppSettingsStore();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
        // A recursive delete removes both the images and the settings folder.
        Directory.Delete(directory, recursive: true);
    }

    private string P(string name) => Path.Combine(directory, name);

    private async Task<int> Cli(params string[] args)
    {
        // A parse failure fails the test with the parser's own error as the message. --reset-eula
        // is handled here before the run, as the CLI entry point does.
        Assert.True(CliCommandLine.TryParse(args.Concat(new[] { "--non-interactive" }).ToArray(), out var options, out var error), error);
        if (options.ResetEula)
        {
            settingsStore.ResetEula();
        }

        return await CliRunner.RunAsync(options, settingsStore);
    }

    /// <summary>
    /// Only Run accepts the EULA; Cli leaves it alone so the EULA test can exercise the gate.
    /// </summary>
    private Task<int> Run(params string[] args) => Cli(new[] { "--accept-eula" }.Concat(args).ToArray());

    private async Task<string> MakeSource(string name = "source.img", string size = "4M")
    {
        // The seed is the length of the name, so "source.img" gets seed 10 and "other.img" seed 9,
        // giving the two images different content.
        Assert.Equal(0, await Run("--make-test-image", P(name), "--size", size, "--layout", "random", "--seed", name.Length.ToString()));
        return P(name);
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    [Fact]
    public async Task MakeTestImageWritesTheLayoutAtTheSize()
    {
        // 1000 bytes is not a whole number of 512-byte sectors, so sector 1 begins at offset 512
        // and is cut off after 488 bytes. That is why exactly 488 bytes are read for the label.
        Assert.Equal(0, await Run("--make-test-image", P("t.img"), "--size", "1000", "--layout", "sectortext", "--seed", "9"));

        byte[] bytes = File.ReadAllBytes(P("t.img"));
        Assert.Equal(1000, bytes.Length);
        Assert.StartsWith("SECTOR 000000000001 OFFSET 0000000000000512 SEED 0000000009", System.Text.Encoding.ASCII.GetString(bytes, 512, 488));
    }

    [Fact]
    public async Task ResearchSetIsMadeAndItsCheckComparesEachImgcWithItsRawImage()
    {
        Assert.Equal(0, await Run("--make-imgc-research-set", P("set"), "--seed", "1"));
        Assert.Contains(Sha256(P("set/imgc-research-mixed-64KiB-32MiB.img")), File.ReadAllText(P("set/imgc-research-manifest.txt")));

        // This container decodes to 100,000 zero bytes followed by "ABCDABCD", as good.img shows.
        byte[] container = LegacyImgcTests.Container(LegacyImgcTests.Record("omg!", LegacyImgcTests.ZeroPayload(100_000)), LegacyImgcTests.Record("lol!", LegacyImgcTests.AbcdTwiceBlock));
        File.WriteAllBytes(P("good.imgc"), container);
        File.WriteAllBytes(P("good.img"), new byte[100_000].Concat("ABCDABCD"u8.ToArray()).ToArray());
        File.WriteAllBytes(P("bad.imgc"), container);
        // bad.img has the same length as good.img but zeros in the last 8 bytes, so the check
        // reports a mismatch with exit 2. Once bad.imgc is removed the check passes and writes
        // good.decoded.img.
        File.WriteAllBytes(P("bad.img"), new byte[100_008]);
        Assert.Equal(2, await Run("--verify-imgc-research-set", directory));

        File.Delete(P("bad.imgc"));
        Assert.Equal(0, await Run("--verify-imgc-research-set", directory));
        Assert.Equal(Sha256(P("good.img")), Sha256(P("good.decoded.img")));
    }

    [Fact]
    public async Task RawRunCopiesAtTheOffsetsAndLogsTheHash()
    {
        string source = await MakeSource();
        Assert.Equal(0, await Run("--run", "--source", source, "--target", P("out.img"), "--source-offset", "1M", "--target-offset", "512K", "--hash", "sha256", "--save-log", P("run.log")));

        // With a 4 MiB source, a 1 MiB source offset and a 512 KiB target offset, 3 MiB is copied,
        // so the output is 512 KiB of zeros followed by 3 MiB of source data, 3.5 MiB in all.
        byte[] expected = new byte[512 * 1024].Concat(File.ReadAllBytes(source).Skip(1024 * 1024)).ToArray();
        Assert.Equal(expected, File.ReadAllBytes(P("out.img")));
        using var sha = SHA256.Create();
        // The logged hash covers only the 3 MiB that was copied, which starts at 512 KiB in the
        // output.
        Assert.Contains(Convert.ToHexString(sha.ComputeHash(expected, 512 * 1024, expected.Length - 512 * 1024)), File.ReadAllText(P("run.log")), StringComparison.OrdinalIgnoreCase);
        // Exit 3 when the target exists and --overwrite is not given. The overwrite run has no
        // offsets, so the whole file then matches the source.
        Assert.Equal(3, await Run("--run", "--source", source, "--target", P("out.img")));
        Assert.Equal(0, await Run("--run", "--source", source, "--target", P("out.img"), "--overwrite"));
        Assert.Equal(Sha256(source), Sha256(P("out.img")));
    }

    [Fact]
    public async Task ReadOnlyRunAndImgcSourceRun()
    {
        string source = await MakeSource();
        // Without --target the run is read-only, and its log holds the MD5 of the whole source.
        Assert.Equal(0, await Run("--run", "--source", source, "--hash", "md5", "--save-log", P("ro.log")));
        using var md5 = MD5.Create();
        Assert.Contains(Convert.ToHexString(md5.ComputeHash(File.ReadAllBytes(source))), File.ReadAllText(P("ro.log")), StringComparison.OrdinalIgnoreCase);

        File.WriteAllBytes(P("legacy.imgc"), LegacyImgcTests.Container(LegacyImgcTests.Record("omg!", LegacyImgcTests.ZeroPayload(100_000)), LegacyImgcTests.Record("lol!", LegacyImgcTests.AbcdTwiceBlock)));
        Assert.Equal(0, await Run("--run", "--source", P("legacy.imgc"), "--target", P("legacy.img")));
        Assert.Equal(new byte[100_000].Concat("ABCDABCD"u8.ToArray()), File.ReadAllBytes(P("legacy.img")));
    }

    [Fact]
    public async Task Imgcv2TargetIsInspectedAnnotatedAndReadBack()
    {
        string source = await MakeSource();
        File.WriteAllText(P("notes.txt"), "first notes");
        Assert.Equal(0, await Run("--run", "--source", source, "--target", P("a.imgcv2"), "--hash", "sha256", "--job-tag", "CASE-1", "--notes-file", P("notes.txt")));
        // The annotation adds CASE-2, so the job history shows the first notes and CASE-1, while
        // the latest job shows CASE-2.
        Assert.Equal(0, await Run("--annotate", P("a.imgcv2"), "--job-tag", "CASE-2"));
        Assert.Equal(0, await Run("--inspect", P("a.imgcv2"), "--dump-metadata", P("meta.txt"), "--dump-log", P("log.txt"), "--dump-job-history", P("history.txt"), "--dump-latest-job", P("latest.txt")));

        Assert.Contains(P("a.imgcv2"), File.ReadAllText(P("meta.txt")));
        Assert.NotEqual("No embedded log found.", File.ReadAllText(P("log.txt")));
        string history = File.ReadAllText(P("history.txt"));
        Assert.Contains("first notes", history);
        Assert.Contains("CASE-1", history);
        Assert.Contains("CASE-2", File.ReadAllText(P("latest.txt")));

        Assert.Equal(0, await Run("--run", "--source", P("a.imgcv2"), "--target", P("back.img")));
        Assert.Equal(Sha256(source), Sha256(P("back.img")));

        // A cut-off container is refused as a source unless salvage is allowed; its missing tail reads as zeros.
        File.WriteAllBytes(P("cut.imgcv2"), File.ReadAllBytes(P("a.imgcv2")).Take(1024 * 1024).ToArray());
        Assert.Equal(3, await Run("--run", "--source", P("cut.imgcv2"), "--target", P("cut.img")));
        Assert.Equal(0, await Run("--run", "--source", P("cut.imgcv2"), "--target", P("cut.img"), "--allow-damaged-imgcv2"));
        // The salvaged image still has the full source length, because its missing tail is filled
        // with zeros.
        Assert.Equal(new FileInfo(source).Length, new FileInfo(P("cut.img")).Length);
    }

    [Theory]
    [InlineData("out.img")]
    [InlineData("out.imgcv2")]
    public async Task StopThenResumeGivesTheWholeImage(string target)
    {
        string source = await MakeSource("source.img", "8M");
        // Exit 4 marks the run stopped after 3 MiB of the 8 MiB. The resumed run's log holds the
        // hash of the whole source, so the hash spans both runs.
        Assert.Equal(4, await Run("--run", "--source", source, "--target", P(target), "--hash", "sha256", "--stop-after-bytes", "3M"));
        Assert.Equal(0, await Run("--run", "--source", source, "--target", P(target), "--hash", "sha256", "--resume", "--save-log", P("resume.log")));

        Assert.Contains(Sha256(source), File.ReadAllText(P("resume.log")), StringComparison.OrdinalIgnoreCase);
        string raw = P(target);
        // An .imgcv2 target is first expanded to raw by another run, so the comparison is made on
        // plain bytes.
        if (target.EndsWith(".imgcv2"))
        {
            raw = P("back.img");
            Assert.Equal(0, await Run("--run", "--source", P(target), "--target", raw));
        }

        Assert.Equal(Sha256(source), Sha256(raw));
    }

    [Theory]
    [InlineData("other.img", "sha256")]
    [InlineData("source.img", "md5")]
    public async Task ResumeRefusesAnotherSourceOrHashSelection(string resumeSource, string resumeHash)
    {
        string source = await MakeSource("source.img");
        await MakeSource("other.img");
        Assert.Equal(4, await Run("--run", "--source", source, "--target", P("a.imgcv2"), "--hash", "sha256", "--stop-after-bytes", "1M"));
        long length = new FileInfo(P("a.imgcv2")).Length;

        // Resuming with another source or another hash selection is refused with exit 3, and the
        // container's length stays as it was.
        Assert.Equal(3, await Run("--run", "--source", P(resumeSource), "--target", P("a.imgcv2"), "--hash", resumeHash, "--resume"));
        Assert.Equal(length, new FileInfo(P("a.imgcv2")).Length);
    }

    [Fact]
    public async Task InjectedReadFailuresAreRecoveredOrZeroFilledAndLogged()
    {
        string source = await MakeSource();
        // Both injected offsets are shown in the log with thousands separators. The plain read
        // failure at 1,000,000 is recovered, so those bytes match the source.
        Assert.Equal(0, await Run("--run", "--source", source, "--target", P("out.img"), "--inject-read-failures", "1000000", "--inject-4k-failures", "2100000", "--save-log", P("run.log")));

        byte[] expected = File.ReadAllBytes(source);
        // The 4K failure at 2,100,000 falls in the 4096-byte block that starts at 2,097,152 (512 ×
        // 4096), and that whole block is filled with zeros.
        Array.Clear(expected, 2_097_152, 4096);
        Assert.Equal(expected, File.ReadAllBytes(P("out.img")));
        string log = File.ReadAllText(P("run.log"));
        Assert.Contains("2,097,152", log);
        Assert.Contains("1,000,000", log);
    }

    [Fact]
    public async Task EulaGateStopsNonInteractiveRunsUntilAccepted()
    {
        // Without --accept-eula a non-interactive run stops with exit 2 before writing anything.
        Assert.Equal(2, await Cli("--reset-eula", "--make-test-image", P("t.img"), "--size", "4K"));
        Assert.False(File.Exists(P("t.img")));

        Assert.Equal(0, await Cli("--accept-eula", "--make-test-image", P("t.img"), "--size", "4K"));
        // Acceptance persists in the store, so a later call with no flag succeeds, and a new store
        // sees it too.
        Assert.Equal(0, await Cli("--make-test-image", P("t2.img"), "--size", "4K"));
        Assert.True(new AppSettingsStore().IsEulaAccepted());
    }

    [Theory]
    [InlineData("--run", "--run requires --source")]
    [InlineData("--run --source a.img --target b.img --resume --overwrite", "--resume or --overwrite")]
    [InlineData("--run --source a.img --target b.img --job-tag x", "only for .imgcv2 targets")]
    [InlineData("--run --source a.img --target-mode readonly --stop-after-bytes 1M", "Read Only mode does not support --stop-after-bytes")]
    [InlineData("--inspect a.imgcv2 --annotate a.imgcv2", "Only one primary CLI command")]
    [InlineData("--make-test-image t.img --size 0", "requires an output path and --size")]
    [InlineData("--inject-4k-failures 4K", "Fault injection requires --source")]
    [InlineData("--hash ,", "At least one valid hash algorithm")]
    [InlineData("--hash crc32", "Unsupported hash algorithm 'crc32'")]
    [InlineData("--run --source a.img --target b.img --inject-read-failures 1x", "Invalid offset value '1x'")]
    [InlineData("--bogus", "Unknown argument '--bogus'")]
    public void ParseErrorsAreReported(string commandLine, string expected)
    {
        // The command line is split on single spaces; each case must fail, and its error must
        // contain the expected fragment.
        Assert.False(CliCommandLine.TryParse(commandLine.Split(' '), out _, out var error));
        Assert.Contains(expected, error);
    }
}
