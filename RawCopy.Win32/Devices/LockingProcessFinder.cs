using System.Text;
using RawCopy.Win32.Interop;

namespace RawCopy.Win32.Devices;

/// <summary>
/// Asks the Restart Manager which processes hold a volume's root open: the candidates named when
/// a volume refuses its lock.
/// </summary>
internal static class LockingProcessFinder
{
    // RM_APP_TYPE values, in order (RmCritical is 1000).
    private static readonly string[] ApplicationTypes = { "Unknown", "MainWindow", "OtherWindow", "Service", "Explorer", "Console" };

    public static IReadOnlyList<LockingProcessInfo> Find(string volumePath)
    {
        var root = volumePath.TrimEnd('\\') + @"\";
        if (Rstrtmgr.RmStartSession(out var session, 0, new StringBuilder(33)) != 0)
        {
            return Array.Empty<LockingProcessInfo>();
        }

        try
        {
            if (Rstrtmgr.RmRegisterResources(session, 1, new[] { root }, 0, IntPtr.Zero, 0, null) != 0)
            {
                return Array.Empty<LockingProcessInfo>();
            }

            uint count = 0;
            Rstrtmgr.RmProcessInfo[]? processes = null;
            int result;
            // The list can grow between the two calls, so it is asked again until it fits.
            while ((result = Rstrtmgr.RmGetList(session, out var needed, ref count, processes, out _)) == Rstrtmgr.ErrorMoreData)
            {
                count = needed;
                processes = new Rstrtmgr.RmProcessInfo[needed];
            }

            if (result != 0 || processes is null)
            {
                return Array.Empty<LockingProcessInfo>();
            }

            return processes.Take((int)count)
                .Select(process => new LockingProcessInfo(
                    process.AppName,
                    process.ProcessId,
                    process.ApplicationType == 1000 ? "Critical" : process.ApplicationType >= 0 && process.ApplicationType < ApplicationTypes.Length ? ApplicationTypes[process.ApplicationType] : "Unknown"))
                .ToList();
        }
        finally
        {
            Rstrtmgr.RmEndSession(session);
        }
    }
}
