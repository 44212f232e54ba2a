using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace QuameTro.Core.Contracts;

public partial class AgentJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
    private JsonTypeInfo<global::QuameTro.Core.Contracts.CommandResultEvent> Create_CommandResultEvent(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.CommandResultEvent>(options, out JsonTypeInfo<global::QuameTro.Core.Contracts.CommandResultEvent> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::QuameTro.Core.Contracts.CommandResultEvent>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::QuameTro.Core.Contracts.CommandResultEvent((global::System.Guid)args[0], (global::System.DateTimeOffset)args[1], (string)args[2], (string)args[3], (string)args[4]),
                PropertyMetadataInitializer = _ => CommandResultEventPropInit(options),
                ConstructorParameterMetadataInitializer = CommandResultEventCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.CommandResultEvent).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.DateTimeOffset), typeof(string), typeof(string), typeof(string) }, null),
                SerializeHandler = CommandResultEventSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuameTro.Core.Contracts.CommandResultEvent>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static JsonPropertyInfo[] CommandResultEventPropInit(JsonSerializerOptions options)
    {
        var properties = new JsonPropertyInfo[5];
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuameTro.Core.Contracts.CommandResultEvent),
            Converter = null,
            Getter = static obj => ((global::QuameTro.Core.Contracts.CommandResultEvent)obj).Kind,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Kind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.CommandResultEvent).GetProperty("Kind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuameTro.Core.Contracts.CommandResultEvent),
            Converter = null,
            Getter = static obj => ((global::QuameTro.Core.Contracts.CommandResultEvent)obj).Status,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Status",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.CommandResultEvent).GetProperty("Status", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        var info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuameTro.Core.Contracts.CommandResultEvent),
            Converter = null,
            Getter = static obj => ((global::QuameTro.Core.Contracts.CommandResultEvent)obj).Reason,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Reason",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.CommandResultEvent).GetProperty("Reason", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        var info3 = new JsonPropertyInfoValues<global::System.Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuameTro.Core.Contracts.AgentEvent),
            Converter = null,
            Getter = static obj => ((global::QuameTro.Core.Contracts.AgentEvent)obj).Id,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Id",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.AgentEvent).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info3);
        var info4 = new JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuameTro.Core.Contracts.AgentEvent),
            Converter = null,
            Getter = static obj => ((global::QuameTro.Core.Contracts.AgentEvent)obj).Ts,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Ts",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.AgentEvent).GetProperty("Ts", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
        };
        properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info4);
        return properties;
    }

    private void CommandResultEventSerializeHandler(Utf8JsonWriter writer, global::QuameTro.Core.Contracts.CommandResultEvent? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        var __value_Kind = value.Kind;
        if (__value_Kind is not null)
        {
            writer.WriteString(PropName_kind, __value_Kind);
        }
        var __value_Status = value.Status;
        if (__value_Status is not null)
        {
            writer.WriteString(PropName_status, __value_Status);
        }
        var __value_Reason = value.Reason;
        if (__value_Reason is not null)
        {
            writer.WriteString(PropName_reason, __value_Reason);
        }
        writer.WriteString(PropName_id, value.Id);
        writer.WriteString(PropName_ts, value.Ts);
        writer.WriteEndObject();
    }

    private static JsonParameterInfoValues[] CommandResultEventCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            Name = "Id",
            ParameterType = typeof(global::System.Guid),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Ts",
            ParameterType = typeof(global::System.DateTimeOffset),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Kind",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Status",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new JsonParameterInfoValues
        {
            Name = "Reason",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        }
    };

    public JsonTypeInfo<global::QuameTro.Core.Contracts.Confidence> Confidence
    {
        get => _Confidence ??= (JsonTypeInfo<global::QuameTro.Core.Contracts.Confidence>)Options.GetTypeInfo(typeof(global::QuameTro.Core.Contracts.Confidence));
    }

    private JsonTypeInfo<global::QuameTro.Core.Contracts.Confidence> Create_Confidence(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.Confidence>(options, out JsonTypeInfo<global::QuameTro.Core.Contracts.Confidence> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::QuameTro.Core.Contracts.Confidence>(options, (JsonConverter)JsonMetadataServices.GetEnumConverter<global::QuameTro.Core.Contracts.Confidence>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<global::QuameTro.Core.Contracts.DeviceArchitecture> DeviceArchitecture
    {
        get => _DeviceArchitecture ??= (JsonTypeInfo<global::QuameTro.Core.Contracts.DeviceArchitecture>)Options.GetTypeInfo(typeof(global::QuameTro.Core.Contracts.DeviceArchitecture));
    }

    private JsonTypeInfo<global::QuameTro.Core.Contracts.DeviceArchitecture> Create_DeviceArchitecture(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.DeviceArchitecture>(options, out JsonTypeInfo<global::QuameTro.Core.Contracts.DeviceArchitecture> jsonTypeInfo))
        {
            jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::QuameTro.Core.Contracts.DeviceArchitecture>(options, (JsonConverter)JsonMetadataServices.GetEnumConverter<global::QuameTro.Core.Contracts.DeviceArchitecture>(options));
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public JsonTypeInfo<global::QuameTro.Core.Contracts.DeviceRegistration> DeviceRegistration
    {
        get => _DeviceRegistration ??= (JsonTypeInfo<global::QuameTro.Core.Contracts.DeviceRegistration>)Options.GetTypeInfo(typeof(global::QuameTro.Core.Contracts.DeviceRegistration));
    }

    private JsonTypeInfo<global::QuameTro.Core.Contracts.DeviceRegistration> Create_DeviceRegistration(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.DeviceRegistration>(options, out JsonTypeInfo<global::QuameTro.Core.Contracts.DeviceRegistration> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::QuameTro.Core.Contracts.DeviceRegistration>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::QuameTro.Core.Contracts.DeviceRegistration((global::System.Guid)args[0], (string)args[1], (string)args[2], (string)args[3], (global::QuameTro.Core.Contracts.DeviceArchitecture)args[4], (string?)args[5], (string?)args[6], (string?)args[7], (string?)args[8]),
                PropertyMetadataInitializer = _ => DeviceRegistrationPropInit(options),
                ConstructorParameterMetadataInitializer = DeviceRegistrationCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.DeviceRegistration).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(global::System.Guid), typeof(string), typeof(string), typeof(string), typeof(global::QuameTro.Core.Contracts.DeviceArchitecture), typeof(string), typeof(string), typeof(string), typeof(string) }, null),
                SerializeHandler = DeviceRegistrationSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuameTro.Core.Contracts.DeviceRegistration>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
