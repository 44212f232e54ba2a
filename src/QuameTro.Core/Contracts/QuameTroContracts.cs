/*
 * Immutable records for the place and geolocation wire bodies, where fingerprint entries are
 * shared between place responses and uploads, and geolocation requests carry raw scanned access
 * points.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

// Wire shapes for the places + geolocate server endpoints.

public sealed record PlaceResponse(
    Guid Id,
    string Name,
    PlaceKind Kind,
    int ApCount,
    int CoreApCount,
    Confidence Confidence,
    DateTimeOffset EnrolledAt,
    double? Lat = null,
    double? Lon = null,
    double? RadiusM = null,
    bool? Shared = null,
    string? OwnerName = null,
    bool? Auto = null,
    string? FpHash = null,
    string? Label = null,
    bool? FingerprintWanted = null,
    PlaceFingerprintAp[]? Fingerprint = null);

/// <summary>
/// Used both in PlaceResponse.Fingerprint and PlaceFingerprintUpload.Aps, so a fetched fingerprint
/// has the same shape as one sent back.
/// No attributes here, so names come from the snake_case policy: PresenceP becomes "presence_p",
/// MuRssi "mu_rssi" and SigmaRssi "sigma_rssi". A null Ssid or Channel is omitted. The type is not
/// listed in the context but is reached through the place and upload types that hold it.
/// </summary>
public sealed record PlaceFingerprintAp(
    string Bssid,
    string? Ssid,
    int? Channel,
    double PresenceP,
    double MuRssi,
    double SigmaRssi);

/// <summary>
/// Learned-fingerprint upload body.
/// Aps gets the name "aps" from the naming policy, as GeolocateRequest.Aps does.
/// </summary>
public sealed record PlaceFingerprintUpload(PlaceFingerprintAp[] Aps);

public sealed record GeolocateRequest(GeolocateAp[] Aps);

/// <summary>
/// Rssi is a whole number here, unlike the double fingerprint statistics, and Channel may be left
/// out.
/// </summary>
public sealed record GeolocateAp(string Bssid, int Rssi, int? Channel = null);
