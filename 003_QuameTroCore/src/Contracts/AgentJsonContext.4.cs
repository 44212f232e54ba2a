using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

// ---------------------------------------------------------------
// AOT-safe JSON source-gen context for every wire DTO.
//
// Why this exists: the agent publishes with PublishAot=true and
// InvariantGlobalization=true, which strip the reflection-based
// System.Text.Json path. Calls without an explicit JsonTypeInfo
// throw at msbuild time on AOT builds, and the rare lookups that
// slip through fall back to "serialize as empty object" at runtime
// — silently producing bodies like `{}` on the wire. Wire enums
// (AgentEventType, AppActivityKind, AuthMode) and DateTimeOffset
// fields carry custom converters declared as host-level attributes
// so the generator picks them up; without that, the inlined nested
// types serialize as raw integers and the server returns 422 enum_parsing
// for /api/v1/events.
// ---------------------------------------------------------------
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true,
    Converters = new[]
    {
        typeof(UtcTimestampConverter),
        typeof(WireEnumConverterFactory),
    })]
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
public partial class AgentJsonContext : JsonSerializerContext;
