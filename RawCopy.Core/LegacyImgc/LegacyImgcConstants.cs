/*
 * Constants for the legacy format: a 0x1000-byte (4096-byte) header, 8-byte record headers and two
 * four-character signatures.
 */
namespace RawCopy.Core.LegacyImgc;

public static class LegacyImgcConstants
{
    public const int HeaderSizeBytes = 0x1000;
    public const int RecordHeaderSizeBytes = 8;
    public const string ZeroSignature = "omg!";
    public const string CompressedSignature = "lol!";
}
