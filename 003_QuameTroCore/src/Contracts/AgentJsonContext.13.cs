using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

/// <summary>
/// Source-generated JSON context. snake_case wire names and omit-null applied by convention,
/// timestamps use the UtcTimestamp converter, enums use the wire-enum converter factory.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true,
    Converters = [typeof(UtcTimestampConverter), typeof(WireEnumConverterFactory)]
)]
// Event payloads
[JsonSerializable(typeof(AgentEvent))]
// Registration
[JsonSerializable(typeof(DeviceRegistration))]
[JsonSerializable(typeof(RegistrationResponse))]
[JsonSerializable(typeof(AgentConfig))]
// Batch
[JsonSerializable(typeof(EventBatch))]
[JsonSerializable(typeof(BatchResponse))]
// Locate
[JsonSerializable(typeof(PlaceMetadata))]
[JsonSerializable(typeof(PlaceFingerprintUpload))]
[JsonSerializable(typeof(PlaceResponse))]
[JsonSerializable(typeof(PlaceResponse[]))]
[JsonSerializable(typeof(GeolocateRequest))]
[JsonSerializable(typeof(GeolocateResponse))]
[JsonSerializable(typeof(NetworkResponse))]
// Auth
[JsonSerializable(typeof(DevLoginRequest))]
[JsonSerializable(typeof(DevLoginResponse))]
[JsonSerializable(typeof(AuthConfig))]
[JsonSerializable(typeof(UserProfile))]
// Health / errors
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(ApiError))]
public partial class AgentJsonContext : JsonSerializerContext;
