#nullable enable
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS8601
#pragma warning disable CS8602
namespace QuameTro.Core.Contracts
{
    public partial class AgentJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] SessionEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Ts",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(global::QuameTro.Core.Contracts.SessionKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "This API is only used when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The fallback construction of TypeInfoResolverChain is only invoked when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "The reflection-based converter is only referenced by JsonTypeInfos that are rooted by the context. It is not statically reachable unless user chooses to do that.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The the generated types are preserved in case the user-specific settings are to be used.")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.SessionKind> SessionKind
        {
            get => _SessionKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.SessionKind>)Options.GetTypeInfo(typeof(global::QuameTro.Core.Contracts.SessionKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.SessionKind> Create_SessionKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.SessionKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.SessionKind> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::QuameTro.Core.Contracts.SessionKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::QuameTro.Core.Contracts.SessionKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "This API is only used when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The fallback construction of TypeInfoResolverChain is only invoked when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "The reflection-based converter is only referenced by JsonTypeInfos that are rooted by the context. It is not statically reachable unless user chooses to do that.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The the generated types are preserved in case the user-specific settings are to be used.")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingReason> TrackingReason
        {
            get => _TrackingReason ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingReason>)Options.GetTypeInfo(typeof(global::QuameTro.Core.Contracts.TrackingReason));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingReason> Create_TrackingReason(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.TrackingReason>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingReason> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::QuameTro.Core.Contracts.TrackingReason>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::QuameTro.Core.Contracts.TrackingReason>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "This API is only used when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The fallback construction of TypeInfoResolverChain is only invoked when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "The reflection-based converter is only referenced by JsonTypeInfos that are rooted by the context. It is not statically reachable unless user chooses to do that.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The the generated types are preserved in case the user-specific settings are to be used.")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingState> TrackingState
        {
            get => _TrackingState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingState>)Options.GetTypeInfo(typeof(global::QuameTro.Core.Contracts.TrackingState));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingState> Create_TrackingState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.TrackingState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingState> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::QuameTro.Core.Contracts.TrackingState>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::QuameTro.Core.Contracts.TrackingState>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "This API is only used when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The fallback construction of TypeInfoResolverChain is only invoked when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "The reflection-based converter is only referenced by JsonTypeInfos that are rooted by the context. It is not statically reachable unless user chooses to do that.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The the generated types are preserved in case the user-specific settings are to be used.")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingStateEvent> TrackingStateEvent
        {
            get => _TrackingStateEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingStateEvent>)Options.GetTypeInfo(typeof(global::QuameTro.Core.Contracts.TrackingStateEvent));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingStateEvent> Create_TrackingStateEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.TrackingStateEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.TrackingStateEvent> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::QuameTro.Core.Contracts.TrackingStateEvent>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuameTro.Core.Contracts.TrackingStateEvent((global::System.Guid)args[0], (global::System.DateTimeOffset)args[1], (global::QuameTro.Core.Contracts.TrackingState)args[2], (global::QuameTro.Core.Contracts.TrackingReason)args[3], (global::QuameTro.Core.Contracts.PermissionKind[])args[4], (bool?)args[5]),
                    PropertyMetadataInitializer = _ => TrackingStateEventPropInit(options),
                    ConstructorParameterMetadataInitializer = TrackingStateEventCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.TrackingStateEvent).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(global::System.Guid), typeof(global::System.DateTimeOffset), typeof(global::QuameTro.Core.Contracts.TrackingState), typeof(global::QuameTro.Core.Contracts.TrackingReason), typeof(global::QuameTro.Core.Contracts.PermissionKind[]), typeof(bool?) }, null),
                    SerializeHandler = TrackingStateEventSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TrackingStateEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::QuameTro.Core.Contracts.TrackingState>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.TrackingStateEvent),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.TrackingStateEvent)obj).State,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.TrackingStateEvent).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::QuameTro.Core.Contracts.TrackingState), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::QuameTro.Core.Contracts.TrackingState>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::QuameTro.Core.Contracts.TrackingReason>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.TrackingStateEvent),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.TrackingStateEvent)obj).Reason,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.TrackingStateEvent).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::QuameTro.Core.Contracts.TrackingReason), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::QuameTro.Core.Contracts.TrackingReason>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::QuameTro.Core.Contracts.PermissionKind[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.TrackingStateEvent),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.TrackingStateEvent)obj).Missing,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Missing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.TrackingStateEvent).GetProperty("Missing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::QuameTro.Core.Contracts.PermissionKind[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::QuameTro.Core.Contracts.PermissionKind[]>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.TrackingStateEvent),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.TrackingStateEvent)obj).WindowsUserIsAdmin,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WindowsUserIsAdmin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.TrackingStateEvent).GetProperty("WindowsUserIsAdmin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.AgentEvent),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.AgentEvent)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.AgentEvent).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.AgentEvent),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.AgentEvent)obj).Ts,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Ts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.AgentEvent).GetProperty("Ts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTimeOffset>(options, info5);

            return properties;
        }
        private void TrackingStateEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::QuameTro.Core.Contracts.TrackingStateEvent? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_state);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.State, TrackingState);
            writer.WritePropertyName(PropName_reason);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Reason, TrackingReason);
            var __value_Missing = value.Missing;
            if (__value_Missing != null)
            {
                writer.WritePropertyName(PropName_missing);
                PermissionKindArraySerializeHandler(writer, __value_Missing);
            }
            var __value_WindowsUserIsAdmin = value.WindowsUserIsAdmin;
            if (__value_WindowsUserIsAdmin != null)
            {
                writer.WritePropertyName(PropName_windows_user_is_admin);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_WindowsUserIsAdmin!, NullableBoolean);
            }
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_ts, value.Ts);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TrackingStateEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Ts",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(global::QuameTro.Core.Contracts.TrackingState),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Reason",
                ParameterType = typeof(global::QuameTro.Core.Contracts.TrackingReason),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Missing",
                ParameterType = typeof(global::QuameTro.Core.Contracts.PermissionKind[]),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "WindowsUserIsAdmin",
                ParameterType = typeof(bool?),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "This API is only used when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The fallback construction of TypeInfoResolverChain is only invoked when 'JsonSerializerOptions.TypeInfoResolver' is unset. The only way to invoke it is through the parameterless 'JsonSerializerOptions.Default' or any newly constructed 'JsonSerializerOptions' instances, in which case 'JsonSerializerOptions.MakeReadOnly' populates it with the default reflection-based resolver before returning it to the caller.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050:RequiresDynamicCode", Justification = "The reflection-based converter is only referenced by JsonTypeInfos that are rooted by the context. It is not statically reachable unless user chooses to do that.")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "The the generated types are preserved in case the user-specific settings are to be used.")]
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.UserProfile> UserProfile
        {
            get => _UserProfile ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.UserProfile>)Options.GetTypeInfo(typeof(global::QuameTro.Core.Contracts.UserProfile));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.UserProfile> Create_UserProfile(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuameTro.Core.Contracts.UserProfile>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::QuameTro.Core.Contracts.UserProfile> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::QuameTro.Core.Contracts.UserProfile>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::QuameTro.Core.Contracts.UserProfile((global::System.Guid)args[0], (string)args[1], (string)args[2], (bool)args[3]),
                    PropertyMetadataInitializer = _ => UserProfilePropInit(options),
                    ConstructorParameterMetadataInitializer = UserProfileCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.UserProfile).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(global::System.Guid), typeof(string), typeof(string), typeof(bool) }, null),
                    SerializeHandler = UserProfileSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] UserProfilePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.UserProfile),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.UserProfile)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.UserProfile).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.UserProfile),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.UserProfile)obj).Email,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.UserProfile).GetProperty("Email", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.UserProfile),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.UserProfile)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.UserProfile).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::QuameTro.Core.Contracts.UserProfile),
                Converter = null,
                Getter = static obj => ((global::QuameTro.Core.Contracts.UserProfile)obj).IsAdmin,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsAdmin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::QuameTro.Core.Contracts.UserProfile).GetProperty("IsAdmin", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            return properties;
        }
    }
}
