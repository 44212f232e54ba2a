/*
 * Checks how TrayState.From turns five inputs into a label, icon, action and settings target:
 * whether an account is linked, a TrackingStatus, a collector failure flag, a stopping flag and a
 * TraySignIn reason. It also checks the order in which these win in the cases shown. Stopping wins
 * over all, then a paused or update-required state, then a blocked permission, then a collector
 * failure. Further tests cover the collector error latch compared against sync times and the
 * hours-and-minutes text for counted seconds.
 */
using QuameTro.Agent.Pure;
using QuameTro.Core;
using QuameTro.Core.Contracts;

namespace QuameTro.Agent.Tests;

public class TrayStateTests
{
    /// <summary>
    /// Builds a status in which only the state, location access being switched off and the missing
    /// permissions vary.
    /// </summary>
    private static TrackingStatus Status(TrackingState state, bool locationOff = false, params PermissionKind[] missing) =>
        new(state, true, 3600, null, null, null, false, LocationAccessOff: locationOff, MissingPermissions: missing);

    /// <summary>
    /// A linked account that is not stopping, with an automatic sign-in reason.
    /// </summary>
    private static TrayState Linked(TrackingStatus status, bool collectorFailure = false) =>
        TrayState.From(true, status, collectorFailure, false, TraySignIn.Automatic);

    [Fact]
    public void WithoutALinkedAccountTheSignInReasonDecides()
    {
        var none = default(TrackingStatus);
        // Unlinked with no status: the TraySignIn reason alone picks the label, icon and action.
        var signingIn = TrayState.From(false, none, false, false, TraySignIn.Automatic);
        Assert.Equal(("Signing in to Ethos…", TrayIconState.SignedOut, TrayAction.None), (signingIn.Label, signingIn.Icon, signingIn.Action));
        var setup = TrayState.From(false, none, false, false, TraySignIn.SetupNeeded);
        Assert.Contains("setup is needed", setup.Label);
        Assert.Equal((TrayIconState.Blocked, TrayAction.None), (setup.Icon, setup.Action));
        Assert.Equal(TrayAction.None, TrayState.From(false, none, false, false, TraySignIn.Offline).Action);
        // Of the reasons checked, only NeedsInteraction offers a sign-in action.
        Assert.Equal(TrayAction.SignIn, TrayState.From(false, none, false, false, TraySignIn.NeedsInteraction).Action);
        Assert.Contains("HTTPS", TrayState.From(false, none, false, false, TraySignIn.HttpsRequired).Label);
        // A runtime waiting for approval is not linked; the sign-in reason no longer matters, and
        // a collector failure cannot show without an account.
        var review = TrayState.From(false, Status(TrackingState.PendingReview), true, false, TraySignIn.NeedsInteraction);
        Assert.Equal(("Waiting for your organisation to approve this PC", TrayAction.None), (review.Label, review.Action));
        Assert.Null(review.SettingsFor);
        // Without a counted time, the tooltip is the product name and the label alone.
        Assert.Equal("Ethos: Waiting for your organisation to approve this PC", review.Tooltip(null));
    }

    [Fact]
    public void ALinkedAccountFollowsTheTrackingState()
    {
        var tracking = Linked(Status(TrackingState.Active));
        Assert.Equal(("Tracking is on", TrayIconState.Tracking, TrayAction.Pause), (tracking.Label, tracking.Icon, tracking.Action));
        // The tracking icon is the enum's default value.
        Assert.Equal(default(TrayIconState), tracking.Icon); // the pulsing icon
        // Tooltip(3600) adds today's counted time as a second line, shown as 1:00.
        Assert.Equal("Ethos: Tracking is on\nToday’s counted time: 1:00", tracking.Tooltip(3600));
        // Paused wins over location being off, a missing camera and the collector failure.
        var paused = Linked(Status(TrackingState.Paused, true, PermissionKind.Camera), collectorFailure: true);
        Assert.Equal(("Tracking is paused", TrayIconState.Paused, TrayAction.Resume), (paused.Label, paused.Icon, paused.Action));
        var update = Linked(Status(TrackingState.UpdateRequired, true));
        // UpdateRequired wins over location being off and points at no settings page.
        Assert.Equal((TrayIconState.Blocked, TrayAction.Update), (update.Icon, update.Action));
        Assert.Null(update.SettingsFor);
        // A signed-out tracking state offers no action.
        Assert.Equal(TrayAction.None, Linked(Status(TrackingState.SignedOut)).Action);
        // Equal verdicts compare equal, which is what keeps refreshes from repeating balloons.
        Assert.Equal(tracking, Linked(Status(TrackingState.Active) with { TodayCountedSeconds = 7200 }));
    }

    [Fact]
    public void ABlockedPermissionPointsAtItsSettingsAndOutranksACollectorFailure()
    {
        // Location switched off wins over a missing camera and a collector failure, and names
        // Location as the settings target.
        var off = Linked(Status(TrackingState.Active, true, PermissionKind.Camera), collectorFailure: true);
        Assert.Equal(("Location is turned off in Windows", TrayIconState.Blocked, TrayAction.OpenSettings, PermissionKind.Location),
            (off.Label, off.Icon, off.Action, off.SettingsFor));
        // Location reported missing outranks the camera and gets its own label.
        var location = Linked(Status(TrackingState.Active, false, PermissionKind.Camera, PermissionKind.Location));
        Assert.Equal(("Windows is blocking location access for Ethos", PermissionKind.Location), (location.Label, location.SettingsFor));
        var camera = Linked(Status(TrackingState.Active, false, PermissionKind.Camera));
        Assert.Equal((TrayIconState.Blocked, TrayAction.OpenSettings, PermissionKind.Camera), (camera.Icon, camera.Action, camera.SettingsFor));
        // Verdicts that differ in label and settings target compare unequal.
        Assert.NotEqual(location, camera);
    }

    [Fact]
    public void ACollectorFailureShowsAnErrorUntilStoppingOverridesEverything()
    {
        var failed = Linked(Status(TrackingState.Active), collectorFailure: true);
        // A collector failure gives the error icon but keeps the Pause action of the active state.
        Assert.Equal(("Some activity could not be recorded", TrayIconState.Error, TrayAction.Pause), (failed.Label, failed.Icon, failed.Action));
        // Stopping overrides location being off, a collector failure and the sign-in reason, and
        // clears the action and the settings target.
        var stopping = TrayState.From(true, Status(TrackingState.Active, true), true, true, TraySignIn.NeedsInteraction);
        Assert.Equal(("Ethos is stopping", TrayAction.None), (stopping.Label, stopping.Action));
        Assert.Null(stopping.SettingsFor);
    }

    [Fact]
    public void TheCollectorLatchStandsUntilALaterSync()
    {
        var latched = new DateTimeOffset(2026, 5, 1, 9, 0, 0, TimeSpan.Zero);
        // The latch time comes first and the last sync time second. The error stands unless a sync
        // is strictly later than the latch, and no latch counts as earlier than any sync.
        Assert.True(TrayState.CollectorErrorStands(latched, latched));
        Assert.True(TrayState.CollectorErrorStands(latched, null));
        Assert.True(TrayState.CollectorErrorStands(null, null));
        Assert.False(TrayState.CollectorErrorStands(latched, latched.AddMinutes(5)));
        // Latched before any sync: the first sync carries it.
        Assert.False(TrayState.CollectorErrorStands(null, latched));
    }

    [Fact]
    public void CountedTimeIsHoursAndMinutes()
    {
        // Seconds are cut down to whole minutes, so 45299 gives 12:34 and 59 gives 0:00. A
        // negative count also gives 0:00, and hours are not capped, so 100:05 is possible.
        Assert.Equal("12:34", TrayState.CountedTime(12 * 3600 + 34 * 60 + 59));
        Assert.Equal("0:00", TrayState.CountedTime(59));
        Assert.Equal("0:00", TrayState.CountedTime(-5));
        Assert.Equal("100:05", TrayState.CountedTime(100 * 3600 + 300));
    }
}
