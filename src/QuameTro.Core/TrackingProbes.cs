using System;
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;

namespace QuameTro.Core;

/// <summary>
/// Tracking probe bundle. <c>Foreground</c> is required; the rest are
/// nullable so a host can omit any probe it does not have.
/// </summary>
public sealed record TrackingProbes(
    IWifiScanner? Wifi,
    IForegroundAppProbe Foreground,
    IInputProbe? Input,
    IPresenceDetector? Presence,
    IGeolocatorProbe? Geolocator,
    INetworkProbe? Network,
    IPowerSessionSource? Power,
    IPermissionProbe? Permissions,
    IGnssProbe? Gnss = null);

/// <summary>
/// Optional tracking tuning: timezones, location options and tolerances. Config is what collection
/// follows until the server's first config arrives; a host lays its machine policy over it.
/// </summary>
public sealed record TrackingOptions(
    TimeZoneInfo? OrgTimeZone = null,
    TimeZoneInfo? DeviceTimeZone = null,
    LocationOptions? Location = null,
    int InjectedToleranceSeconds = 3,
    int ClockJumpSeconds = 60,
    bool? UnexpectedProcessExit = null,
    AgentConfig? Config = null);
