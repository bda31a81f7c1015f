/*
 * Defines the command-line command kinds, the process exit codes (0 for success up to 4 for a
 * resumable stop), the test-image layouts and the target modes.
 */
namespace RawCopy.App;

internal enum CliCommandKind
{
    None,
    Run,
    MakeTestImage,
    MakeImgcResearchSet,
    VerifyImgcResearchSet,
    Inspect,
    Annotate,
    CaptureUi
}

internal enum CliExitCode
{
    Success = 0,
    UsageError = 1,
    ValidationError = 2,
    CopyFailed = 3,
    StoppedResumable = 4
}

internal enum CliTestImageLayout
{
    Mixed,
    Zero,
    Ff,
    Random,
    Patterned,
    SectorText
}

internal enum CliTargetMode
{
    Unspecified,
    Img,
    Imgcv2,
    ReadOnly
}
