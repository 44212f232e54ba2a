/*
 * Gives memory back once a burst of work on the UI thread is over (startup, a sign-in): a full
 * collection frees the transient objects, then Windows is asked to trim the working set.
 */
using System.Runtime.InteropServices;

namespace QuameTro.Agent.Native;

internal static partial class WorkingSet
{
    [LibraryImport("kernel32.dll", SetLastError = false)]
    private static partial int SetProcessWorkingSetSize(nint process, nint minimum, nint maximum);

    /// <summary>
    /// -1 for both sizes removes as many pages as possible; they come back on demand. -1 as the
    /// process is the current-process pseudo handle. A refusal changes nothing, so it is ignored.
    /// </summary>
    public static void RequestTrim()
    {
        GC.Collect();
        SetProcessWorkingSetSize(-1, -1, -1);
    }
}
