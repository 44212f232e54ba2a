using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    AllowOutOfOrderMetadataProperties = true,
    Converters = new[] { typeof(UtcTimestampConverter), typeof(WireEnumConverterFactory) }
)]
// --- M1: events ---
[JsonSerializable(typeof(AgentEvent))]

// --- M2: registration / config / batch ---
[JsonSerializable(typeof(DeviceRegistration))]
[JsonSerializable(typeof(RegistrationResponse))]
[JsonSerializable(typeof(AgentConfig))]
[JsonSerializable(typeof(EventBatch))]
[JsonSerializable(typeof(BatchResponse))]

// --- M3: places ---
[JsonSerializable(typeof(PlaceMetadata))]
[JsonSerializable(typeof(PlaceFingerprintUpload))]
[JsonSerializable(typeof(PlaceResponse))]
[JsonSerializable(typeof(PlaceResponse[]))]

// --- M4: location + network ---
[JsonSerializable(typeof(GeolocateRequest))]
[JsonSerializable(typeof(GeolocateResponse))]
[JsonSerializable(typeof(NetworkResponse))]

// --- M5: auth ---
[JsonSerializable(typeof(DevLoginRequest))]
[JsonSerializable(typeof(DevLoginResponse))]
[JsonSerializable(typeof(AuthConfig))]
[JsonSerializable(typeof(UserProfile))]

// --- M7: dashboard ---
[JsonSerializable(typeof(HealthResponse))]
[JsonSerializable(typeof(ApiError))]
public partial class AgentJsonContext : JsonSerializerContext
{
}
