/*
 * Defines the immutable wire records for places, place fingerprints, geolocation and network
 * lookups. Members are fixed to JSON names by attributes, except in NetworkResponse, which takes
 * its names from the snake_case policy of AgentJsonContext. Nullable members left null are dropped
 * from output under that context's WhenWritingNull setting.
 */
using System;
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts
{
    /// <summary>
    /// Kind, Lat and Lon may be absent, while RadiusM and Confidence are non-nullable and read as 0
    /// when the JSON omits them.
    /// </summary>
    public sealed record PlaceResponse
    {
        [JsonPropertyName("place_id")] public Guid PlaceId { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("kind")] public PlaceKind? Kind { get; init; }
        [JsonPropertyName("lat")] public double? Lat { get; init; }
        [JsonPropertyName("lon")] public double? Lon { get; init; }
        [JsonPropertyName("radius_m")] public double RadiusM { get; init; }
        [JsonPropertyName("confidence")] public double Confidence { get; init; }
        [JsonPropertyName("source")] public LocationSource Source { get; init; }
    }

    /// <summary>
    /// Every member is nullable, so an instance with only Label set serializes as just the label
    /// property.
    /// </summary>
    public sealed record PlaceMetadata
    {
        [JsonPropertyName("label")] public string? Label { get; init; }
        [JsonPropertyName("kind")] public PlaceKind? Kind { get; init; }
        [JsonPropertyName("category")] public PlaceCategory? Category { get; init; }
        [JsonPropertyName("monitored")] public bool? Monitored { get; init; }
        [JsonPropertyName("fixed_fp_hash")] public string? FixedFpHash { get; init; }
        [JsonPropertyName("cost_if_wrong")] public Confidence? CostIfWrong { get; init; }
    }

    public sealed record PlaceFingerprintUpload
    {
        /// <summary>
        /// Initialized to an empty string so FpHash is not null when the JSON leaves the property
        /// out.
        /// </summary>
        [JsonPropertyName("fp_hash")] public string FpHash { get; init; } = "";
        [JsonPropertyName("aps")] public PlaceFingerprintAp[]? Aps { get; init; }
        [JsonPropertyName("places")] public PlaceSnapshot[]? Places { get; init; }
    }

    public sealed record PlaceFingerprintAp
    {
        [JsonPropertyName("bssid_hash")] public string BssidHash { get; init; } = "";
        [JsonPropertyName("rssi")] public int Rssi { get; init; }
    }

    public sealed record PlaceSnapshot
    {
        [JsonPropertyName("id")] public Guid Id { get; init; }
        [JsonPropertyName("lat")] public double? Lat { get; init; }
        [JsonPropertyName("lon")] public double? Lon { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("kind")] public PlaceKind? Kind { get; init; }
    }

    public sealed record GeolocateRequest
    {
        [JsonPropertyName("timestamp")] public DateTimeOffset Timestamp { get; init; }
    }

    public sealed record GeolocateResponse
    {
        [JsonPropertyName("lat")] public double Lat { get; init; }
        [JsonPropertyName("lon")] public double Lon { get; init; }
        [JsonPropertyName("source")] public string? Source { get; init; }
        [JsonPropertyName("accuracy_m")] public double AccuracyM { get; init; }
    }

    /// <summary>
    /// Without attributes, names follow the context policy, so IsDatacenter becomes is_datacenter
    /// and AsnOrg becomes asn_org. The optional trailing parameters default to null and are then
    /// omitted.
    /// </summary>
    public sealed record NetworkResponse(
        string Ip,
        bool IsDatacenter,
        bool IsKnownVpn,
        int? Asn = null,
        string? AsnOrg = null,
        string? Country = null);
}
