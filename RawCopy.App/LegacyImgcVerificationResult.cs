/*
 * Immutable record holding one verification outcome, including its raw size, SHA-256 string,
 * decoded path and error text.
 */
namespace RawCopy.App;

internal sealed record LegacyImgcVerificationResult(
    string BaseName,
    bool Success,
    long RawSizeBytes,
    string RawSha256,
    string DecodedPath,
    string ErrorMessage);
