/*
 * Defines the JSON shapes exchanged with the server (device registration, batched activity events,
 * agent settings, Wi-Fi place fingerprints and lookups, sign-in, profile, health and error bodies)
 * and a source-generated serializer context that all of them go through. Properties without an
 * explicit JsonPropertyName get snake_case names from the context, and null values are left out on
 * write. Timestamps and the types the registered converters handle go through those converters.
 * The records are positional, so reading fills their primary constructors, and a field missing
 * from the JSON arrives as its default (0, false or null) instead of failing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

/// <summary>
/// The attributes use the property: target so they land on the generated properties the serializer
/// reads. The property-level UtcTimestampConverter takes precedence over the context's converter
/// list. Path, User and Pid have no attribute, so they are written as "path", "user" and "pid", and
/// are left out entirely when null.
/// </summary>
public sealed record AgentEvent(
    [property: JsonPropertyName("ts"), JsonConverter(typeof(UtcTimestampConverter))] DateTimeOffset TimestampUtc,
    [property: JsonPropertyName("subtype")] string EventSubtype,
    [property: JsonPropertyName("process")] string ProcessName,
    string? Path = null,
    string? User = null,
    int? Pid = null);

/// <summary>
/// All four fields are non-nullable strings, but a null one would be dropped from the written JSON
/// rather than sent as null.
/// </summary>
public sealed record DeviceRegistration(
    [property: JsonPropertyName("hostname")] string Hostname,
    [property: JsonPropertyName("os_type")] string OsType,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("user")] string User);

/// <summary>
/// Its device_id uses the same wire name that EventBatch sends with each batch.
/// </summary>
public sealed record RegistrationResponse(
    [property: JsonPropertyName("agent_token")] string AgentToken,
    [property: JsonPropertyName("device_id")] string DeviceId);

/// <summary>
/// Apart from the checksum, every value is a plain int. A key missing from the server's JSON leaves
/// its value at 0, so a missing batch_interval_ms reads as 0 rather than raising an error.
/// </summary>
public sealed record AgentConfig(
    [property: JsonPropertyName("batch_interval_ms")] int BatchIntervalMs,
    [property: JsonPropertyName("heartbeat_interval_ms")] int HeartbeatIntervalMs,
    [property: JsonPropertyName("gossamer_probe_count")] int GossamerProbeCount,
    [property: JsonPropertyName("gossamer_checksum")] string GossamerChecksum,
    [property: JsonPropertyName("gossamer_relay_pool_cap")] int GossamerRelayPoolCap,
    [property: JsonPropertyName("gossamer_relay_channel_id")] int GossamerRelayChannelId,
    [property: JsonPropertyName("gossamer_wide_jitter_ms")] int GossamerWideJitterMs,
    [property: JsonPropertyName("gossamer_tight_jitter_ms")] int GossamerTightJitterMs,
    [property: JsonPropertyName("gossamer_fec_threshold")] int GossamerFecThreshold,
    [property: JsonPropertyName("gossamer_fec_fanout")] int GossamerFecFanout,
    [property: JsonPropertyName("gossamer_fec_ttl_ms")] int GossamerFecTtlMs);

/// <summary>
/// Events is written as a JSON array under "events", and each element follows AgentEvent's naming
/// and null-omission rules.
/// </summary>
public sealed record EventBatch(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("events")] IReadOnlyList<AgentEvent> Events);

/// <summary>
/// Both counts read as 0 when their key is absent.
/// </summary>
public sealed record BatchResponse(
    [property: JsonPropertyName("accepted")] int Accepted,
    [property: JsonPropertyName("rejected")] int Rejected);

/// <summary>
/// No attributes here, so names come from the snake_case policy: PresenceP becomes "presence_p",
/// MuRssi "mu_rssi" and SigmaRssi "sigma_rssi". A null Ssid or Channel is omitted. The type is not
/// listed in the context but is reached through the upload and geolocate types that hold it.
/// </summary>
public sealed record PlaceFingerprintAp(
    string Bssid,
    string? Ssid,
    int? Channel,
    double PresenceP,
    double MuRssi,
    double SigmaRssi);

/// <summary>
/// Aps gets the name "aps" from the naming policy, which matches the explicit name in
/// GeolocateRequest.
/// </summary>
public sealed record PlaceFingerprintUpload(
    PlaceFingerprintAp[] Aps);

/// <summary>
/// IsUserLabeled is an int here but a bool in PlaceResponse, so here it is written as a number, not
/// true/false. LastConfirmed needs its explicit name because the policy alone would give
/// "last_confirmed". The nullable trailing fields are omitted when null.
/// </summary>
public sealed record PlaceMetadata(
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("kind")] PlaceKind Kind,
    [property: JsonPropertyName("owner")] int Owner,
    [property: JsonPropertyName("is_user_labeled")] int IsUserLabeled,
    [property: JsonPropertyName("confidence")] Confidence Confidence,
    [property: JsonPropertyName("last_confirmed_at"), JsonConverter(typeof(UtcTimestampConverter))] DateTimeOffset LastConfirmed,
    [property: JsonPropertyName("center_lat")] double? CenterLat,
    [property: JsonPropertyName("center_lon")] double? CenterLon,
    [property: JsonPropertyName("radius_m")] double? RadiusM,
    [property: JsonPropertyName("stale")] bool? Stale,
    [property: JsonPropertyName("notes")] string? Notes,
    [property: JsonPropertyName("private_ssid_flag")] string? PrivateSsidFlag);

/// <summary>
/// The context also registers this type as an array, so a list of places can be read in one call.
/// </summary>
public sealed record PlaceResponse(
    [property: JsonPropertyName("place_id")] string PlaceId,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("kind")] PlaceKind Kind,
    [property: JsonPropertyName("center_lat")] double? CenterLat,
    [property: JsonPropertyName("center_lon")] double? CenterLon,
    [property: JsonPropertyName("radius_m")] double? RadiusM,
    [property: JsonPropertyName("is_user_labeled")] bool IsUserLabeled,
    [property: JsonPropertyName("score")] double? Score,
    [property: JsonPropertyName("confidence_tier")] string? ConfidenceTier);

public sealed record GeolocateRequest(
    [property: JsonPropertyName("aps")] PlaceFingerprintAp[] Aps);

/// <summary>
/// Only Status is required. Every other field defaults to null, so a reply carrying just status and
/// reason reads with the rest null. Kind is a string here, unlike PlaceKind in PlaceResponse, so it
/// is read as raw text.
/// </summary>
public sealed record GeolocateResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("place_id")] string? PlaceId = null,
    [property: JsonPropertyName("label")] string? Label = null,
    [property: JsonPropertyName("kind")] string? Kind = null,
    [property: JsonPropertyName("center_lat")] double? CenterLat = null,
    [property: JsonPropertyName("center_lon")] double? CenterLon = null,
    [property: JsonPropertyName("score")] double? Score = null,
    [property: JsonPropertyName("confidence_tier")] string? ConfidenceTier = null,
    [property: JsonPropertyName("match_threshold")] double? MatchThreshold = null,
    [property: JsonPropertyName("reason")] string? Reason = null);

/// <summary>
/// Observations is a long, so it holds counts beyond the range of int.
/// </summary>
public sealed record NetworkResponse(
    [property: JsonPropertyName("place_id")] string PlaceId,
    [property: JsonPropertyName("ssid")] string Ssid,
    [property: JsonPropertyName("bssid")] string? Bssid,
    [property: JsonPropertyName("mac_randomized")] bool MacRandomized,
    [property: JsonPropertyName("observations")] long Observations);

public sealed record DevLoginRequest(
    [property: JsonPropertyName("email")] string Email);

public sealed record DevLoginResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("user_id")] string UserId);

/// <summary>
/// The two optional values default to null and are omitted when this record is written.
/// </summary>
public sealed record AuthConfig(
    [property: JsonPropertyName("seth_url")] string SethUrl,
    [property: JsonPropertyName("supabase_url")] string? SupabaseUrl = null,
    [property: JsonPropertyName("supabase_anon_key")] string? SupabaseAnonKey = null);

/// <summary>
/// CreatedAt stays a string, so its text passes through without any timestamp conversion.
/// </summary>
public sealed record UserProfile(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("nickname")] string? Nickname,
    [property: JsonPropertyName("created_at")] string CreatedAt);

public sealed record HealthResponse(
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// The whole error body is a single "error" string.
/// </summary>
public sealed record ApiError(
    [property: JsonPropertyName("error")] string Error);

[JsonSerializable(typeof(AgentEvent))]
[JsonSerializable(typeof(DeviceRegistration))]
[JsonSerializable(typeof(RegistrationResponse))]
[JsonSerializable(typeof(AgentConfig))]
[JsonSerializable(typeof(EventBatch))]
[JsonSerializable(typeof(BatchResponse))]
[JsonSerializable(typeof(PlaceMetadata))]
[JsonSerializable(typeof(PlaceFingerprintUpload))]
[JsonSerializable(typeof(PlaceResponse))]
[JsonSerializable(typeof(PlaceResponse[]))]
[JsonSerializable(typeof(GeolocateRequest))]
[JsonSerializable(typeof(GeolocateResponse))]
[JsonSerializable(typeof(NetworkResponse))]
[JsonSerializable(typeof(DevLoginRequest))]
[JsonSerializable(typeof(DevLoginResponse))]
[JsonSerializable(typeof(AuthConfig))]
[JsonSerializable(typeof(UserProfile))]
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(ApiError))]
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true,
    Converters = [typeof(UtcTimestampConverter), typeof(WireEnumConverterFactory)])]
public partial class AgentJsonContext : JsonSerializerContext;
