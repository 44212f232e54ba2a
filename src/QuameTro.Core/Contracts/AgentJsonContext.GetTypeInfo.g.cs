#nullable enable annotations

namespace QuameTro.Core.Contracts
{
    public partial class AgentJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(
                    options,
                    converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                {
                    throw new global::System.InvalidOperationException(global::System.String.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }

        /// <summary>
        /// Gets metadata for the specified type.
        /// </summary>
        /// <param name="type">The type to get metadata for.</param>
        /// <returns>The metadata for the specified type, or <see langword="null" /> if there is no metadata.</returns>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
                return typeInfo;
        }

        /// <summary>
        /// Gets metadata for the specified type.
        /// </summary>
        /// <param name="type">The type to get metadata for.</param>
        /// <param name="options">The <see cref="global::System.Text.Json.JsonSerializerOptions"/> to use for serialization and deserialization.</param>
        /// <returns>The metadata for the specified type, or <see langword="null" /> if there is no metadata.</returns>
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }

            if (type == typeof(bool?))
            {
                return Create_NullableBoolean(options);
            }

            if (type == typeof(double))
            {
                return Create_Double(options);
            }

            if (type == typeof(double?))
            {
                return Create_NullableDouble(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.ActivityBucketEvent))
            {
                return Create_ActivityBucketEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AgentCommand))
            {
                return Create_AgentCommand(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AgentCommand[]))
            {
                return Create_AgentCommandArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AgentConfig))
            {
                return Create_AgentConfig(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AgentEvent))
            {
                return Create_AgentEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AgentEvent[]))
            {
                return Create_AgentEventArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.ApiError))
            {
                return Create_ApiError(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AppActivity))
            {
                return Create_AppActivity(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AppActivity[]))
            {
                return Create_AppActivityArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AuthConfig))
            {
                return Create_AuthConfig(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.AuthMode))
            {
                return Create_AuthMode(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.BatchResponse))
            {
                return Create_BatchResponse(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.CommandResultEvent))
            {
                return Create_CommandResultEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.Confidence))
            {
                return Create_Confidence(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.DeviceArchitecture))
            {
                return Create_DeviceArchitecture(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.DeviceRegistration))
            {
                return Create_DeviceRegistration(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.DevLoginRequest))
            {
                return Create_DevLoginRequest(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.DevLoginResponse))
            {
                return Create_DevLoginResponse(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.EventBatch))
            {
                return Create_EventBatch(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.GeolocateAp))
            {
                return Create_GeolocateAp(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.GeolocateAp[]))
            {
                return Create_GeolocateApArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.GeolocateRequest))
            {
                return Create_GeolocateRequest(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.GeolocateResponse))
            {
                return Create_GeolocateResponse(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.GeolocatorStatus))
            {
                return Create_GeolocatorStatus(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.HealthResponse))
            {
                return Create_HealthResponse(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.HeartbeatEvent))
            {
                return Create_HeartbeatEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.IntegrityEvent))
            {
                return Create_IntegrityEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.IntegrityKind))
            {
                return Create_IntegrityKind(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.LocationContext))
            {
                return Create_LocationContext(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.LocationFlag))
            {
                return Create_LocationFlag(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.LocationFlag[]))
            {
                return Create_LocationFlagArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.LocationSampleEvent))
            {
                return Create_LocationSampleEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.LocationSource))
            {
                return Create_LocationSource(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.LocationTier))
            {
                return Create_LocationTier(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.LocationVerdict))
            {
                return Create_LocationVerdict(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.NetworkResponse))
            {
                return Create_NetworkResponse(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PermissionKind))
            {
                return Create_PermissionKind(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PermissionKind[]))
            {
                return Create_PermissionKindArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PlaceFingerprintAp))
            {
                return Create_PlaceFingerprintAp(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PlaceFingerprintAp[]))
            {
                return Create_PlaceFingerprintApArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PlaceFingerprintUpload))
            {
                return Create_PlaceFingerprintUpload(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PlaceKind))
            {
                return Create_PlaceKind(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PlaceKind?))
            {
                return Create_NullablePlaceKind(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PlaceMetadata))
            {
                return Create_PlaceMetadata(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PlaceResponse))
            {
                return Create_PlaceResponse(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PlaceResponse[]))
            {
                return Create_PlaceResponseArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PresenceCheckEvent))
            {
                return Create_PresenceCheckEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.PresenceResult))
            {
                return Create_PresenceResult(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.RegistrationResponse))
            {
                return Create_RegistrationResponse(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.RejectedEvent))
            {
                return Create_RejectedEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.RejectedEvent[]))
            {
                return Create_RejectedEventArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.RequiredVersions))
            {
                return Create_RequiredVersions(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.SessionEvent))
            {
                return Create_SessionEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.SessionKind))
            {
                return Create_SessionKind(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.TrackingReason))
            {
                return Create_TrackingReason(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.TrackingState))
            {
                return Create_TrackingState(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.TrackingStateEvent))
            {
                return Create_TrackingStateEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.UserProfile))
            {
                return Create_UserProfile(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.VisitEvent))
            {
                return Create_VisitEvent(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.VpnInterface))
            {
                return Create_VpnInterface(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.VpnInterface[]))
            {
                return Create_VpnInterfaceArray(options);
            }

            if (type == typeof(global::QuameTro.Core.Contracts.VpnKind))
            {
                return Create_VpnKind(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.DateTimeOffset?))
            {
                return Create_NullableDateTimeOffset(options);
            }

            if (type == typeof(global::System.Guid))
            {
                return Create_Guid(options);
            }

            if (type == typeof(global::System.Guid?))
            {
                return Create_NullableGuid(options);
            }

            if (type == typeof(global::System.Text.Json.JsonElement))
            {
                return Create_JsonElement(options);
            }

            if (type == typeof(int))
            {
                return Create_Int32(options);
            }

            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }

            if (type == typeof(long))
            {
                return Create_Int64(options);
            }

            if (type == typeof(string))
            {
                return Create_String(options);
            }

            return null;
        }
    }
}
