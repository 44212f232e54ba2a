/*
 * Two immutable records: LocationInput bundles one moment's readings, and LocationResolution
 * carries what that moment resolved to.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Network;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Location;

/// <summary>
/// AdditionalPrivateBssids defaults to null, so callers may omit it; GnssPresent is kept apart from
/// the nullable Gnss reading.
/// </summary>
public sealed record LocationInput(
    DateTimeOffset Timestamp,
    DateOnly LocalDay,
    WifiScan Wifi,
    NetworkSnapshot Network,
    VpnSnapshot Vpn,
    GeolocatorReading Geolocator,
    GnssReading? Gnss,
    bool GnssPresent,
    bool OnAc,
    string Timezone,
    int UtcOffsetMin,
    NetworkResponse ServerNetwork,
    IReadOnlySet<string>? AdditionalPrivateBssids = null);

/// <summary>
/// Only Sample is required; ProviderFailed defaults to false.
/// </summary>
public sealed record LocationResolution(
    LocationSampleEvent Sample,
    FingerprintMatch? Match,
    GeoFix? Fix,
    string? Label,
    GeoCacheEntry? CacheWrite,
    string? CacheHit,
    ShadowHistory? ShadowHistory,
    bool ProviderFailed = false);
