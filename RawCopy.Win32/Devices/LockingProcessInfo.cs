namespace RawCopy.Win32.Devices;

/// <summary>
/// A process that may hold a volume open, as shown to the operator when a lock fails.
/// </summary>
public sealed record LockingProcessInfo(string Name, int ProcessId, string Type);
