/*
 * Holds the user's bug report choices: a freeform comment plus flags for what to include and
 * whether file names are redacted.
 */
namespace RawCopy.App;

internal sealed record BugReportSelectionState(
    string FreeformCommentText,
    bool IncludeSessionLog,
    bool IncludeSourcePath,
    bool IncludeTargetPath,
    bool IncludeAppAndOsVersion,
    bool IncludeDesktopResolution,
    bool IncludeScreenshot,
    bool IncludeCurrentStateSummary,
    bool IncludeJobTag,
    bool IncludeJobNotes,
    bool RedactFileNames)
{
    /// <summary>
    /// The positional order maps the seven trues to SessionLog through CurrentStateSummary, and the
    /// falses to JobTag, JobNotes and RedactFileNames.
    /// </summary>
    public static BugReportSelectionState CreateDefault() =>
        new(
            string.Empty,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            false,
            false,
            false);
}
