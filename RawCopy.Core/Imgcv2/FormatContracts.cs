/*
 * Status codes stored as 32-bit unsigned values: how a run finally ended, and the state of the
 * container.
 */
namespace RawCopy.Core.Imgcv2;

public enum Imgcv2FinalStatus : uint
{
    Unknown = 0x0,
    CompletedSuccessfully = 0x1,
    Cancelled = 0x2,
    Failed = 0x3,
}

public enum Imgcv2ContainerState : uint
{
    Unknown = 0x0,
    Writing = 0x1,
    Paused = 0x2,
    StoppedResumable = 0x3,
    Aborted = 0x4,
    Completed = 0x5,
}
