using RawCopy.Win32.Interop;

namespace RawCopy.Win32.Security;

public static class WindowsSecurity
{
    /// <summary>
    /// True when the process runs with administrator rights (elevated under UAC), which raw drive
    /// access needs.
    /// </summary>
    public static bool IsRunningAsAdministrator()
    {
        return Shell32.IsUserAnAdmin();
    }
}
