/*
 * Removes the product. --uninstall, run elevated, writes uninstall.request with a deadline so each
 * tray reports its removal and exits, stops any agent still running after that, then copies this
 * executable into a new maintenance-state\run-<GUID> folder and starts the copy there as
 * --uninstall-worker. The worker runs only from such a folder. It removes the scheduled tasks, then
 * for the machine and for every user profile (loading the hive of a user who is not logged on) the
 * product's Run values, registry keys and folders, putting back the location consent values the
 * agent replaced, then the uninstall entry, the legacy config files and the machine folders. What
 * stays in use, this worker's own folder and extracted assemblies at least, is deleted at the next
 * boot. UninstallPlan names every key and path; WindowsCleanup deletes them without following
 * links.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using QuameTro.Core.Removal;
using QuameTro.Removal;

namespace QuameTro.Managed;

internal static partial class Program
{
    /// <summary>Nested in Program to share its install paths, health task name and PowerShell runner.</summary>
    static class UninstallEntry
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int RegLoadKey(SafeRegistryHandle key, string name, string file);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        static extern int RegUnLoadKey(SafeRegistryHandle key, string name);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, int access, out SafeAccessTokenHandle token);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll,
            ref TokenPrivilege state, int length, IntPtr previous, IntPtr returned);

        /// <summary>TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES, whose LUID is 4-byte aligned.</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        struct TokenPrivilege
        {
            public int Count;
            public long Luid;
            public int Attributes;
        }

        /// <summary>Mode is --uninstall or --uninstall-worker; every failure throws.</summary>
        public static int Run(string mode)
        {
            if (mode == "--uninstall") Request();
            else Work();
            return 0;
        }

        /// <summary>
        /// The deadline gives each tray ten seconds to report its removal, and it needs up to three
        /// more to exit; an agent still running after 15 seconds is stopped. This process does not
        /// wait for the worker, so the worker can also delete the executable it was started from.
        /// </summary>
        static void Request()
        {
            // Needed to stop other users' agents; an unelevated caller fails here, before any change.
            EnablePrivilege("SeDebugPrivilege");
            ManagedFiles.WriteAtomic(Path.Combine(Root, UninstallPlan.RequestFile),
                DateTimeOffset.UtcNow.AddSeconds(10).ToString("O", CultureInfo.InvariantCulture));
            for (int second = 0; second < 20 && WindowsSessions.AnyAgent(Exe); second++)
            {
                if (second == 15) WindowsSessions.StopAgents(Exe);
                Thread.Sleep(1000);
            }
            string worker = Path.Combine(Private, "run-" + Guid.NewGuid().ToString("N"), UninstallPlan.MaintenanceExe);
            Directory.CreateDirectory(Path.GetDirectoryName(worker)!);
            File.Copy(Environment.ProcessPath!, worker);
            ProcessStartInfo start = new(worker, "--uninstall-worker")
            {
                UseShellExecute = false,
                WorkingDirectory = Environment.SystemDirectory,
            };
            start.Environment["DOTNET_BUNDLE_EXTRACT_BASE_DIR"] = Path.Combine(Private, "bundle");
            Process.Start(start)!.Dispose();
        }

        /// <summary>
        /// The tasks go first, so neither starts maintenance or a health probe while files go. The
        /// install folder goes last: it holds this worker.
        /// </summary>
        static void Work()
        {
            if (!UninstallPlan.IsMaintenanceWorker(Environment.ProcessPath ?? "", Root))
                throw new InvalidOperationException("The uninstall worker runs only from a maintenance-state worker folder.");
            if (PowerShellAsync($$"""
$ErrorActionPreference = 'Stop'
foreach ($Name in '{{UninstallPlan.TaskName}}', '{{HealthTaskName}}') {
    if (Get-ScheduledTask -TaskName $Name -ErrorAction SilentlyContinue) {
        Stop-ScheduledTask -TaskName $Name -ErrorAction SilentlyContinue
        Unregister-ScheduledTask -TaskName $Name -Confirm:$false
    }
}
exit 0
""").GetAwaiter().GetResult() != 0)
                throw new InvalidOperationException("The scheduled tasks could not be removed.");
            // Loading the hive of a user who is not logged on takes both privileges.
            EnablePrivilege("SeBackupPrivilege");
            EnablePrivilege("SeRestorePrivilege");
            using (RegistryKey? run = WindowsCleanup.OpenKey(Registry.LocalMachine, UninstallPlan.RunPath, true))
                RemoveRunValue(run, "");
            using (RegistryKey? profiles = Registry.LocalMachine.OpenSubKey(
                       @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                foreach (string sid in profiles?.GetSubKeyNames() ?? [])
                {
                    // Local and domain accounts, and Microsoft Entra accounts.
                    if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal) &&
                        !sid.StartsWith("S-1-12-1-", StringComparison.Ordinal)) continue;
                    using RegistryKey? entry = profiles!.OpenSubKey(sid);
                    if (entry?.GetValue("ProfileImagePath") is string image) RemoveProfile(sid, image);
                }
            WindowsCleanup.RemoveRegistryTree(Registry.LocalMachine, UninstallPlan.ProductKey);
            WindowsCleanup.RemoveRegistryTree(Registry.LocalMachine, UninstallPlan.UninstallKey);
            string programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            foreach (string file in Directory.GetFiles(programData))
                if (UninstallPlan.IsLegacyConfigName(Path.GetFileName(file))) Remove(file);
            foreach (string path in UninstallPlan.MachinePaths(
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), programData,
                         Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)))
                Remove(path);
        }

        /// <summary>
        /// A hive that is not loaded is loaded from NTUSER.DAT under a name of its own while the path
        /// to it stays pinned, and unloaded before the folders go. A profile whose folders
        /// UninstallPlan refuses is reported and left alone.
        /// </summary>
        static void RemoveProfile(string sid, string image)
        {
            try
            {
                ProfileRemoval profile = UninstallPlan.ForProfile(image, "", "");
                string file = profile.ProfileRoot + @"\NTUSER.DAT", hive = sid;
                IDisposable? pin = null;
                if (!Registry.Users.GetSubKeyNames().Contains(sid, StringComparer.OrdinalIgnoreCase) &&
                    (pin = WindowsCleanup.PinHive(file)) is not null)
                {
                    hive = "QuameTro-" + sid;
                    int status = RegLoadKey(Registry.Users.Handle, hive, file);
                    if (status != 0)
                    {
                        pin.Dispose();
                        throw new Win32Exception(status, "Cannot load " + file + " (Win32 " + status + ").");
                    }
                }
                try
                {
                    using RegistryKey? user = WindowsCleanup.OpenKey(Registry.Users, hive, false);
                    if (user is not null) profile = RemoveUserKeys(user, profile);
                }
                finally
                {
                    if (pin is not null)
                    {
                        RegUnLoadKey(Registry.Users.Handle, hive);
                        pin.Dispose();
                    }
                }
                foreach (string path in new[] { profile.LocalData, profile.LegacyInstall, profile.BundleCache, profile.Shortcut })
                    Remove(path);
            }
            catch (ArgumentException exception) { Console.Error.WriteLine(sid + ": " + exception.Message); }
        }

        /// <summary>
        /// The redirected Local and Roaming folders are read unexpanded, since ForProfile expands only
        /// %USERPROFILE%. Each value kept under ConsentJournal is the agent's record of a ConsentPath
        /// value it replaced, and is written back before the product key goes. Windows' usage records
        /// for the agent executable under both consent stores go too.
        /// </summary>
        static ProfileRemoval RemoveUserKeys(RegistryKey user, ProfileRemoval profile)
        {
            string? local, roaming;
            using (RegistryKey? folders = WindowsCleanup.OpenKey(user,
                       @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders", false))
            {
                local = folders?.GetValue("Local AppData", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                roaming = folders?.GetValue("AppData", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            }
            profile = UninstallPlan.ForProfile(profile.ProfileRoot, local ?? "", roaming ?? "");
            using (RegistryKey? run = WindowsCleanup.OpenKey(user, UninstallPlan.RunPath, true))
                RemoveRunValue(run, profile.LegacyInstall);
            using (RegistryKey? journal = WindowsCleanup.OpenKey(user, UninstallPlan.ConsentJournal, false))
            using (RegistryKey? consent = journal is null ? null : WindowsCleanup.OpenKey(user, UninstallPlan.ConsentPath, true))
                foreach (string name in consent is null ? [] : journal!.GetValueNames())
                    consent!.SetValue(name, journal!.GetValue(name)!, journal.GetValueKind(name));
            foreach (string store in new[] { UninstallPlan.ConsentPath, UninstallPlan.CameraConsentPath })
            {
                string apps = store + @"\NonPackaged";
                string[] usage;
                using (RegistryKey? key = WindowsCleanup.OpenKey(user, apps, false)) usage = key?.GetSubKeyNames() ?? [];
                foreach (string name in usage.Where(UninstallPlan.IsProductUsageKey))
                    WindowsCleanup.RemoveRegistryTree(user, apps + @"\" + name);
            }
            WindowsCleanup.RemoveRegistryTree(user, UninstallPlan.ProductKey);
            return profile;
        }

        static void RemoveRunValue(RegistryKey? run, string legacy)
        {
            if (run?.GetValue(UninstallPlan.RunValue) is string value && UninstallPlan.IsProductRunValue(value, Root, legacy))
                run.DeleteValue(UninstallPlan.RunValue);
        }

        /// <summary>This worker's folder and the folder its assemblies were extracted to: in use until it exits.</summary>
        static readonly string[] Own =
            [Path.GetDirectoryName(Environment.ProcessPath)!, Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)];

        /// <summary>
        /// WindowsCleanup.Remove deletes everything it can, then reports a lock error for what is in
        /// use, but it stops at the first other error, which an assembly this worker has loaded gives.
        /// So a folder above one of Own is emptied entry by entry instead. What is in use goes at the
        /// next boot, each folder's contents before the folder.
        /// </summary>
        static void Remove(string path)
        {
            bool above = Own.Any(folder => folder.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase));
            if (above)
                foreach (string entry in Directory.GetFileSystemEntries(path)) Remove(entry);
            else if (!Own.Contains(path, StringComparer.OrdinalIgnoreCase))
                try
                {
                    WindowsCleanup.Remove(path);
                    return;
                }
                catch (Win32Exception exception) when (exception.NativeErrorCode is 32 or 33) { }
            if (!above && Directory.Exists(path))
                foreach (string entry in Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories).Reverse())
                    WindowsCleanup.DeleteAtBoot(entry);
            WindowsCleanup.DeleteAtBoot(path);
        }

        static void EnablePrivilege(string name)
        {
            // The current-process pseudo handle; TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY.
            if (!OpenProcessToken(new IntPtr(-1), 0x28, out SafeAccessTokenHandle token)) throw new Win32Exception();
            using (token)
            {
                // SE_PRIVILEGE_ENABLED. A privilege the token lacks is reported through the last
                // error (ERROR_NOT_ALL_ASSIGNED) of a call that succeeds.
                TokenPrivilege privilege = new() { Count = 1, Attributes = 2 };
                if (!LookupPrivilegeValue(null, name, out privilege.Luid) ||
                    !AdjustTokenPrivileges(token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero) ||
                    Marshal.GetLastPInvokeError() != 0)
                    throw new Win32Exception(Marshal.GetLastPInvokeError(), "This process lacks " + name + "; run it elevated.");
            }
        }
    }
}
