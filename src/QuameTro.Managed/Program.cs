/*
 * Carries out maintenance as SYSTEM. Main checks the arguments, the identity, the bundle
 * extraction directory and the launch folder, then either answers a health probe or takes an
 * exclusive lock and runs maintenance. A bundle install stages and verifies files and copies this
 * executable to a worker folder. It swaps the product files through a journaled transaction and
 * confirms both the new maintenance binary and the agent in every logged-on session before
 * committing. Recovery reads the journal, rolls back when the journal asks for it, records an
 * integrity event, clears the stop marker and relaunches agents in sessions that lack one. The
 * journals, schedule, stop marker and event folder under the install root are the state shared
 * between runs.
 */
using Microsoft.Win32.SafeHandles;
using QuameTro.Core.Updates;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RegistryKey = Microsoft.Win32.RegistryKey;
using Registry = Microsoft.Win32.Registry;
using QuameTro.Core.Contracts;

namespace QuameTro.Managed;

internal static partial class Program
{
    /// <summary>
    /// Outcome of the session launch check. Only Ready lets InstallBundleAsync commit.
    /// HostUnavailable means no session could be used or a launch failed, and StartupFailed means
    /// an agent did not report ready or the maintenance probe failed.
    /// </summary>
    enum Health
    {
        Ready,
        HostUnavailable,
        StartupFailed,
    }

    /// <summary>
    /// Journal of a single-executable update, persisted at JournalPath. When SuppressRetry is set
    /// and the update ends rolled back, Complete writes the failed version pair into the schedule.
    /// </summary>
    sealed record Journal(Guid Id, UpdateTransaction Update, DateTimeOffset Start, bool SuppressRetry = false);
    sealed record Schedule(DateTimeOffset LastCheck, DateTimeOffset NextCheck, string[] CheckedStarts, FailedUpdate Failure, string MaintenanceVersion);
    /// <summary>
    /// Written with a fresh nonce before each probe. The health run echoes the nonce back with its
    /// own version, so a result left over from an earlier probe cannot match.
    /// </summary>
    sealed record BundleHealthRequest(string Nonce);
    sealed record BundleHealthResult(string Version, string Nonce);

    static readonly string Root = ManagedFiles.InstallRoot;
    static readonly string Private = Path.Combine(Root, "maintenance-state");
    static string BundleJournalPath => Path.Combine(Private, "bundle-update.json");
    static string BundleWork => Path.Combine(Private, "bundle-product");
    static readonly string Exe = Path.Combine(Root, "QuameTro.Agent.exe");
    /// <summary>
    /// QuiesceAsync writes this marker to make agents exit, and recovery paths delete it so agents
    /// may be launched again.
    /// </summary>
    static readonly string Stop = Path.Combine(Root, "maintenance.stop");
    static readonly string Stage = Path.Combine(Private, "agent.download");
    static readonly string Backup = Path.Combine(Private, "previous.exe");
    static readonly string JournalPath = Path.Combine(Private, "update.json");
    static readonly string SchedulePath = Path.Combine(Private, "schedule.json");
    static readonly string Events = Path.Combine(Root, "maintenance-events");
    /// <summary>
    /// Any architecture other than Arm64, x86 included, maps to win-x64.
    /// </summary>
    static readonly string Rid = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
        ? "win-arm64" : "win-x64";
    const string HealthTaskName = "QuameTro Bundle Health";
    /// <summary>
    /// Three-part version of this assembly, for example 2.4.1. It is compared with the version
    /// reported by the health probe and stored in schedule Failure records.
    /// </summary>
    static readonly string MaintenanceVersion =
        Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    /// <summary>
    /// Each call builds a new object over the same work folder and journal path, so Read sees what
    /// an earlier Prepare wrote.
    /// </summary>
    static BundleTransaction BundleStore() =>
        new(Root, BundleWork, BundleJournalPath);

    /// <summary>
    /// Staging and version checks run before Prepare, so a failure there only records a staging
    /// failure and unblocks agents. After Prepare, failures go through RecoverBundleAsync, which
    /// acts on the journal. Recovery also runs on success, because it records the outcome, deletes
    /// the stage and relaunches agents.
    /// </summary>
    static async Task InstallBundleAsync(ReleaseClient client,
        BundleManifest bundle, string installed, CancellationToken token)
    {
        BundleTransaction transaction = BundleStore();
        bool prepared = false;
        try
        {
            // A leftover work tree is checked entry by entry before the recursive delete. Any
            // failing check throws and ends the install before staging begins.
            if (Directory.Exists(BundleWork))
            {
                TrustedPaths.CheckDirectory(BundleWork, true);
                CheckPrivateTree(BundleWork);
                Directory.Delete(BundleWork, true);
            }
            Directory.CreateDirectory(Path.Combine(BundleWork, "stage"));
            TrustedPaths.CheckDirectory(BundleWork, true);
            foreach (BundleFile file in bundle.Files)
                await client.StageBundleFileAsync(bundle, file,
                    Path.Combine(BundleWork, "stage", file.File), token);
            // Both executables must carry exactly the signed version in major.minor.build form.
            // For example, a staged binary at 3.1.0 with bundle.Version 3.1.1 aborts the install.
            foreach (string executable in new[] { "QuameTro.Agent.exe", "QuameTro.Managed.exe" })
                if (ReadVersion(Path.Combine(BundleWork, "stage", executable))
                    != bundle.Version)
                    throw new InvalidDataException(
                        "A bundle binary version differs from the signed version.");

            // transaction-worker is one of the launch folder names Main accepts. Opening the copy
            // for write and calling Flush(true) forces its bytes to disk before the swap.
            string worker = Path.Combine(Private, "transaction-worker");
            Directory.CreateDirectory(worker);
            TrustedPaths.CheckDirectory(worker, true);
            File.Copy(Environment.ProcessPath!,
                Path.Combine(worker, "QuameTro.Managed.exe"), true);
            using (FileStream writable = new(Path.Combine(worker, "QuameTro.Managed.exe"),
                FileMode.Open, FileAccess.Write, FileShare.Read))
                writable.Flush(true);

            // Every product target and its folder is checked before Prepare, so a failing target
            // aborts while no journal exists yet.
            foreach (string product in BundleManifest.ProductFiles.Values)
            {
                FileInfo file = new(Path.Combine(Root, product));
                TrustedPaths.CheckDirectory(file.Directory!.FullName, false);
                if (file.Exists)
                    TrustedPaths.CheckFile(file);
            }
            transaction.Prepare(installed, bundle);
            prepared = true;
            // Without force, QuiesceAsync throws if agents are still running after 25 seconds. At
            // this point that failure reaches the catch, and the catch then recovers from the
            // journal.
            await QuiesceAsync(false);
            transaction.Swap(InstalledExecutableAcl.EnsureInherited, null);
            // After the swap, each installed file is verified again against the manifest size and
            // SHA-256.
            foreach (BundleFile file in bundle.Files)
                BundleTransaction.Verify(Path.Combine(Root,
                    BundleManifest.ProductFiles[file.File]), file.Size, file.Sha256);
            // If the maintenance probe fails, no agents are launched and health becomes
            // StartupFailed. The session tokens are disposed even if CheckHealthAsync throws.
            bool maintenanceReady = await CheckMaintenanceHealthAsync(bundle.Version);
            Dictionary<int, SafeAccessTokenHandle> sessions = WindowsSessions.LoggedOn();
            Health health;
            try { health = maintenanceReady ? await CheckHealthAsync(sessions) : Health.StartupFailed; }
            finally { DisposeSessions(sessions); }
            // Without Ready the journal is left uncommitted, and RecoverBundleAsync acts on
            // whatever recovery it records.
            if (health == Health.Ready)
                transaction.Commit(true, maintenanceReady);
            await RecoverBundleAsync();
        }
        catch (Exception exception)
        {
            Log("bundle-install", exception);
            // With no journal file before Prepare, the failure is recorded only as a staging
            // failure and agent launch is unblocked. With none after it, recovery has already
            // recorded the outcome. An exception thrown inside recovery leaves this method.
            if (File.Exists(BundleJournalPath))
                await RecoverBundleAsync();
            else if (!prepared)
            {
                Record(new IntegrityEvent(Guid.NewGuid(), DateTimeOffset.UtcNow,
                    IntegrityKind.UpdateFailed,
                    installed + " → " + bundle.Version
                    + " bundle did not pass staging."));
                AllowAgentLaunch();
            }
        }
    }

    /// <summary>
    /// The health task is stopped and unregistered first. A missing journal throws before any other
    /// step. A rollback stops agents forcibly, checks the work tree and then rereads the journal to
    /// get the phase the rollback left.
    /// </summary>
    static async Task RecoverBundleAsync()
    {
        await PowerShellAsync($$"""
$Task = Get-ScheduledTask -TaskName '{{HealthTaskName}}' -ErrorAction SilentlyContinue
if ($Task) {
    Stop-ScheduledTask -TaskName '{{HealthTaskName}}' -ErrorAction SilentlyContinue
    Unregister-ScheduledTask -TaskName '{{HealthTaskName}}' -Confirm:$false
}
""");
        BundleTransaction store = BundleStore();
        BundleJournal journal = store.Read() ?? throw new InvalidDataException("Missing bundle journal.");
        if (journal.Recovery == BundleRecovery.RollBack)
        {
            await QuiesceAsync(true);
            CheckPrivateTree(BundleWork);
            store.RollBack(InstalledExecutableAcl.EnsureInherited, null);
            journal = store.Read()!;
        }
        // Committed maps to applied, Finalized to rolled back, and any other phase to failed.
        IntegrityKind kind = journal.Phase switch
        {
            BundlePhase.Committed => IntegrityKind.UpdateApplied,
            BundlePhase.Finalized => IntegrityKind.RolledBack,
            _ => IntegrityKind.UpdateFailed,
        };
        Record(new IntegrityEvent(journal.Id, DateTimeOffset.UtcNow, kind,
            journal.From + " → " + journal.To + " bundle" + (kind == IntegrityKind.RolledBack
                ? "; restored " + journal.From + "." : ".")));
        // The failed pair is written only after a rollback, and only when a schedule file already
        // exists.
        if (kind == IntegrityKind.RolledBack && Read<Schedule>(SchedulePath) is { } schedule)
            Write(SchedulePath, schedule with { Failure = new(journal.From, journal.To, MaintenanceVersion) });
        string stage = Path.Combine(BundleWork, "stage");
        if (Directory.Exists(stage))
        {
            CheckPrivateTree(stage);
            Directory.Delete(stage, true);
        }
        // The journal is deleted only after the event is recorded and the stage is removed, so an
        // earlier exception leaves it in place.
        File.Delete(BundleJournalPath);
        File.Delete(Stop);
        Dictionary<int, SafeAccessTokenHandle> sessions = WindowsSessions.LoggedOn();
        try { StartMissingSessions(sessions); }
        finally { DisposeSessions(sessions); }
    }

    /// <summary>
    /// Walks the tree depth first, checking every subdirectory as a directory and every file as a
    /// file. The directory passed in is not checked itself, and the first failing check ends the
    /// walk.
    /// </summary>
    static void CheckPrivateTree(string path)
    {
        foreach (FileSystemInfo entry in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo directory)
            {
                TrustedPaths.CheckDirectory(directory.FullName, true);
                CheckPrivateTree(directory.FullName);
            }
            else TrustedPaths.CheckFile((FileInfo)entry);
        }
    }

    /// <summary>
    /// Deleting the old result before writing the request means only a result written afterwards
    /// can match. Polling happens once a second for 25 tries. The --bundle-health branch of Main
    /// writes the file read here.
    /// </summary>
    static async Task<bool> CheckMaintenanceHealthAsync(string version)
    {
        BundleHealthRequest request = new(Guid.NewGuid().ToString("N"));
        string result = Path.Combine(Private, "bundle-health.json");
        File.Delete(result);
        Write(Path.Combine(Private, "bundle-health-request.json"), request);
        string script = $"""
$ErrorActionPreference='Stop'
$Root = Join-Path ([Environment]::GetFolderPath('ProgramFiles')) 'QuameTro'
$Shell = Join-Path ([Environment]::SystemDirectory) 'WindowsPowerShell\v1.0\powershell.exe'
$Launcher = Join-Path $Root 'maintenance\start-maintenance.ps1'
$Action = New-ScheduledTaskAction -Execute $Shell -Argument ('-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File "' + $Launcher + '" -Health')
$Principal = New-ScheduledTaskPrincipal -UserId 'S-1-5-18' -LogonType ServiceAccount -RunLevel Highest
$Settings = New-ScheduledTaskSettingsSet -ExecutionTimeLimit (New-TimeSpan -Minutes 2) -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable -RunOnlyIfIdle:$false -RunOnlyIfNetworkAvailable:$false
Register-ScheduledTask -TaskName '{HealthTaskName}' -Action $Action -Principal $Principal -Settings $Settings -Force | Out-Null
Start-ScheduledTask -TaskName '{HealthTaskName}'
""";
        try
        {
            // A nonzero exit from registration returns false without polling. A PowerShell timeout
            // throws, but the finally still unregisters the task.
            if (await PowerShellAsync(script) != 0)
                return false;
            for (int attempt = 0; attempt < 25; attempt++)
            {
                await Task.Delay(1000);
                BundleHealthResult? proof = Read<BundleHealthResult>(result);
                // Both the echoed nonce and the reported version must match. A missing or stale
                // file just waits for the next try.
                if (proof is not null && proof.Nonce == request.Nonce && proof.Version == version)
                    return true;
            }
            Console.Error.WriteLine(
                "The SYSTEM maintenance health task did not report readiness within 25 seconds.");
            Log("bundle-health-timeout-25s", new TimeoutException());
            return false;
        }
        finally
        {
            await PowerShellAsync($"Unregister-ScheduledTask -TaskName '{HealthTaskName}' -Confirm:$false -ErrorAction SilentlyContinue");
        }
    }

    /// <summary>
    /// The script is passed as Base64 of UTF-16LE through -EncodedCommand, so its quotes and
    /// newlines need no escaping. PSModulePath is pinned to the system Modules folder. After 30
    /// seconds the whole process tree is killed and a TimeoutException is thrown. Any other wait
    /// failure also kills the tree and rethrows.
    /// </summary>
    static async Task<int> PowerShellAsync(string script)
    {
        ProcessStartInfo start = new(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell",
            "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.SystemDirectory,
        };
        foreach (string part in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand",
            Convert.ToBase64String(Encoding.Unicode.GetBytes(script)) })
            start.ArgumentList.Add(part);
        start.Environment["PSModulePath"] = Path.Combine(Environment.SystemDirectory,
            "WindowsPowerShell", "v1.0", "Modules");
        using Process process = Process.Start(start) ??
            throw new IOException("Could not start task registration.");
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(30));
        try
        {
            await process.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException exception) when (timeout.IsCancellationRequested)
        {
            process.Kill(true);
            throw new TimeoutException("The SYSTEM task operation did not finish within 30 seconds.", exception);
        }
        catch
        {
            process.Kill(true);
            throw;
        }
        return process.ExitCode;
    }

    /// <summary>
    /// Uninstall arguments are handled before any identity check. Otherwise the process must have
    /// no arguments or exactly --bundle-health, run as SYSTEM, and have
    /// DOTNET_BUNDLE_EXTRACT_BASE_DIR equal to Private\bundle, compared case-insensitively.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        if (args is [var uninstall] &&
            (uninstall == "--uninstall" || uninstall == "--uninstall-worker"))
        {
            try { return UninstallEntry.Run(uninstall); }
            catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
        }
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        bool bundleHealth = args is ["--bundle-health"];
        if ((!bundleHealth && args.Length != 0) || !identity.IsSystem ||
            !string.Equals(Environment.GetEnvironmentVariable(
                    "DOTNET_BUNDLE_EXTRACT_BASE_DIR"),
                Path.Combine(Private, "bundle"),
                StringComparison.OrdinalIgnoreCase))
            return 1; // Unreachable product entry point for normal users.
        // The executable must sit in a direct child of Private that is either transaction-worker
        // or has the case-sensitive prefix run-. Private\run-7\x.exe passes, while
        // Private\bundle\x.exe and Private\run-7\sub\x.exe do not.
        string? processDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        if (processDirectory is null || !string.Equals(
                Path.GetDirectoryName(processDirectory), Private,
                StringComparison.OrdinalIgnoreCase) || (!Path.GetFileName(
                processDirectory).StartsWith("run-", StringComparison.Ordinal) &&
                    Path.GetFileName(processDirectory) !=
                    "transaction-worker"))
            return 1;
        try
        {
            TrustedPaths.CheckDirectory(processDirectory, true);
            TrustedPaths.CheckFile(new FileInfo(Environment.ProcessPath!));
            TrustedPaths.CheckDirectory(Root, false);
            TrustedPaths.CheckDirectory(Private, true);
            TrustedPaths.CheckDirectory(Path.Combine(Private, "bundle"), true);
            TrustedPaths.CheckDirectory(Events, false);
        }
        catch (Exception exception) { Console.Error.WriteLine(exception.Message); return 1; }
        if (bundleHealth)
        {
            // If the request file is missing, Nonce serializes as null and can never equal the
            // installer's GUID nonce.
            ManagedFiles.WriteAtomic(Path.Combine(Private, "bundle-health.json"), JsonSerializer.Serialize(
                new
                {
                    Version = MaintenanceVersion,
                    Nonce = Read<BundleHealthRequest>(Path.Combine(
                        Private, "bundle-health-request.json"))?.Nonce,
                }));
            return 0;
        }
        // This lock lets only the first launch run maintenance.
        string lockPath = Path.Combine(Private, "maintenance.lock");
        FileStream lockFile;
        // The handle stays open until RunAsync finishes. An exception from RunAsync is logged and
        // turned into exit code 1.
        try { lockFile = new(lockPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None); }
        catch (IOException) { return 0; } // Another instance is already maintaining.
        using (lockFile)
        {
            try { await RunAsync(); return 0; }
            catch (Exception exception) { Log("maintenance", exception); return 1; }
        }
    }

    /// <summary>
    /// Returns null only for cryptographic, IO and access failures. Other exception types
    /// propagate.
    /// </summary>
    static (string, string)? TryReadBearer(SafeAccessTokenHandle token)
    {
        try { return UpdateBearer.Read(WindowsSessions.UserSid(token)); }
        catch (Exception exception) when (exception is
            CryptographicException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// The case comes from the transaction, given the installed version (null when the executable
    /// is missing) and whether a backup exists. The stop marker is deleted after every case, but an
    /// exception leaves it in place.
    /// </summary>
    static async Task RecoverAsync(Journal journal)
    {
        UpdateTransaction transaction = journal.Update;
        switch (transaction.Recover(CurrentVersion(), File.Exists(Backup)))
        {
            case UpdateRecovery.KeepCurrent:
            case UpdateRecovery.KeepInstalled:
                InstalledExecutableAcl.EnsureInherited(Exe);
                Complete(journal with { Update = transaction.Rejected() });
                break;
            case UpdateRecovery.RestoreBackup:
                // The backup must report exactly the From version. The Swapped phase is persisted
                // before agents are stopped, so an interruption during the replace is journaled as
                // already past the swap.
                if (ReadVersion(Backup) != transaction.From)
                    throw new InvalidDataException("The previous executable does not match the trusted update journal.");
                if (transaction.Phase == UpdatePhase.Swapping)
                {
                    transaction = transaction.Swapped();
                    journal = journal with { Update = transaction };
                    Write(JournalPath, journal);
                }
                await QuiesceAsync(true);
                // Either branch consumes the backup file.
                if (File.Exists(Exe)) File.Replace(Backup, Exe, null);
                else File.Move(Backup, Exe);
                InstalledExecutableAcl.EnsureInherited(Exe);
                Complete(journal with { Update = transaction.RolledBack() });
                break;
            case UpdateRecovery.Reconcile:
                InstalledExecutableAcl.EnsureInherited(Exe);
                Complete(journal with { Update = transaction.RolledBack() });
                break;
            case UpdateRecovery.Finish: InstalledExecutableAcl.EnsureInherited(Exe); Complete(journal); break;
        }
        File.Delete(Stop);
    }

    /// <summary>
    /// The journal is written first, then the event is recorded using the journal's start time.
    /// Committed becomes UpdateApplied, RolledBack becomes UpdateFailed and Finalized becomes
    /// RolledBack. Any other phase throws before anything is deleted.
    /// </summary>
    static void Complete(Journal journal)
    {
        Write(JournalPath, journal); // Idempotent after a partial archive write.
        UpdateTransaction transaction = journal.Update;
        IntegrityKind kind = transaction.Phase switch
        {
            UpdatePhase.Committed => IntegrityKind.UpdateApplied,
            UpdatePhase.RolledBack => IntegrityKind.UpdateFailed,
            UpdatePhase.Finalized => IntegrityKind.RolledBack,
            _ => throw new InvalidOperationException("Incomplete update transaction."),
        };
        string label = transaction.From + " → " + transaction.To;
        Record(new IntegrityEvent(journal.Id, journal.Start, kind, kind switch
        {
            IntegrityKind.UpdateApplied => label,
            IntegrityKind.RolledBack => label + " failed startup; restored " + transaction.From + ".",
            _ => label + " did not pass staging or installation checks.",
        }));
        // Only a rolled-back update that asked to suppress retry, with an existing schedule, gets
        // a Failure record.
        if (kind == IntegrityKind.RolledBack && journal.SuppressRetry &&
            Read<Schedule>(SchedulePath) is { } active)
            Write(SchedulePath, active with
            {
                Failure = new(transaction.From, transaction.To, MaintenanceVersion),
            });
        File.Delete(Stage);
        File.Delete(JournalPath);
    }

    /// <summary>
    /// Writes the marker, then polls up to 25 seconds. Without force it throws if agents remain.
    /// With force it stops them and waits up to 5 more seconds, about 30 seconds at most. The
    /// marker stays in place on every path.
    /// </summary>
    static async Task QuiesceAsync(bool force)
    {
        ManagedFiles.WriteAtomic(Stop, "update");
        for (int i = 0; i < 25 && WindowsSessions.AnyAgent(Exe); i++) await Task.Delay(1000);
        if (!WindowsSessions.AnyAgent(Exe)) return;
        if (!force) throw new IOException("The agent did not stop in time for the update.");
        WindowsSessions.StopAgents(Exe);
        for (int i = 0; i < 5 && WindowsSessions.AnyAgent(Exe); i++) await Task.Delay(1000);
        if (WindowsSessions.AnyAgent(Exe))
            throw new IOException("The agent did not stop in time for rollback.");
    }

    static void AllowAgentLaunch()
    {
        InstalledExecutableAcl.EnsureInherited(Exe);
        File.Delete(Stop);
    }

    /// <summary>
    /// No sessions, or a session whose user cannot access the executable, gives HostUnavailable.
    /// Otherwise the stop marker is removed and the agent is launched in every session. After a
    /// fixed 20-second wait, the result is Ready only if every launched agent reports ready. Only
    /// the handles are disposed here.
    /// </summary>
    static async Task<Health> CheckHealthAsync(Dictionary<int, SafeAccessTokenHandle> sessions)
    {
        if (sessions.Count == 0) return Health.HostUnavailable;
        try
        {
            foreach (SafeAccessTokenHandle token in sessions.Values)
                WindowsSessions.VerifyExecutableAccess(token, Exe);
        }
        catch (Win32Exception exception)
        {
            Log("health-user-access", exception);
            return Health.HostUnavailable;
        }
        File.Delete(Stop);
        Dictionary<int, SafeProcessHandle> launched = new();
        try
        {
            foreach ((int session, SafeAccessTokenHandle token) in sessions)
                launched.Add(session, WindowsSessions.Start(token, Exe));
            await Task.Delay(TimeSpan.FromSeconds(20));
            return launched.All(item => AgentReady(item.Key, item.Value, sessions[item.Key])) ? Health.Ready : Health.StartupFailed;
        }
        catch (Win32Exception exception)
        {
            Log("health-launch", exception);
            return Health.HostUnavailable;
        }
        finally { foreach (SafeProcessHandle process in launched.Values) process.Dispose(); }
    }

    /// <summary>
    /// Reads ReadyPid from the user's hive. It counts as ready if the value is the launched process
    /// and that process is alive, or if it is another agent process in the same session. A missing
    /// key or a non-integer value is not ready.
    /// </summary>
    static bool AgentReady(int session, SafeProcessHandle process, SafeAccessTokenHandle user)
    {
        using RegistryKey? marker = Registry.Users.OpenSubKey(
            WindowsSessions.UserSid(user) + "\\" + ManagedFiles.ReadyKey(session));
        object? value = marker?.GetValue("ReadyPid");
        return value is int pid &&
            ((pid == WindowsSessions.ProcessId(process) && WindowsSessions.Alive(process)) ||
             WindowsSessions.IsAgent(pid, session, Exe));
    }

    /// <summary>
    /// Sessions that already run an agent are skipped. A launch failure is logged per session, so
    /// the remaining sessions are still tried. The handle is disposed at once without stopping the
    /// agent.
    /// </summary>
    static void StartMissingSessions(Dictionary<int, SafeAccessTokenHandle> sessions)
    {
        foreach ((int session, SafeAccessTokenHandle token) in sessions)
        {
            try
            {
                if (WindowsSessions.HasAgent(session, Exe)) continue;
                WindowsSessions.VerifyExecutableAccess(token, Exe);
                using SafeProcessHandle _ = WindowsSessions.Start(token, Exe);
            }
            catch (Win32Exception exception) { Log("watchdog-launch", exception); }
        }
    }

    static void DisposeSessions(Dictionary<int, SafeAccessTokenHandle> sessions)
    {
        foreach (SafeAccessTokenHandle token in sessions.Values) token.Dispose();
    }

    static string? CurrentVersion()
    {
        return File.Exists(Exe) ? ReadVersion(Exe) : null;
    }

    static string ReadVersion(string file)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
        string value = $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        ReleaseManifest.ParseVersion(value);
        return value;
    }

    /// <summary>
    /// A missing file gives default. Malformed JSON throws from the deserializer.
    /// </summary>
    static T? Read<T>(string path)
    {
        if (!File.Exists(path)) return default;
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
    }

    static void Write<T>(string path, T value)
    {
        ManagedFiles.WriteAtomic(path, JsonSerializer.Serialize(value));
    }

    /// <summary>
    /// An event with a reused Id overwrites its file. Afterwards only the 64 newest files by last
    /// write time are kept.
    /// </summary>
    static void Record(IntegrityEvent item)
    {
        Write(Path.Combine(Events, item.Id.ToString("N") + ".json"), item);
        foreach (FileInfo file in new DirectoryInfo(Events)
                     .EnumerateFiles("*.json")
                     .OrderByDescending(file => file.LastWriteTimeUtc).Skip(64))
            file.Delete();
    }

    /// <summary>
    /// Past 262144 bytes the log is moved to .1, replacing any older copy. Each line holds only the
    /// time, the operation, the exception type and the HResult, never the message.
    /// </summary>
    static void Log(string operation, Exception exception)
    {
        string path = Path.Combine(Private, "maintenance.log");
        if (new FileInfo(path) is { Exists: true, Length: > 262144 })
            File.Move(path, path + ".1", true);
        File.AppendAllText(path,
            $"{DateTimeOffset.UtcNow:O} {operation} " +
            $"{exception.GetType().Name} 0x{exception.HResult:X8}" +
            Environment.NewLine);
    }
}
