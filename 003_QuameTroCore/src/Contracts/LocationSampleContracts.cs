/*
 * Turns values of six enum types into fixed JSON strings, and serializes them through
 * System.Text.Json write-only converters. The factory accepts only these six types and builds one
 * WireEnumConverter<T> for each by reflection. Each converter's Write passes the value to ToWire,
 * which switches first on the enum's type and then on its member. Any member not listed throws
 * ArgumentOutOfRangeException, so adding a member also needs a new arm here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

public static class WireEnums
{
    /// <summary>
    /// For example, LocationSource.IpGeo gives "ip_geo" and LocationTier.B gives "B". Tiers keep
    /// upper-case letters, unlike every other mapping. An integer cast to one of these enums with
    /// no listed member falls to a discard arm and throws.
    /// </summary>
    public static string ToWire(Enum value)
        => value switch
        {
            Verdict v => v switch
            {
                Verdict.Inside => "inside",
                Verdict.Approaching => "approaching",
                Verdict.Outside => "outside",
                Verdict.Transitioning => "transitioning",
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            },
            LocationSource s => s switch
            {
                LocationSource.Wifi => "wifi",
                LocationSource.Gnss => "gnss",
                LocationSource.IpGeo => "ip_geo",
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            },
            Confidence c => c switch
            {
                Confidence.High => "high",
                Confidence.Provisional => "provisional",
                Confidence.Unknown => "unknown",
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            },
            LocationFlag f => f switch
            {
                LocationFlag.VPN => "vpn",
                LocationFlag.KNOWN_LOC_WIFI => "known_loc_wifi",
                LocationFlag.WIFI_RADIO_OFF => "wifi_radio_off",
                LocationFlag.MULTI_NETWORK => "multi_network",
                LocationFlag.RADIO_OFF => "radio_off",
                LocationFlag.NO_FIX => "no_fix",
                LocationFlag.DEPRIORITIZED => "deprioritized",
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            },
            PlaceKind k => k switch
            {
                PlaceKind.Home => "home",
                PlaceKind.Work => "work",
                PlaceKind.Outdoor => "outdoor",
                PlaceKind.Venue => "venue",
                PlaceKind.Known => "known",
                PlaceKind.Unknown => "unknown",
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            },
            LocationTier t => t switch
            {
                LocationTier.A => "A",
                LocationTier.B => "B",
                LocationTier.C => "C",
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            },
            _ => throw new ArgumentOutOfRangeException(nameof(value))
        };
}

public sealed class WireEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    /// <summary>
    /// Reading is never supported, so deserializing any of these enum types with these options
    /// fails.
    /// </summary>
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => throw new NotSupportedException();

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(WireEnums.ToWire(value));
}

public sealed class WireEnumConverterFactory : JsonConverterFactory
{
    /// <summary>
    /// Matching is by exact type, so any other enum is left to the serializer's default handling.
    /// </summary>
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert == typeof(Verdict)
        || typeToConvert == typeof(LocationSource)
        || typeToConvert == typeof(Confidence)
        || typeToConvert == typeof(LocationFlag)
        || typeToConvert == typeof(PlaceKind)
        || typeToConvert == typeof(LocationTier);

    /// <summary>
    /// This is only reached for types that CanConvert accepted, so the struct, Enum constraint on
    /// the generic always holds.
    /// </summary>
    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        => (JsonConverter?)Activator.CreateInstance(
            typeof(WireEnumConverter<>).MakeGenericType(typeToConvert));
}
