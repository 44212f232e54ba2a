/*
 * Pins down how uninstall decides what belongs to the product. It covers the per-profile and
 * machine-wide paths it will remove. It also covers the checks that tell its own Run values,
 * maintenance workers, usage keys and legacy config files from names that merely look alike. The
 * last test covers InteractivePromptSchedule on a TestClock. There only one sign-in prompt runs at
 * a time, and an automatic prompt that ended without sign-in holds back the next automatic one.
 */
using QuameTro.Core.Authentication;
using QuameTro.Core.Removal;

namespace QuameTro.Core.Tests;

public class RemovalAndPromptTests
{
    [Fact]
    public void UninstallPlanNamesOnlyTheProductsOwnPaths()
    {
        // %USERPROFILE% is expanded against the profile path passed in, not the current user's
        // environment.
        var profile = UninstallPlan.ForProfile(@"C:\Users\ana", @"%USERPROFILE%\AppData\Local", "");
        Assert.Equal(@"C:\Users\ana\AppData\Local\QuameTro", profile.LocalData);
        // With an empty third argument the shortcut falls back to the Start Menu Programs folder
        // under the profile's Roaming data.
        Assert.Equal(@"C:\Users\ana\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\QuameTro.lnk", profile.Shortcut);
        // A redirected folder outside the profile, a sibling with the same prefix, a relative or
        // bare drive root and a component that steps up are all refused.
        Assert.Throws<ArgumentException>(() => UninstallPlan.ForProfile(@"C:\Users\ana", @"D:\Data", ""));
        // The sibling shares the profile path as a plain string prefix, so containment has to be
        // checked by whole path components.
        Assert.Throws<ArgumentException>(() => UninstallPlan.ForProfile(@"C:\Users\ana", @"C:\Users\ana2\Local", ""));
        Assert.Throws<ArgumentException>(() => UninstallPlan.ForProfile(@"Users\ana", "", ""));
        Assert.Throws<ArgumentException>(() => UninstallPlan.ForProfile(@"C:\", "", ""));
        Assert.Throws<ArgumentException>(() => UninstallPlan.ForProfile(@"C:\Users\..\Windows", "", ""));

        // Each machine root gets the product folder appended, and the third gets the shortcut
        // file.
        Assert.Equal([@"C:\Program Files\QuameTro", @"C:\ProgramData\QuameTro", @"C:\ProgramData\Start\QuameTro.lnk"],
            UninstallPlan.MachinePaths(@"C:\Program Files", @"C:\ProgramData", @"C:\ProgramData\Start"));
    }

    [Fact]
    public void ProductValuesAndWorkersAreToldApartFromLookalikes()
    {
        const string install = @"C:\Program Files\QuameTro";
        // Surrounding spaces and quotes around the executable path are tolerated, together with
        // the --user-autostart argument.
        Assert.True(UninstallPlan.IsProductRunValue(@" ""C:\Program Files\QuameTro\QuameTro.Agent.exe"" --user-autostart ", install, ""));
        // The same executable with a different argument is refused, so the argument is part of the
        // match.
        Assert.False(UninstallPlan.IsProductRunValue(@"C:\Program Files\QuameTro\QuameTro.Agent.exe --other", install, ""));
        // A file with the same name outside the install folder is refused.
        Assert.False(UninstallPlan.IsProductRunValue(@"C:\Evil\QuameTro.Agent.exe", install, ""));

        // A run folder named with a 32-digit GUID in N format is recognised; run-7 below is not.
        var worker = install + @"\maintenance-state\run-" + Guid.NewGuid().ToString("N") + @"\QuameTro.Managed.exe";
        Assert.True(UninstallPlan.IsMaintenanceWorker(worker, install));
        // A fixed transaction-worker folder is accepted as well.
        Assert.True(UninstallPlan.IsMaintenanceWorker(install + @"\maintenance-state\transaction-worker\QuameTro.Managed.exe", install));
        Assert.False(UninstallPlan.IsMaintenanceWorker(install + @"\maintenance-state\run-7\QuameTro.Managed.exe", install));
        // maintenance-state2 starts with the right text but is a different folder.
        Assert.False(UninstallPlan.IsMaintenanceWorker(install + @"\maintenance-state2\transaction-worker\QuameTro.Managed.exe", install));

        // Usage keys hold the full path with # in place of each backslash; a bare file name does
        // not count.
        Assert.True(UninstallPlan.IsProductUsageKey(@"C:#Program Files#QuameTro#QuameTro.Agent.exe"));
        Assert.False(UninstallPlan.IsProductUsageKey("QuameTro.Agent.exe"));
        Assert.True(UninstallPlan.IsLegacyConfigName("QuameTro.legacy-1.json"));
        // A suffix that steps up a folder is refused, and so is an empty suffix below.
        Assert.False(UninstallPlan.IsLegacyConfigName(@"QuameTro.legacy-..\x"));
        Assert.False(UninstallPlan.IsLegacyConfigName("QuameTro.legacy-"));
    }

    [Fact]
    public void OnlyOnePromptRunsAndAMissedAutomaticOneBacksOff()
    {
        // Only Advance moves this clock here; no delays are awaited.
        var clock = new TestClock(DateTimeOffset.UnixEpoch);
        var prompts = new InteractivePromptSchedule(clock);

        // An automatic prompt begins, and while it runs even a user-initiated one is refused.
        Assert.True(prompts.TryBegin(userInitiated: false));
        Assert.False(prompts.TryBegin(userInitiated: true));
        prompts.Complete(signedIn: false);

        // After an automatic prompt that ended without sign-in, the next automatic one is not yet
        // due, though the user can still start one.
        Assert.False(prompts.AutomaticDue);
        Assert.True(prompts.TryBegin(userInitiated: true));
        prompts.Complete(signedIn: false);
        clock.Advance(TimeSpan.FromMinutes(10));
        // Ten minutes later an automatic prompt may begin again.
        Assert.True(prompts.TryBegin(userInitiated: false));
        prompts.Complete(signedIn: true);
        // A successful sign-in leaves automatic prompts due.
        Assert.True(prompts.AutomaticDue);
    }
}
