/*
 * The Windows session and process calls the maintenance program makes as SYSTEM: the primary token
 * of each logged-on user (WTSEnumerateSessions and WTSQueryUserToken), agent processes found by
 * their full image path and session, and a launch into a user's session with that user's token and
 * environment (CreateProcessAsUser). Failures surface as Win32Exception with the native error code.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuameTro.Managed;

internal static class WindowsSessions
{
    [StructLayout(LayoutKind.Sequential)]
    struct SessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    static extern bool WTSQueryUserToken(int session, out SafeAccessTokenHandle token);

    [DllImport("userenv.dll", SetLastError = true)]
    static extern bool CreateEnvironmentBlock(out IntPtr environment, SafeAccessTokenHandle token, bool inherit);

    [DllImport("userenv.dll")]
    static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessAsUser(SafeAccessTokenHandle token, string application, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, int flags, IntPtr environment,
        string directory, ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(int access, bool inherit, int id);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool QueryFullProcessImageName(SafeProcessHandle process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    static extern int GetProcessId(SafeProcessHandle process);

    [DllImport("kernel32.dll")]
    static extern int WaitForSingleObject(SafeProcessHandle handle, int milliseconds);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern SafeFileHandle CreateFile(string path, int access, int share, IntPtr security, int disposition,
        int flags, IntPtr template);

    /// <summary>
    /// Session id to the user's primary token. A session whose token cannot be had, such as the
    /// services session or a listener, has no logged-on user and is left out.
    /// </summary>
    public static Dictionary<int, SafeAccessTokenHandle> LoggedOn()
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr sessions, out int count)) throw new Win32Exception();
        Dictionary<int, SafeAccessTokenHandle> users = new();
        try
        {
            for (int i = 0; i < count; i++)
            {
                SessionInfo session = Marshal.PtrToStructure<SessionInfo>(sessions + i * Marshal.SizeOf<SessionInfo>());
                if (WTSQueryUserToken(session.SessionId, out SafeAccessTokenHandle token)) users[session.SessionId] = token;
                else token.Dispose();
            }
        }
        finally { WTSFreeMemory(sessions); }
        return users;
    }

    public static string UserSid(SafeAccessTokenHandle token)
    {
        using WindowsIdentity identity = new(token.DangerousGetHandle());
        return identity.User!.Value;
    }

    public static bool AnyAgent(string exe) => Agents(exe).Any();

    public static bool HasAgent(int session, string exe) => Agents(exe).Any(process => process.SessionId == session);

    public static bool IsAgent(int pid, int session, string exe) =>
        Agents(exe).Any(process => process.Id == pid && process.SessionId == session);

    /// <summary>A process that exits before it can be stopped is skipped.</summary>
    public static void StopAgents(string exe)
    {
        foreach (Process process in Agents(exe))
            using (process)
                try { process.Kill(); }
                catch (InvalidOperationException) { }
    }

    /// <summary>Opens exe for reading and execution as the token's user; a refusal throws.</summary>
    public static void VerifyExecutableAccess(SafeAccessTokenHandle token, string exe)
    {
        WindowsIdentity.RunImpersonated(token, () =>
        {
            // FILE_GENERIC_READ | FILE_EXECUTE, any sharing, OPEN_EXISTING.
            using SafeFileHandle file = CreateFile(exe, 0x1200A9, 7, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (file.IsInvalid) throw new Win32Exception();
        });
    }

    /// <summary>
    /// Starts exe on the session's interactive desktop with the user's own environment, so its
    /// temporary and profile folders are the user's. The thread handle is closed at once.
    /// </summary>
    public static SafeProcessHandle Start(SafeAccessTokenHandle token, string exe)
    {
        if (!CreateEnvironmentBlock(out IntPtr environment, token, false)) throw new Win32Exception();
        try
        {
            StartupInfo startup = new() { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            // CREATE_UNICODE_ENVIRONMENT, which the block from CreateEnvironmentBlock is.
            if (!CreateProcessAsUser(token, exe, new StringBuilder("\"" + exe + "\""), IntPtr.Zero, IntPtr.Zero, false,
                    0x400, environment, Path.GetDirectoryName(exe)!, ref startup, out ProcessInformation started))
                throw new Win32Exception();
            CloseHandle(started.Thread);
            return new SafeProcessHandle(started.Process, true);
        }
        finally { DestroyEnvironmentBlock(environment); }
    }

    public static int ProcessId(SafeProcessHandle process) => GetProcessId(process);

    /// <summary>WAIT_TIMEOUT on a zero wait means the process has not ended.</summary>
    public static bool Alive(SafeProcessHandle process) => WaitForSingleObject(process, 0) == 0x102;

    /// <summary>Processes named like exe whose full image path is exe; one that cannot be queried is none.</summary>
    static IEnumerable<Process> Agents(string exe) =>
        Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Where(process =>
            string.Equals(ImagePath(process.Id), exe, StringComparison.OrdinalIgnoreCase));

    static string? ImagePath(int id)
    {
        // PROCESS_QUERY_LIMITED_INFORMATION.
        using SafeProcessHandle process = OpenProcess(0x1000, false, id);
        StringBuilder name = new(1024);
        int size = name.Capacity;
        return !process.IsInvalid && QueryFullProcessImageName(process, 0, name, ref size) ? name.ToString() : null;
    }
}
