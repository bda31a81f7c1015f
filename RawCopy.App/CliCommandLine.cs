/*
 * Turns the process argument array into a CliCommandLine that holds the chosen command mode and
 * its settings. TryParse walks the tokens once and stores each flag and its value in a private
 * mutable Builder. Flags that start a primary command go through TrySetCommand, so at most one
 * distinct command is chosen. After the loop, Builder.Validate checks rules that involve more than
 * one flag and fills in derived values. Build then copies everything into init-only properties and
 * rewrites path values. On any failure TryParse returns false with a message and a default
 * instance. Helpers parse byte sizes with K/M/G/T suffixes, comma-separated offset lists, target
 * modes and test-image layouts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RawCopy.Core;

namespace RawCopy.App;

/// <summary>
/// TryParse creates instances in two ways: through Builder.Build after validation succeeds, or as a
/// bare new instance on every failure path. Callers should use the result only when TryParse
/// returned true.
/// </summary>
internal sealed class CliCommandLine
{
    /// <summary>
    /// This is an expression-bodied property, so the title and the verbatim text are concatenated
    /// again on every read. Nothing in the parser reads this text, so editing it does not change
    /// which flags are accepted.
    /// </summary>
    public static string HelpText => AppIdentity.CommandLineHelpTitle + @"

General
  /?
  --help
            Show this help and exit.
  --reset-eula
            Clear the saved EULA acceptance so the license agreement is shown again on the next launch.
  --no-elevation
            Run without requesting administrator privileges.
  --test-menu
            Start the file-only test menu instead of the normal main form. Supports raw sector-fill output and imgcv2 benchmark-set generation.
  --accept-eula
            Accept the EULA for this machine and continue.
  --non-interactive
            Never show UI prompts. Fail with an exit code instead.

File-only execution
  --run --source <path> [--target <path>] [--target-mode img|imgcv2|readonly]
            Run a file-backed imaging job without opening the GUI. Source files may be .imgcv2, legacy .imgc, or any other raw image file such as .img, .iso, .bin, or .dd.
  --resume
            Resume an existing raw .img or .imgcv2 target.
  --overwrite
            Start a new acquisition and replace the existing target.
  --source-offset <bytes>
  --target-offset <bytes>
            Use explicit byte offsets.
  --hash <md5,sha1,sha256,sha512>
            Enable one or more hashes.
  --job-tag <text>
  --notes-file <path>
  --notes-text <text>
            Initial Job Tag / Notes for .imgcv2 targets only.
  --save-log <path>
            Save the session log to a text file.
  --stop-after-bytes <bytes>
            Stop cleanly for resume later after the specified committed byte count.
  --simulate-physical-source
            Treat the source file as a physical-drive-like source to exercise recovery logic.
  --allow-damaged-imgcv2
            Allow salvage reads from a structurally inconsistent .imgcv2 source. Missing logical tail bytes will be zero-filled.
  --inject-read-failures <offsets>
  --inject-4k-failures <offsets>
            Comma-separated byte offsets for simulated read failures.

Utilities
  --make-test-image <path> --size <bytes> [--layout mixed|zero|ff|random|patterned|sectortext] [--seed <int>]
            Create a deterministic dummy image file.
  --make-imgc-research-set <dir> [--seed <int>]
            Create a deterministic set of raw .img files tailored for manual conversion to legacy .imgc in v1.
  --verify-imgc-research-set <dir>
            Decode sibling legacy .imgc files in the specified folder and compare them against the raw .img files.
  --inspect <path> [--dump-metadata <path>] [--dump-log <path>] [--dump-job-history <path>] [--dump-latest-job <path>]
            Inspect an .imgcv2 file and optionally export its metadata/log/history.
  --annotate <path> [--job-tag <text>] [--notes-file <path> | --notes-text <text>]
            Apply a Job Tag / Notes change to an existing .imgcv2 file.
  --capture-ui [<dir>]
            Capture PNG screenshots of the main form and key dialogs for layout review.";

    /// <summary>
    /// This stays None unless one of the primary command flags was parsed. IsCliCommand is derived
    /// from it.
    /// </summary>
    public CliCommandKind Command { get; init; }

    public bool ShowHelp { get; init; }

    public bool ResetEula { get; init; }

    public bool NoElevation { get; init; }

    public bool TestMenu { get; init; }

    public bool AcceptEula { get; init; }

    public bool NonInteractive { get; init; }

    /// <summary>
    /// On Windows, Build rewrites a mount-style value here, so "/mnt/e/x.img" becomes "E:\x.img".
    /// Other values are kept as typed.
    /// </summary>
    public string? SourcePath { get; init; }

    public string? TargetPath { get; init; }

    /// <summary>
    /// For the Run command, Validate never leaves this Unspecified. It derives img, imgcv2 or
    /// read-only from the target path when no --target-mode was given.
    /// </summary>
    public CliTargetMode TargetMode { get; init; }

    public bool Resume { get; init; }

    public bool Overwrite { get; init; }

    /// <summary>
    /// This is null when the flag is absent. When it is set, the value is never negative, because
    /// TryParseByteSize rejects negative numbers.
    /// </summary>
    public long? SourceOffsetBytes { get; init; }

    public long? TargetOffsetBytes { get; init; }

    /// <summary>
    /// The raw --hash text is kept unparsed. Validate only checks that CopyHashingSession finds at
    /// least one algorithm in it, so callers must parse it again.
    /// </summary>
    public string? HashAlgorithmsText { get; init; }

    public string? JobTag { get; init; }

    public string? NotesFilePath { get; init; }

    public string? NotesText { get; init; }

    public string? SaveLogPath { get; init; }

    /// <summary>
    /// This is null when the flag is absent. Validate rejects it in read-only mode because that
    /// mode has no target to resume.
    /// </summary>
    public long? StopAfterBytes { get; init; }

    /// <summary>
    /// Validate forces this to true whenever either fault-injection list is non-empty, even if the
    /// flag itself was not given.
    /// </summary>
    public bool SimulatePhysicalSource { get; init; }

    public bool AllowDamagedImgcv2 { get; init; }

    /// <summary>
    /// This is never null. It is an empty array when the flag is absent or its text is blank.
    /// Otherwise it holds the parsed offsets in the order typed, with duplicates kept.
    /// </summary>
    public IReadOnlyList<long> InjectReadFailureOffsets { get; init; } = Array.Empty<long>();

    public IReadOnlyList<long> Inject4kFailureOffsets { get; init; } = Array.Empty<long>();

    public string? TestImagePath { get; init; }

    public long? TestImageSizeBytes { get; init; }

    public CliTestImageLayout TestImageLayout { get; init; }

    /// <summary>
    /// The default of 12345 matches Builder's default, so a run without --seed still produces the
    /// same image every time.
    /// </summary>
    public int TestImageSeed { get; init; } = 12345;

    public string? ImgcResearchSetDirectory { get; init; }

    public string? VerifyImgcResearchSetDirectory { get; init; }

    public string? InspectPath { get; init; }

    public string? DumpMetadataPath { get; init; }

    public string? DumpLogPath { get; init; }

    public string? DumpJobHistoryPath { get; init; }

    public string? DumpLatestJobPath { get; init; }

    public string? AnnotatePath { get; init; }

    /// <summary>
    /// This is null when --capture-ui is followed by nothing, or by a token that
    /// TryTakeOptionalValue treats as a flag.
    /// </summary>
    public string? CaptureUiDirectory { get; init; }

    public bool IsCliCommand => Command != CliCommandKind.None;

    /// <summary>
    /// Flags may appear in any order because the rules that span flags are checked only after the
    /// whole array is read. A value flag given twice keeps its last value. On the first error the
    /// method stops and returns false with a message; later tokens are never examined.
    /// </summary>
    public static bool TryParse(
        string[] args,
        out CliCommandLine options,
        out string? error)
    {
        var builder = new Builder();
        error = null;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            // Only the flag token is lowercased for matching, so "--RUN" works. Values taken by
            // TryTakeValue keep their original case.
            switch (arg.ToLowerInvariant())
            {
                case "/?":
                case "--help":
                    builder.ShowHelp = true;
                    break;

                case "--reset-eula":
                    builder.ResetEula = true;
                    break;

                case "--no-elevation":
                    builder.NoElevation = true;
                    break;

                case "--test-menu":
                    builder.TestMenu = true;
                    break;

                case "--accept-eula":
                    builder.AcceptEula = true;
                    break;

                case "--non-interactive":
                    builder.NonInteractive = true;
                    break;

                // --run takes no value of its own. Its inputs come from --source, --target and the
                // other job flags, which Validate checks later.
                case "--run":
                    if (!builder.TrySetCommand(CliCommandKind.Run, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    break;

                case "--make-test-image":
                    if (!builder.TrySetCommand(CliCommandKind.MakeTestImage, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    // The token after the flag becomes the path, whatever it looks like. Validate
                    // rejects the command only if that path is blank.
                    if (!TryTakeValue(args, ref i, out var testImagePath, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.TestImagePath = testImagePath;
                    break;

                case "--inspect":
                    if (!builder.TrySetCommand(CliCommandKind.Inspect, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    if (!TryTakeValue(args, ref i, out var inspectPath, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.InspectPath = inspectPath;
                    break;

                case "--make-imgc-research-set":
                    if (!builder.TrySetCommand(CliCommandKind.MakeImgcResearchSet, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    if (!TryTakeValue(args, ref i, out var imgcResearchSetDirectory, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.ImgcResearchSetDirectory = imgcResearchSetDirectory;
                    break;

                case "--verify-imgc-research-set":
                    if (!builder.TrySetCommand(CliCommandKind.VerifyImgcResearchSet, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    if (!TryTakeValue(args, ref i, out var verifyImgcResearchSetDirectory, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.VerifyImgcResearchSetDirectory = verifyImgcResearchSetDirectory;
                    break;

                case "--annotate":
                    if (!builder.TrySetCommand(CliCommandKind.Annotate, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    if (!TryTakeValue(args, ref i, out var annotatePath, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.AnnotatePath = annotatePath;
                    break;

                case "--capture-ui":
                    if (!builder.TrySetCommand(CliCommandKind.CaptureUi, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    // Optional directory argument: use next token if it doesn't look like a flag
                    if (TryTakeOptionalValue(args, ref i, out var captureUiDir))
                    {
                        // When no value follows, CaptureUiDirectory stays null, and Validate
                        // accepts that for this command.
                        builder.CaptureUiDirectory = captureUiDir;
                    }
                    break;

                case "--source":
                    if (!TryTakeValue(args, ref i, out var source, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.SourcePath = source;
                    break;

                case "--target":
                    if (!TryTakeValue(args, ref i, out var target, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.TargetPath = target;
                    break;

                case "--target-mode":
                    if (!TryTakeValue(args, ref i, out var targetMode, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    // TryParseTargetMode reports no error text of its own, so the message is built
                    // here from the value the user typed.
                    if (!TryParseTargetMode(targetMode, out var parsedTargetMode))
                    {
                        error = $"Unsupported target mode '{targetMode}'.";
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.TargetMode = parsedTargetMode;
                    break;

                case "--resume":
                    builder.Resume = true;
                    break;

                case "--overwrite":
                    builder.Overwrite = true;
                    break;

                // Offsets go through TryTakeByteValue, so suffixes are accepted: "--source-offset
                // 1M" becomes 1048576.
                case "--source-offset":
                    if (!TryTakeByteValue(args, ref i, out var sourceOffset, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.SourceOffsetBytes = sourceOffset;
                    break;

                case "--target-offset":
                    if (!TryTakeByteValue(args, ref i, out var targetOffset, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.TargetOffsetBytes = targetOffset;
                    break;

                case "--hash":
                    if (!TryTakeValue(args, ref i, out var hashText, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.HashAlgorithmsText = hashText;
                    break;

                case "--job-tag":
                    if (!TryTakeValue(args, ref i, out var jobTag, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.JobTag = jobTag;
                    break;

                case "--notes-file":
                    if (!TryTakeValue(args, ref i, out var notesFile, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.NotesFilePath = notesFile;
                    break;

                case "--notes-text":
                    if (!TryTakeValue(args, ref i, out var notesText, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.NotesText = notesText;
                    break;

                case "--save-log":
                    if (!TryTakeValue(args, ref i, out var saveLogPath, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.SaveLogPath = saveLogPath;
                    break;

                case "--stop-after-bytes":
                    if (!TryTakeByteValue(args, ref i, out var stopAfterBytes, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.StopAfterBytes = stopAfterBytes;
                    break;

                case "--simulate-physical-source":
                    builder.SimulatePhysicalSource = true;
                    break;

                case "--allow-damaged-imgcv2":
                    builder.AllowDamagedImgcv2 = true;
                    break;

                case "--inject-read-failures":
                    // The || short-circuits. If the value is missing, error holds TryTakeValue's
                    // message and the list is not parsed. If an entry is invalid, error holds
                    // TryParseOffsetList's message.
                    if (!TryTakeValue(args, ref i, out var readFailures, out error) ||
                        !TryParseOffsetList(readFailures, out var parsedReadFailures, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    // Blank text yields an empty list here. An empty list neither requires
                    // --source nor turns on physical-source simulation in Validate.
                    builder.InjectReadFailureOffsets = parsedReadFailures;
                    break;

                case "--inject-4k-failures":
                    if (!TryTakeValue(args, ref i, out var fourKFailures, out error) ||
                        !TryParseOffsetList(fourKFailures, out var parsedFourKFailures, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.Inject4kFailureOffsets = parsedFourKFailures;
                    break;

                case "--size":
                    if (!TryTakeByteValue(args, ref i, out var testImageSize, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.TestImageSizeBytes = testImageSize;
                    break;

                case "--layout":
                    if (!TryTakeValue(args, ref i, out var layoutText, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    if (!TryParseLayout(layoutText, out var parsedLayout))
                    {
                        error = $"Unsupported test image layout '{layoutText}'.";
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.TestImageLayout = parsedLayout;
                    break;

                case "--seed":
                    // The seed is a plain invariant integer, with no byte suffixes, so "1K" is
                    // rejected. If the value is missing, error is already set and ??= keeps it. If
                    // the value is present but not an integer, error is null at this point, so the
                    // invalid-seed message is used.
                    if (!TryTakeValue(args, ref i, out var seedText, out error) ||
                        !int.TryParse(seedText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seed))
                    {
                        error ??= $"Invalid seed value '{seedText}'.";
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.TestImageSeed = seed;
                    break;

                case "--dump-metadata":
                    if (!TryTakeValue(args, ref i, out var dumpMetadataPath, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.DumpMetadataPath = dumpMetadataPath;
                    break;

                case "--dump-log":
                    if (!TryTakeValue(args, ref i, out var dumpLogPath, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.DumpLogPath = dumpLogPath;
                    break;

                case "--dump-job-history":
                    if (!TryTakeValue(args, ref i, out var dumpJobHistoryPath, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.DumpJobHistoryPath = dumpJobHistoryPath;
                    break;

                case "--dump-latest-job":
                    if (!TryTakeValue(args, ref i, out var dumpLatestJobPath, out error))
                    {
                        options = new CliCommandLine();
                        return false;
                    }
                    builder.DumpLatestJobPath = dumpLatestJobPath;
                    break;

                // Any token that is not a known flag fails the whole parse, including a stray
                // value that no flag consumed.
                default:
                    error = $"Unknown argument '{arg}'.";
                    options = new CliCommandLine();
                    return false;
            }
        }

        // Validate runs once, after all tokens are read. It may also change the Builder: it fills
        // in TargetMode and SimulatePhysicalSource. Build must therefore come after it.
        if (!builder.Validate(out error))
        {
            options = new CliCommandLine();
            return false;
        }

        options = builder.Build();
        return true;
    }

    /// <summary>
    /// The next token is consumed unconditionally, even if it starts with "--". Advancing index
    /// makes the caller's loop skip that token. When no token is left, the message quotes the flag
    /// exactly as typed, in its original case.
    /// </summary>
    private static bool TryTakeValue(
        string[] args,
        ref int index,
        out string value,
        out string? error)
    {
        if (index + 1 >= args.Length)
        {
            value = string.Empty;
            error = $"Missing value for '{args[index]}'.";
            return false;
        }

        index++;
        value = args[index];
        error = null;
        return true;
    }

    /// <summary>
    /// A following token counts as a flag when it starts with '-' or equals "/?". In that case it
    /// is left for the main loop, so a value starting with '-' cannot be passed this way.
    /// </summary>
    private static bool TryTakeOptionalValue(
        string[] args,
        ref int index,
        out string? value)
    {
        // Returns true if a non-flag argument follows the current position.
        value = null;
        if (index + 1 >= args.Length)
        {
            return false;
        }

        var next = args[index + 1];
        if (next.StartsWith('-') || next == "/?")
        {
            return false;
        }

        index++;
        value = args[index];
        return true;
    }

    /// <summary>
    /// On failure, value is 0 and error holds either the missing-value message or the invalid-byte
    /// message. Callers check only the returned bool.
    /// </summary>
    private static bool TryTakeByteValue(
        string[] args,
        ref int index,
        out long value,
        out string? error)
    {
        value = 0;
        if (!TryTakeValue(args, ref index, out var text, out error))
        {
            return false;
        }

        if (!TryParseByteSize(text, out value))
        {
            error = $"Invalid byte value '{text}'.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Matching trims and ignores case. "raw" is an alias for img, and "read-only" and "read_only"
    /// are aliases for readonly. Unknown text returns Unspecified with false.
    /// </summary>
    private static bool TryParseTargetMode(string text, out CliTargetMode mode)
    {
        switch (text.Trim().ToLowerInvariant())
        {
            case "img":
            case "raw":
                mode = CliTargetMode.Img;
                return true;

            case "imgcv2":
                mode = CliTargetMode.Imgcv2;
                return true;

            case "readonly":
            case "read-only":
            case "read_only":
                mode = CliTargetMode.ReadOnly;
                return true;

            default:
                mode = CliTargetMode.Unspecified;
                return false;
        }
    }

    /// <summary>
    /// The Mixed value set on failure is never stored, because the caller fails the parse when this
    /// returns false.
    /// </summary>
    private static bool TryParseLayout(string text, out CliTestImageLayout layout)
    {
        switch (text.Trim().ToLowerInvariant())
        {
            case "mixed":
                layout = CliTestImageLayout.Mixed;
                return true;

            case "zero":
                layout = CliTestImageLayout.Zero;
                return true;

            case "ff":
                layout = CliTestImageLayout.Ff;
                return true;

            case "random":
                layout = CliTestImageLayout.Random;
                return true;

            case "patterned":
            case "pattern":
                layout = CliTestImageLayout.Patterned;
                return true;

            case "sector":
            case "sectortext":
            case "sector-text":
                layout = CliTestImageLayout.SectorText;
                return true;

            default:
                layout = CliTestImageLayout.Mixed;
                return false;
        }
    }

    /// <summary>
    /// Commas and underscores are removed before any other step. "1,048,576" becomes 1048576, and
    /// "4_K" becomes "4K", which is 4096. TryParseOffsetList calls this method too, and it is
    /// public.
    /// </summary>
    public static bool TryParseByteSize(string text, out long value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim().Replace(",", string.Empty)
            .Replace("_", string.Empty);
        long multiplier = 1;

        // A single trailing letter is a binary unit: "4K" is 4096 and "2G" is 2147483648. Any
        // other letter fails, so "2KB", "10B" and "1k5" are rejected. A bare "K", or only
        // separators, leaves an empty string, which the parse below rejects.
        if (normalized.Length > 0 && char.IsLetter(normalized[^1]))
        {
            var unit = char.ToUpperInvariant(normalized[^1]);
            normalized = normalized[..^1];
            multiplier = unit switch
            {
                'K' => 1024L,
                'M' => 1024L * 1024,
                'G' => 1024L * 1024 * 1024,
                'T' => 1024L * 1024 * 1024 * 1024,
                _ => -1
            };
            // A letter other than K, M, G or T maps to -1, so any other suffix fails here before
            // the number is parsed.
            if (multiplier < 0)
            {
                return false;
            }
        }

        // NumberStyles.Integer allows surrounding spaces and a sign. "4 K" leaves "4 ", which
        // parses to 4 and gives 4096, and "+5" gives 5. Negative results are rejected, but "-0"
        // parses to 0 and is accepted.
        if (!long.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed < 0)
        {
            return false;
        }

        // The checked multiply turns overflow into a rejection instead of a wrapped value.
        // "8388607T" fits in a long, while "8388608T" equals 2^63 and fails.
        try
        {
            value = checked(parsed * multiplier);
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Blank text succeeds with an empty list. The text is split on commas with empty entries
    /// dropped, so "4096,,8192" gives two offsets. Because commas split entries, thousands
    /// separators cannot be used here: "1,048,576" gives three offsets: 1, 48 and 576.
    /// </summary>
    private static bool TryParseOffsetList(
        string text,
        out IReadOnlyList<long> values,
        out string? error)
    {
        values = Array.Empty<long>();
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var parsed = new List<long>();
        foreach (var part in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = part.Trim();
            // Each entry goes through TryParseByteSize, so "4K,1M" gives 4096 and 1048576. The
            // first bad entry fails the whole list and is quoted in the message.
            if (!TryParseByteSize(trimmed, out var value))
            {
                error = $"Invalid offset value '{trimmed}'.";
                return false;
            }

            parsed.Add(value);
        }

        // Entries stay in the order typed, and duplicates are not removed.
        values = parsed;
        return true;
    }

    /// <summary>
    /// The rewrite happens only on Windows. A null or blank value is returned unchanged, so a
    /// missing optional path stays null.
    /// </summary>
    private static string? NormalizePathValue(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        if (OperatingSystem.IsWindows())
        {
            // Convert mount-style paths such as "/mnt/e/..." back to "E:\...".
            var normalized = path.Replace('/', '\\');
            // The length of at least 7 guarantees that indexes 5 and 6 exist. The drive must be
            // one letter followed by a separator, so "/mnt/e" and "/mnt/ee/x" do not match. The
            // prefix check ignores case, so "/MNT/e/x" does match.
            if (normalized.Length >= 7 &&
                normalized.StartsWith(@"\mnt\", StringComparison.OrdinalIgnoreCase) &&
                char.IsLetter(normalized[5]) &&
                normalized[6] == '\\')
            {
                // Tracing "/mnt/e/data/x.img": it becomes "\mnt\e\data\x.img", index 5 holds 'e',
                // and the result is "E:" plus "\data\x.img". When the pattern does not match, the
                // original path is returned with its forward slashes, not the converted string.
                return $"{char.ToUpperInvariant(normalized[5])}:{normalized[6..]}";
            }
        }

        return path;
    }

    /// <summary>
    /// Mutable accumulator for TryParse. Its defaults match the outer class, including the seed and
    /// the empty offset lists. It is used for one parse only and is then copied by Build.
    /// </summary>
    private sealed class Builder
    {
        public CliCommandKind Command { get; set; }

        public bool ShowHelp { get; set; }

        public bool ResetEula { get; set; }

        public bool NoElevation { get; set; }

        public bool TestMenu { get; set; }

        public bool AcceptEula { get; set; }

        public bool NonInteractive { get; set; }

        public string? SourcePath { get; set; }

        public string? TargetPath { get; set; }

        public CliTargetMode TargetMode { get; set; }

        public bool Resume { get; set; }

        public bool Overwrite { get; set; }

        public long? SourceOffsetBytes { get; set; }

        public long? TargetOffsetBytes { get; set; }

        public string? HashAlgorithmsText { get; set; }

        public string? JobTag { get; set; }

        public string? NotesFilePath { get; set; }

        public string? NotesText { get; set; }

        public string? SaveLogPath { get; set; }

        public long? StopAfterBytes { get; set; }

        public bool SimulatePhysicalSource { get; set; }

        public bool AllowDamagedImgcv2 { get; set; }

        public IReadOnlyList<long> InjectReadFailureOffsets { get; set; } = Array.Empty<long>();

        public IReadOnlyList<long> Inject4kFailureOffsets { get; set; } = Array.Empty<long>();

        public string? TestImagePath { get; set; }

        public long? TestImageSizeBytes { get; set; }

        public CliTestImageLayout TestImageLayout { get; set; }

        public int TestImageSeed { get; set; } = 12345;

        public string? ImgcResearchSetDirectory { get; set; }

        public string? VerifyImgcResearchSetDirectory { get; set; }

        public string? InspectPath { get; set; }

        public string? DumpMetadataPath { get; set; }

        public string? DumpLogPath { get; set; }

        public string? DumpJobHistoryPath { get; set; }

        public string? DumpLatestJobPath { get; set; }

        public string? AnnotatePath { get; set; }

        public string? CaptureUiDirectory { get; set; }

        /// <summary>
        /// Repeating the same command flag is allowed. With "--inspect a --inspect b" the second
        /// call succeeds and the later value "b" wins. Mixing two different commands fails,
        /// whichever comes first.
        /// </summary>
        public bool TrySetCommand(CliCommandKind command, out string? error)
        {
            if (Command != CliCommandKind.None && Command != command)
            {
                error = "Only one primary CLI command can be used at a time.";
                return false;
            }

            Command = command;
            error = null;
            return true;
        }

        /// <summary>
        /// The checks run in a fixed order, and only the first failure's message is reported. Apart
        /// from checking, this method also writes TargetMode and SimulatePhysicalSource.
        /// </summary>
        public bool Validate(out string? error)
        {
            error = null;

            if (!string.IsNullOrWhiteSpace(NotesFilePath) &&
                !string.IsNullOrWhiteSpace(NotesText))
            {
                error = "Use either --notes-file or --notes-text, not both.";
                return false;
            }

            // Any non-blank --hash text must name at least one algorithm that CopyHashingSession
            // recognises. Text that names none is an error, not a silent "no hashing"; a name it
            // does not know makes it throw, and that is reported the same way.
            try
            {
                // Blank --hash text skips this check entirely, so HashAlgorithmsText then reaches
                // the options unchanged.
                if (!string.IsNullOrWhiteSpace(HashAlgorithmsText) &&
                    CopyHashingSession.ParseAlgorithms(HashAlgorithmsText) == CopyHashAlgorithm.None)
                {
                    error = "At least one valid hash algorithm must be specified when using --hash.";
                    return false;
                }
            }
            catch (InvalidOperationException ex)
            {
                error = ex.Message;
                return false;
            }

            // This conflict is checked for every command, not only Run.
            if (Resume && Overwrite)
            {
                error = "Use either --resume or --overwrite, not both.";
                return false;
            }

            // The check applies whatever the command is. With no command, fault offsets still need
            // a source path, although nothing else here uses them.
            if ((InjectReadFailureOffsets.Count > 0 || Inject4kFailureOffsets.Count > 0) &&
                string.IsNullOrWhiteSpace(SourcePath))
            {
                error = "Fault injection requires --source.";
                return false;
            }

            if (InjectReadFailureOffsets.Count > 0 || Inject4kFailureOffsets.Count > 0)
            {
                // This runs only after the --source check has passed. Any injected failure
                // therefore always comes with simulated physical-source behaviour.
                SimulatePhysicalSource = true;
            }

            // Flags that belong to a different command are not rejected below. For example, --size
            // together with --inspect passes and is simply carried into the options.
            switch (Command)
            {
                // With no primary command, the flags read so far are accepted once the general
                // checks above have passed.
                case CliCommandKind.None:
                    return true;

                case CliCommandKind.MakeTestImage:
                    // The size must be present and above zero: "--size 0" fails here even though
                    // TryParseByteSize accepted it. The layout and seed have usable defaults and
                    // are not checked.
                    if (string.IsNullOrWhiteSpace(TestImagePath) || TestImageSizeBytes is null or <= 0)
                    {
                        error = "--make-test-image requires an output path and --size <bytes>.";
                        return false;
                    }
                    return true;

                case CliCommandKind.MakeImgcResearchSet:
                    if (string.IsNullOrWhiteSpace(ImgcResearchSetDirectory))
                    {
                        error = "--make-imgc-research-set requires an output directory path.";
                        return false;
                    }
                    return true;

                case CliCommandKind.VerifyImgcResearchSet:
                    if (string.IsNullOrWhiteSpace(VerifyImgcResearchSetDirectory))
                    {
                        error = "--verify-imgc-research-set requires a directory path.";
                        return false;
                    }
                    return true;

                case CliCommandKind.Inspect:
                    if (string.IsNullOrWhiteSpace(InspectPath))
                    {
                        error = "--inspect requires a path.";
                        return false;
                    }
                    return true;

                case CliCommandKind.Annotate:
                    if (string.IsNullOrWhiteSpace(AnnotatePath))
                    {
                        error = "--annotate requires a path.";
                        return false;
                    }
                    // Values that are only whitespace count as absent. An annotate call with
                    // "--job-tag ' '" and no notes therefore fails.
                    if (string.IsNullOrWhiteSpace(JobTag) &&
                        string.IsNullOrWhiteSpace(NotesFilePath) &&
                        string.IsNullOrWhiteSpace(NotesText))
                    {
                        error = "--annotate requires --job-tag and/or notes content.";
                        return false;
                    }
                    return true;

                // This command has no required values. A null CaptureUiDirectory is allowed.
                case CliCommandKind.CaptureUi:
                    return true;

                case CliCommandKind.Run:
                    if (string.IsNullOrWhiteSpace(SourcePath))
                    {
                        error = "--run requires --source <path>.";
                        return false;
                    }
                    // Without a target, the mode becomes ReadOnly. A target with a ".imgcv2"
                    // extension, in any case, becomes Imgcv2. Any other target becomes Img:
                    // "out.IMGCV2" gives Imgcv2, and "out.dd" gives Img.
                    if (TargetMode == CliTargetMode.Unspecified)
                    {
                        TargetMode = string.IsNullOrWhiteSpace(TargetPath)
                            ? CliTargetMode.ReadOnly
                            : string.Equals(Path.GetExtension(TargetPath), ".imgcv2", StringComparison.OrdinalIgnoreCase)
                                ? CliTargetMode.Imgcv2
                                : CliTargetMode.Img;
                    }
                    // These checks also catch an explicit "--target-mode readonly" given together
                    // with a target, --resume, --overwrite or --stop-after-bytes.
                    if (TargetMode == CliTargetMode.ReadOnly)
                    {
                        if (!string.IsNullOrWhiteSpace(TargetPath))
                        {
                            error = "Read Only mode does not use --target.";
                            return false;
                        }
                        if (Resume || Overwrite)
                        {
                            error = "Read Only mode does not support --resume or --overwrite.";
                            return false;
                        }
                        if (StopAfterBytes is not null)
                        {
                            error = "Read Only mode does not support --stop-after-bytes because there is no resumable target.";
                            return false;
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(TargetPath))
                    {
                        error = "A target path is required unless --target-mode readonly is used.";
                        return false;
                    }
                    // The mode decides this, not the file extension. "--target-mode img --target
                    // x.imgcv2 --job-tag t" is therefore rejected.
                    if (TargetMode != CliTargetMode.Imgcv2 &&
                        (!string.IsNullOrWhiteSpace(JobTag) ||
                         !string.IsNullOrWhiteSpace(NotesFilePath) ||
                         !string.IsNullOrWhiteSpace(NotesText)))
                    {
                        error = "Job Tag / Notes are supported only for .imgcv2 targets.";
                        return false;
                    }
                    // GetValueOrDefault treats an absent offset and an explicit "--target-offset
                    // 0" the same way, so both are allowed for imgcv2.
                    if (TargetMode == CliTargetMode.Imgcv2 && TargetOffsetBytes.GetValueOrDefault() != 0)
                    {
                        error = ".imgcv2 targets do not support an explicit --target-offset.";
                        return false;
                    }
                    return true;

                // This is reached only if Command holds a value with no case above.
                default:
                    error = "Unsupported CLI command.";
                    return false;
            }
        }

        /// <summary>
        /// Path-like values pass through NormalizePathValue, while free text such as JobTag,
        /// NotesText and HashAlgorithmsText is copied verbatim. The offset lists are handed over as
        /// the same list objects, not copied.
        /// </summary>
        public CliCommandLine Build()
        {
            return new CliCommandLine
            {
                Command = Command,
                ShowHelp = ShowHelp,
                ResetEula = ResetEula,
                NoElevation = NoElevation,
                TestMenu = TestMenu,
                AcceptEula = AcceptEula,
                NonInteractive = NonInteractive,
                SourcePath = NormalizePathValue(SourcePath),
                TargetPath = NormalizePathValue(TargetPath),
                TargetMode = TargetMode,
                Resume = Resume,
                Overwrite = Overwrite,
                SourceOffsetBytes = SourceOffsetBytes,
                TargetOffsetBytes = TargetOffsetBytes,
                HashAlgorithmsText = HashAlgorithmsText,
                JobTag = JobTag,
                NotesFilePath = NormalizePathValue(NotesFilePath),
                NotesText = NotesText,
                SaveLogPath = NormalizePathValue(SaveLogPath),
                StopAfterBytes = StopAfterBytes,
                SimulatePhysicalSource = SimulatePhysicalSource,
                AllowDamagedImgcv2 = AllowDamagedImgcv2,
                InjectReadFailureOffsets = InjectReadFailureOffsets,
                Inject4kFailureOffsets = Inject4kFailureOffsets,
                TestImagePath = NormalizePathValue(TestImagePath),
                TestImageSizeBytes = TestImageSizeBytes,
                TestImageLayout = TestImageLayout,
                TestImageSeed = TestImageSeed,
                ImgcResearchSetDirectory = NormalizePathValue(ImgcResearchSetDirectory),
                VerifyImgcResearchSetDirectory = NormalizePathValue(VerifyImgcResearchSetDirectory),
                InspectPath = NormalizePathValue(InspectPath),
                DumpMetadataPath = NormalizePathValue(DumpMetadataPath),
                DumpLogPath = NormalizePathValue(DumpLogPath),
                DumpJobHistoryPath = NormalizePathValue(DumpJobHistoryPath),
                DumpLatestJobPath = NormalizePathValue(DumpLatestJobPath),
                AnnotatePath = NormalizePathValue(AnnotatePath),
                CaptureUiDirectory = NormalizePathValue(CaptureUiDirectory)
            };
        }
    }
}
