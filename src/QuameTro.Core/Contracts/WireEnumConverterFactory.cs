/*
 * Maps each supported enum to snake_case strings on the wire by returning a System.Text.Json
 * string-enum converter built for that exact type. CanConvert accepts any enum, while
 * CreateConverter knows only a fixed list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

/// <summary>Wire-format enum converter: snake_case strings. Created manually per enum type.</summary>
public sealed class WireEnumConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// Every enum in a serialized type is routed here, so enum values are written as strings
    /// instead of numbers.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum;

    public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options)
    {
        // Each branch names its enum at compile time, so the generic converter is built without
        // reflection.
        if (type == typeof(PermissionKind)) return For<PermissionKind>(options);
        if (type == typeof(TrackingState)) return For<TrackingState>(options);
        if (type == typeof(TrackingReason)) return For<TrackingReason>(options);
        if (type == typeof(SessionKind)) return For<SessionKind>(options);
        if (type == typeof(PresenceResult)) return For<PresenceResult>(options);
        if (type == typeof(LocationTier)) return For<LocationTier>(options);
        if (type == typeof(LocationVerdict)) return For<LocationVerdict>(options);
        if (type == typeof(PlaceKind)) return For<PlaceKind>(options);
        if (type == typeof(Confidence)) return For<Confidence>(options);
        if (type == typeof(LocationSource)) return For<LocationSource>(options);
        if (type == typeof(LocationFlag)) return For<LocationFlag>(options);
        if (type == typeof(VpnKind)) return For<VpnKind>(options);
        if (type == typeof(GeolocatorStatus)) return For<GeolocatorStatus>(options);
        if (type == typeof(IntegrityKind)) return For<IntegrityKind>(options);
        if (type == typeof(DeviceArchitecture)) return For<DeviceArchitecture>(options);
        if (type == typeof(AuthMode)) return For<AuthMode>(options);
        // An enum that passes CanConvert but is not listed fails here, with its full type name as
        // the message.
        throw new NotSupportedException(type.FullName);
    }

    /// <summary>
    /// With allowIntegerValues false, a JSON number in an enum field fails to read, so only the
    /// snake_case name is accepted.
    /// </summary>
    private static JsonConverter For<T>(JsonSerializerOptions options)
        where T : struct, Enum =>
        new JsonStringEnumConverter<T>(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false)
            .CreateConverter(typeof(T), options)!;
}
