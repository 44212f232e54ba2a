using System.Text.Json;
using System.Text.Json.Serialization;
using QuameTro.Core.Networks;
using QuameTro.Core.Places;

namespace QuameTro.Core.Contracts;

/// <summary>
/// Source-generated JSON context for AOT and trimmed builds.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true,
    Converters = new[] { typeof(UtcTimestampConverter), typeof(WireEnumConverterFactory) })]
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
