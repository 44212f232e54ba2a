/*
 * Writes every instant as UTC ISO-8601 and reads any ISO-8601 instant back as a DateTimeOffset.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuameTro.Core.Contracts;

/// <summary>Wire timestamps: "2026-01-02T03:04:05.678Z", whatever offset the value carried.</summary>
public sealed class UtcTimestampConverter : JsonConverter<DateTimeOffset>
{
    public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        DateTimeOffset.TryParse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : throw new JsonException("A timestamp is not ISO-8601.");

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
}
