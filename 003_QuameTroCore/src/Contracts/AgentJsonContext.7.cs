using System.Text.Json;
using System.Text.Json.Serialization;
using QuameTro.Core.Auth;

namespace QuameTro.Core.Contracts;

[JsonSerializable(typeof(AgentEvent))]
[JsonSerializable(typeof(EventBatch))]
[JsonSerializable(typeof(BatchResponse))]
[JsonSerializable(typeof(DeviceRegistration))]
[JsonSerializable(typeof(RegistrationResponse))]
[JsonSerializable(typeof(AgentConfig))]
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(ApiError))]
[JsonSerializable(typeof(DevLoginRequest))]
[JsonSerializable(typeof(DevLoginResponse))]
[JsonSerializable(typeof(UserProfile))]
[JsonSerializable(typeof(AuthConfig))]
[JsonSerializable(typeof(PlaceMetadata))]
[JsonSerializable(typeof(PlaceFingerprintUpload))]
[JsonSerializable(typeof(PlaceResponse))]
[JsonSerializable(typeof(PlaceResponse[]))]
[JsonSerializable(typeof(GeolocateRequest))]
[JsonSerializable(typeof(GeolocateResponse))]
[JsonSerializable(typeof(NetworkResponse))]
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true,
    Converters = new[] { typeof(UtcTimestampConverter), typeof(WireEnumConverterFactory) })]
public partial class AgentJsonContext : JsonSerializerContext;
