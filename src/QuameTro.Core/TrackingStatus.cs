/*
 * Read-only value snapshot for the tray: tracking state, today's counted seconds, last sync, place
 * and presence, plus optional location, sync-failure and permission details.
 */
using QuameTro.Core.Contracts;

namespace QuameTro.Core;

public readonly record struct TrackingStatus(
    TrackingState State,
    bool Collecting,
    long TodayCountedSeconds,
    DateTimeOffset? LastSync,
    TrayPlace? CurrentPlace,
    PresenceResult? LastPresenceResult,
    bool PlaceNeedsEnrollment,
    LocationVerdict? LocationVerdict = default,
    bool SyncFailed = false,
    bool LocationAccessOff = false,
    IReadOnlyList<PermissionKind>? MissingPermissions = null);
