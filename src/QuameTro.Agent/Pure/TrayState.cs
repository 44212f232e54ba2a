/*
 * The tray's verdict on one status snapshot: the sentence shown in the flyout, tooltip and
 * balloons, the icon, the primary action and, for a blocked permission, the Windows settings
 * pane that fixes it. From applies a fixed precedence; the static helpers format counted time and
 * decide when a latched collector failure stops counting.
 */
using System.Drawing;
using System.Globalization;
using QuameTro.Core;
using QuameTro.Core.Contracts;

namespace QuameTro.Agent.Pure;

/// <summary>
/// A record, so two refreshes that reach the same verdict compare equal and the tray shows no
/// balloon and makes no relayout for them. Labels carry no final stop: the permission balloon
/// appends its own second sentence.
/// </summary>
internal sealed record TrayState(string Label, TrayIconState Icon, TrayAction Action, PermissionKind? SettingsFor = null)
{
    /// <summary>
    /// Precedence: stopping, then (with no linked account) pending review and the sign-in reason,
    /// then a required update, pause, a blocked permission (Windows location off before a denied
    /// location or camera), a collector failure and finally healthy tracking. Pause comes before
    /// the blocked permissions because nothing is collected while paused. Blocked without
    /// SettingsFor (setup, HTTPS, a required update) names a cause Windows settings cannot fix.
    /// </summary>
    public static TrayState From(
        bool linked, TrackingStatus status, bool collectorFailure, bool stopping, TraySignIn signIn)
    {
        if (stopping) return new("Ethos is stopping", TrayIconState.SignedOut, TrayAction.None);
        if (!linked)
        {
            if (status.State == TrackingState.PendingReview)
                return new("Waiting for your organisation to approve this PC", TrayIconState.SignedOut, TrayAction.None);
            return signIn switch
            {
                TraySignIn.SetupNeeded => new("Ethos setup is needed before you can sign in", TrayIconState.Blocked, TrayAction.None),
                TraySignIn.Offline => new("Ethos is offline and will retry sign-in", TrayIconState.SignedOut, TrayAction.None),
                TraySignIn.NeedsInteraction => new("Sign in to start tracking", TrayIconState.SignedOut, TrayAction.SignIn),
                TraySignIn.HttpsRequired => new("Sign-in needs an HTTPS server address", TrayIconState.Blocked, TrayAction.None),
                _ => new("Signing in to Ethos…", TrayIconState.SignedOut, TrayAction.None)
            };
        }

        var missing = status.MissingPermissions ?? [];
        return status.State switch
        {
            TrackingState.UpdateRequired => new("Tracking is off until a required update installs", TrayIconState.Blocked, TrayAction.Update),
            TrackingState.Paused => new("Tracking is paused", TrayIconState.Paused, TrayAction.Resume),
            TrackingState.Active when status.LocationAccessOff =>
                new("Location is turned off in Windows", TrayIconState.Blocked, TrayAction.OpenSettings, PermissionKind.Location),
            TrackingState.Active when missing.Contains(PermissionKind.Location) =>
                new("Windows is blocking location access for Ethos", TrayIconState.Blocked, TrayAction.OpenSettings, PermissionKind.Location),
            TrackingState.Active when missing.Contains(PermissionKind.Camera) =>
                new("Windows is blocking camera access for Ethos", TrayIconState.Blocked, TrayAction.OpenSettings, PermissionKind.Camera),
            TrackingState.Active when collectorFailure => new("Some activity could not be recorded", TrayIconState.Error, TrayAction.Pause),
            TrackingState.Active => new("Tracking is on", TrayIconState.Tracking, TrayAction.Pause),
            _ => new("Tracking is off", TrayIconState.SignedOut, TrayAction.None)
        };
    }

    /// <summary>
    /// The latch stands until a sync after the one recorded when it was set. Example: latched at
    /// 09:00 with the last sync still 09:00, it stands; a 09:05 sync drops it. A latch set before
    /// any sync drops with the first sync.
    /// </summary>
    public static bool CollectorErrorStands(DateTimeOffset? latchedSync, DateTimeOffset? lastSync) =>
        lastSync is not { } last || latchedSync is { } latched && last <= latched;

    /// <summary>Hours and minutes, digits and ':' only: 45296 seconds give "12:34", 59 give "0:00".</summary>
    public static string CountedTime(long seconds)
    {
        var minutes = Math.Max(0, seconds) / 60;
        return string.Create(CultureInfo.InvariantCulture, $"{minutes / 60}:{minutes % 60:00}");
    }

    /// <summary>Without an account (null) the tooltip leaves out the counted time.</summary>
    public string Tooltip(long? countedSeconds) => countedSeconds is { } seconds
        ? $"Ethos: {Label}\nToday’s counted time: {CountedTime(seconds)}"
        : $"Ethos: {Label}";

    /// <summary>
    /// The glyph and disc colour for an icon state: the Windows status colours (success, caution,
    /// critical, neutral), lighter on a dark surface so the disc keeps its contrast.
    /// </summary>
    public static (TrayGlyph Glyph, Color Color) Appearance(TrayIconState icon, bool dark) => icon switch
    {
        TrayIconState.Tracking => (TrayGlyph.Check, dark ? Color.FromArgb(0x6C, 0xCB, 0x5F) : Color.FromArgb(0x0F, 0x7B, 0x0F)),
        TrayIconState.Paused => (TrayGlyph.Pause, dark ? Color.FromArgb(0x9D, 0x9D, 0x9D) : Color.FromArgb(0x6E, 0x6E, 0x6E)),
        TrayIconState.Blocked => (TrayGlyph.Exclamation, dark ? Color.FromArgb(0xFC, 0xE1, 0x00) : Color.FromArgb(0x9D, 0x5D, 0x00)),
        TrayIconState.Error => (TrayGlyph.Cross, dark ? Color.FromArgb(0xFF, 0x99, 0xA4) : Color.FromArgb(0xC4, 0x2B, 0x1C)),
        _ => (TrayGlyph.Dash, dark ? Color.FromArgb(0x9D, 0x9D, 0x9D) : Color.FromArgb(0x6E, 0x6E, 0x6E))
    };
}
