#pragma warning disable CS0618
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Storage;

internal partial class LocalJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    /// <summary>
    /// Returns one descriptor per serialized WifiScan member, in the same order as the constructor
    /// parameters below. Each descriptor pairs the JSON name with a getter and is created against
    /// the given options, so naming policy and converters from those options still apply.
    /// </summary>
    private static JsonPropertyInfo[] WifiScanPropInit(JsonSerializerOptions options)
    {
        // The length must equal the number of descriptors filled in. Adding a WifiScan member
        // means growing this array, adding a descriptor, a constructor parameter entry and a write
        // step in WifiScanSerializeHandler.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[11];
        // The setter throws rather than assigning because the property is init-only. On read the
        // value reaches the object through constructor parameter 0, which has the same name. A
        // null Converter means the list converter is resolved from options.
        var info0 = new JsonPropertyInfoValues<IReadOnlyList<WifiAccessPoint>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).AccessPoints,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AccessPoints",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("AccessPoints", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(IReadOnlyList<WifiAccessPoint>), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<IReadOnlyList<WifiAccessPoint>>(options, info0);
        // The list is marked non-nullable for both reading and writing, which agrees with
        // IsNullable false on its constructor parameter. When the options enforce nullable
        // annotations, a JSON null here is rejected rather than stored.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        var info1 = new JsonPropertyInfoValues<WifiRadioState>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).RadioState,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RadioState",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("RadioState", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(WifiRadioState), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<WifiRadioState>(options, info1);
        var info2 = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).AirplaneMode,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AirplaneMode",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("AirplaneMode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info2);
        var info3 = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).BluetoothOn,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "BluetoothOn",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("BluetoothOn", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info3);
        // The property is declared string? while the attribute lookup below uses typeof(string),
        // because a nullable reference annotation is not a separate runtime type.
        var info4 = new JsonPropertyInfoValues<string?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).AdapterMac,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AdapterMac",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("AdapterMac", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);
        var info5 = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).MacRandomizationEnabled,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MacRandomizationEnabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("MacRandomizationEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info5);
        var info6 = new JsonPropertyInfoValues<int?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).ConnectedChannel,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ConnectedChannel",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("ConnectedChannel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[6] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info6);
        // AccessDenied is a plain bool, so it is always written as true or false, never null. A
        // document without it reads back as false through the constructor default.
        var info7 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).AccessDenied,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AccessDenied",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("AccessDenied", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[7] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info7);
        // A Guid? member is written through the NullableGuid metadata in the serialize handler, so
        // a missing adapter id appears as JSON null rather than as an empty Guid.
        var info8 = new JsonPropertyInfoValues<Guid?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).AdapterId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "AdapterId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("AdapterId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(Guid?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[8] = JsonMetadataServices.CreatePropertyInfo<Guid?>(options, info8);
        var info9 = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).Connected,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Connected",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("Connected", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[9] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info9);
        // Fresh is the only member whose constructor default is true. A JSON document that lacks
        // Fresh therefore deserializes as fresh, not stale.
        var info10 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(WifiScan),
            Converter = null,
            Getter = static obj => ((WifiScan)obj).Fresh,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Fresh",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(WifiScan).GetProperty("Fresh", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[10] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info10);
        // Indexes in this array are independent of the constructor Position values. Properties are
        // paired with parameters by name.
        return properties;
    }

    /// <summary>
    /// Writes every WifiScan member in a fixed order, using the pre-encoded PropName_ fields for
    /// the member names. Null nullable members are emitted as JSON null instead of being left out,
    /// so every written object carries all eleven keys.
    /// </summary>
    private void WifiScanSerializeHandler(Utf8JsonWriter writer, WifiScan? value)
    {
        // A null WifiScan becomes the JSON literal null rather than an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WritePropertyName(PropName_AccessPoints);
        // The access point list is handed to its own handler, which writes the array and each
        // element.
        IReadOnlyListWifiAccessPointSerializeHandler(writer, value.AccessPoints);
        writer.WritePropertyName(PropName_RadioState);
        // The radio state is written through the context's WifiRadioState metadata, so any
        // converter registered for that type in the options is honoured.
        JsonSerializer.Serialize(writer, value.RadioState, WifiRadioState);
        writer.WritePropertyName(PropName_AirplaneMode);
        JsonSerializer.Serialize(writer, value.AirplaneMode, NullableBoolean);
        writer.WritePropertyName(PropName_BluetoothOn);
        JsonSerializer.Serialize(writer, value.BluetoothOn, NullableBoolean);
        // WriteString writes JSON null when AdapterMac is null, which keeps the key present, the
        // same as the other optional members.
        writer.WriteString(PropName_AdapterMac, value.AdapterMac);
        writer.WritePropertyName(PropName_MacRandomizationEnabled);
        JsonSerializer.Serialize(writer, value.MacRandomizationEnabled, NullableBoolean);
        writer.WritePropertyName(PropName_ConnectedChannel);
        JsonSerializer.Serialize(writer, value.ConnectedChannel, NullableInt32);
        // The plain bool members skip serializer dispatch and are written directly as JSON true or
        // false.
        writer.WriteBoolean(PropName_AccessDenied, value.AccessDenied);
        writer.WritePropertyName(PropName_AdapterId);
        JsonSerializer.Serialize(writer, value.AdapterId, NullableGuid);
        writer.WritePropertyName(PropName_Connected);
        JsonSerializer.Serialize(writer, value.Connected, NullableBoolean);
        writer.WriteBoolean(PropName_Fresh, value.Fresh);
        // Closing the object completes one self-contained JSON object for this value. The writer
        // may sit inside an array or an outer object, as with LocalScanContext.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the WifiScan constructor for deserialization. Position is the argument slot, and
    /// Name matches a JSON member through the property of the same name. When a member is absent, a
    /// parameter with HasDefaultValue receives DefaultValue. For example, missing AirplaneMode
    /// gives null and missing Fresh gives true.
    /// </summary>
    private static JsonParameterInfoValues[] WifiScanCtorParamInit() => [
        new JsonParameterInfoValues
        {
            // AccessPoints and RadioState have no default value. If they are absent from the JSON,
            // they receive their type default unless the options require constructor parameters to
            // be present.
            Name = "AccessPoints",
            ParameterType = typeof(IReadOnlyList<WifiAccessPoint>),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "RadioState",
            ParameterType = typeof(WifiRadioState),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "AirplaneMode",
            ParameterType = typeof(bool?),
            Position = 2,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        },
        new JsonParameterInfoValues
        {
            Name = "BluetoothOn",
            ParameterType = typeof(bool?),
            Position = 3,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        },
        new JsonParameterInfoValues
        {
            Name = "AdapterMac",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        },
        new JsonParameterInfoValues
        {
            Name = "MacRandomizationEnabled",
            ParameterType = typeof(bool?),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        },
        new JsonParameterInfoValues
        {
            Name = "ConnectedChannel",
            ParameterType = typeof(int?),
            Position = 6,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        },
        new JsonParameterInfoValues
        {
            Name = "AccessDenied",
            ParameterType = typeof(bool),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "AdapterId",
            ParameterType = typeof(Guid?),
            Position = 8,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        },
        new JsonParameterInfoValues
        {
            Name = "Connected",
            ParameterType = typeof(bool?),
            Position = 9,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        },
        new JsonParameterInfoValues
        {
            Name = "Fresh",
            ParameterType = typeof(bool),
            Position = 10,
            HasDefaultValue = true,
            DefaultValue = true,
            IsNullable = false
        }
    ];

    /// <summary>
    /// The first access asks Options for the LocalScanContext metadata and stores it. Later
    /// accesses return the cached instance without another lookup.
    /// </summary>
    public JsonTypeInfo<LocalScanContext> LocalScanContext =>
        _LocalScanContext ??= (JsonTypeInfo<LocalScanContext>)Options.GetTypeInfo(typeof(LocalScanContext));

    /// <summary>
    /// Builds the metadata that lets the serializer read and write a LocalScanContext, using the
    /// given options for the five nested member types.
    /// </summary>
    private JsonTypeInfo<LocalScanContext> Create_LocalScanContext(JsonSerializerOptions options)
    {
        // If the options already supply a custom converter for LocalScanContext, the type info
        // from that converter is used and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Storage.LocalScanContext>(options, out JsonTypeInfo<global::QuameTro.Core.Storage.LocalScanContext> jsonTypeInfo))
        {
            JsonObjectInfoValues<global::QuameTro.Core.Storage.LocalScanContext> info = new JsonObjectInfoValues<global::QuameTro.Core.Storage.LocalScanContext>
            {
                // With no parameterless creator, every LocalScanContext is constructed from the
                // argument array. The casts assume slots 0 to 4 hold the WifiScan,
                // NetworkSnapshot, GeolocatorReading, PowerSessionSnapshot and LocationContext
                // values in that order. Reordering LocalScanContextCtorParamInit without changing
                // these casts would throw an invalid cast exception on read.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::QuameTro.Core.Storage.LocalScanContext((global::QuameTro.Core.Platform.WifiScan)args[0], (global::QuameTro.Core.Platform.NetworkSnapshot)args[1], (global::QuameTro.Core.Platform.GeolocatorReading)args[2], (global::QuameTro.Core.Platform.PowerSessionSnapshot)args[3], (global::QuameTro.Core.Contracts.LocationContext)args[4]),
                PropertyMetadataInitializer = (JsonSerializerContext _) => LocalScanContextPropInit(options),
                ConstructorParameterMetadataInitializer = LocalScanContextCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::QuameTro.Core.Storage.LocalScanContext).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, [typeof(global::QuameTro.Core.Platform.WifiScan), typeof(global::QuameTro.Core.Platform.NetworkSnapshot), typeof(global::QuameTro.Core.Platform.GeolocatorReading), typeof(global::QuameTro.Core.Platform.PowerSessionSnapshot), typeof(global::QuameTro.Core.Contracts.LocationContext)], null),
                SerializeHandler = LocalScanContextSerializeHandler
            };
            // Combines the creator, the property and parameter initializers and the direct write
            // handler into one type info bound to the options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuameTro.Core.Storage.LocalScanContext>(options, info);
            // A null NumberHandling leaves number reading and writing for this type to the
            // options-wide setting.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set in both branches, so the returned metadata always names this context as its source,
        // even when it came from a custom converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
#pragma warning restore CS0618
