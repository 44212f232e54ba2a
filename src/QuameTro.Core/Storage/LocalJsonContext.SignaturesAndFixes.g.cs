using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Storage;

internal partial class LocalJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    public JsonTypeInfo<RssiSignature[]> RssiSignatureArray => _RssiSignatureArray ?? (_RssiSignatureArray = (JsonTypeInfo<RssiSignature[]>)(object)Options.GetTypeInfo(typeof(RssiSignature[])));

    public JsonTypeInfo<ShadowHistory> ShadowHistory => _ShadowHistory ?? (_ShadowHistory = (JsonTypeInfo<ShadowHistory>)(object)Options.GetTypeInfo(typeof(ShadowHistory)));

    public JsonTypeInfo<AdapterType> AdapterType => _AdapterType ?? (_AdapterType = (JsonTypeInfo<AdapterType>)(object)Options.GetTypeInfo(typeof(AdapterType)));

    public JsonTypeInfo<GeoFix> GeoFix => _GeoFix ?? (_GeoFix = (JsonTypeInfo<GeoFix>)(object)Options.GetTypeInfo(typeof(GeoFix)));

    private static JsonPropertyInfo[] RssiSignaturePropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] array = new JsonPropertyInfo[2];
        JsonPropertyInfoValues<string> info = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RssiSignature),
            Converter = null,
            Getter = (object obj) => ((RssiSignature)obj).Bssid,
            Setter = delegate
            {
                throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Bssid",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(RssiSignature).GetProperty("Bssid", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
        };
        array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
        array[0].IsGetNullable = false;
        array[0].IsSetNullable = false;
        JsonPropertyInfoValues<int> info2 = new JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(RssiSignature),
            Converter = null,
            Getter = (object obj) => ((RssiSignature)obj).Rssi,
            Setter = delegate
            {
                throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Rssi",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(RssiSignature).GetProperty("Rssi", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(int), Array.Empty<Type>(), null)
        };
        array[1] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        return array;
    }

    private void RssiSignatureSerializeHandler(Utf8JsonWriter writer, RssiSignature value)
    {
        if ((object)value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WriteString(PropName_Bssid, value.Bssid);
        writer.WriteNumber(PropName_Rssi, value.Rssi);
        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[] RssiSignatureCtorParamInit()
    {
        return new JsonParameterInfoValues[2]
        {
            new JsonParameterInfoValues
            {
                Name = "Bssid",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Rssi",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
    }

    private JsonTypeInfo<RssiSignature[]> Create_RssiSignatureArray(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<RssiSignature[]>(options, out var jsonTypeInfo))
        {
            JsonCollectionInfoValues<RssiSignature[]> info = new JsonCollectionInfoValues<RssiSignature[]>
            {
                ObjectCreator = null,
                SerializeHandler = RssiSignatureArraySerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, info);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private void RssiSignatureArraySerializeHandler(Utf8JsonWriter writer, RssiSignature[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        for (int i = 0; i < value.Length; i++)
        {
            RssiSignatureSerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    private JsonTypeInfo<ShadowHistory> Create_ShadowHistory(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<ShadowHistory>(options, out var jsonTypeInfo))
        {
            JsonObjectInfoValues<ShadowHistory> info = new JsonObjectInfoValues<ShadowHistory>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = (object[] args) => new ShadowHistory((GeoFix?)args[0], (DateOnly)args[1], (DateOnly?)args[2], (string)args[3]),
                PropertyMetadataInitializer = (JsonSerializerContext _) => ShadowHistoryPropInit(options),
                ConstructorParameterMetadataInitializer = ShadowHistoryCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(ShadowHistory).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[4]
                {
                    typeof(GeoFix?),
                    typeof(DateOnly),
                    typeof(DateOnly?),
                    typeof(string)
                }, null),
                SerializeHandler = ShadowHistorySerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, info);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] ShadowHistoryPropInit(JsonSerializerOptions options)
    {
        JsonPropertyInfo[] array = new JsonPropertyInfo[4];
        JsonPropertyInfoValues<GeoFix?> info = new JsonPropertyInfoValues<GeoFix?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ShadowHistory),
            Converter = null,
            Getter = (object obj) => ((ShadowHistory)obj).RepeatedFix,
            Setter = delegate
            {
                throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RepeatedFix",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(ShadowHistory).GetProperty("RepeatedFix", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(GeoFix?), Array.Empty<Type>(), null)
        };
        array[0] = JsonMetadataServices.CreatePropertyInfo(options, info);
        JsonPropertyInfoValues<DateOnly> info2 = new JsonPropertyInfoValues<DateOnly>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ShadowHistory),
            Converter = null,
            Getter = (object obj) => ((ShadowHistory)obj).FirstDay,
            Setter = delegate
            {
                throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "FirstDay",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(ShadowHistory).GetProperty("FirstDay", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(DateOnly), Array.Empty<Type>(), null)
        };
        array[1] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        JsonPropertyInfoValues<DateOnly?> info3 = new JsonPropertyInfoValues<DateOnly?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ShadowHistory),
            Converter = null,
            Getter = (object obj) => ((ShadowHistory)obj).OverrideDay,
            Setter = delegate
            {
                throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "OverrideDay",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(ShadowHistory).GetProperty("OverrideDay", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(DateOnly?), Array.Empty<Type>(), null)
        };
        array[2] = JsonMetadataServices.CreatePropertyInfo(options, info3);
        JsonPropertyInfoValues<string> info4 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(ShadowHistory),
            Converter = null,
            Getter = (object obj) => ((ShadowHistory)obj).LastTimezone,
            Setter = delegate
            {
                throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode.");
            },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LastTimezone",
            JsonPropertyName = null,
            AttributeProviderFactory = () => typeof(ShadowHistory).GetProperty("LastTimezone", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, typeof(string), Array.Empty<Type>(), null)
        };
        array[3] = JsonMetadataServices.CreatePropertyInfo(options, info4);
        return array;
    }

    private void ShadowHistorySerializeHandler(Utf8JsonWriter writer, ShadowHistory? value)
    {
        if ((object?)value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WritePropertyName(PropName_RepeatedFix);
        JsonSerializer.Serialize(writer, value.RepeatedFix, NullableGeoFix);
        writer.WritePropertyName(PropName_FirstDay);
        JsonSerializer.Serialize(writer, value.FirstDay, DateOnly);
        writer.WritePropertyName(PropName_OverrideDay);
        JsonSerializer.Serialize(writer, value.OverrideDay, NullableDateOnly);
        writer.WriteString(PropName_LastTimezone, value.LastTimezone);
        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[] ShadowHistoryCtorParamInit()
    {
        return new JsonParameterInfoValues[4]
        {
            new JsonParameterInfoValues
            {
                Name = "RepeatedFix",
                ParameterType = typeof(GeoFix?),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "FirstDay",
                ParameterType = typeof(DateOnly),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "OverrideDay",
                ParameterType = typeof(DateOnly?),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "LastTimezone",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };
    }

    private JsonTypeInfo<AdapterType> Create_AdapterType(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<AdapterType>(options, out var jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<AdapterType>(options, JsonMetadataServices.GetEnumConverter<AdapterType>(options));
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private JsonTypeInfo<GeoFix> Create_GeoFix(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<GeoFix>(options, out var jsonTypeInfo))
        {
            JsonObjectInfoValues<GeoFix> info = new JsonObjectInfoValues<GeoFix>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = (object[] args) => new GeoFix
                {
                    Latitude = (double)args[0],
                    Longitude = (double)args[1],
                    AccuracyM = (double)args[2],
                    Timestamp = (DateTimeOffset)args[3]
                },
                PropertyMetadataInitializer = (JsonSerializerContext _) => GeoFixPropInit(options),
                ConstructorParameterMetadataInitializer = GeoFixCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(GeoFix).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Array.Empty<Type>(), null),
                SerializeHandler = GeoFixSerializeHandler
            };
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, info);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
