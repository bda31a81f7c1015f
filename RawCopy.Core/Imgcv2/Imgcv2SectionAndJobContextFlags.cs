/*
 * Bit-flag codes for section headers and for what changed in a job-context record. The flags
 * combine; for example, TagChanged | NotesChanged is 2 + 4 = 6.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;

namespace RawCopy.Core.Imgcv2;

[Flags]
public enum Imgcv2SectionFlags : ushort
{
    None = 0,
}

[Flags]
public enum Imgcv2JobContextChangeFlags : uint
{
    None = 0,
    InitialState = 1u << 0,
    TagChanged = 1u << 1,
    NotesChanged = 1u << 2,
    PausedState = 1u << 3,
    PostCompletionAnnotation = 1u << 4,
    ImportedFromPreStart = 1u << 5,
}
