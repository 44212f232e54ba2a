using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#nullable enable annotations
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612, CS0618

namespace QuameTro.Core.Storage
{
    internal partial class LocalJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new();

        public LocalJsonContext() : base(null)
        {
        }

        public LocalJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> for this context instance.
        /// </summary>
        public static global::QuameTro.Core.Storage.LocalJsonContext Default { get; } = new global::QuameTro.Core.Storage.LocalJsonContext(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

        protected override global::System.Text.Json.JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String[]> Create_StringArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.String[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.String[]> jsonTypeInfo))
            {
                var info = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.String[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = StringArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::System.String>(options, info);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void StringArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.String[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                writer.WriteStringValue(value[i]);
            }

            writer.WriteEndArray();
        }

        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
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

        /// <inheritdoc/>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? jsonTypeInfo;
            Options.TryGetTypeInfo(type, out jsonTypeInfo);
            return jsonTypeInfo;
        }

        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(global::System.Boolean))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(global::System.Boolean?))
            {
                return Create_NullableBoolean(options);
            }
            if (type == typeof(global::System.Boolean[]))
            {
                return Create_BooleanArray(options);
            }
            if (type == typeof(global::System.Double))
            {
                return Create_Double(options);
            }
            if (type == typeof(global::QuameTro.Core.Contracts.GeolocatorStatus))
            {
                return Create_GeolocatorStatus(options);
            }
            if (type == typeof(global::QuameTro.Core.Contracts.LocationContext))
            {
                return Create_LocationContext(options);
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
            if (type == typeof(global::QuameTro.Core.Location.AnchorAp))
            {
                return Create_AnchorAp(options);
            }
            if (type == typeof(global::QuameTro.Core.Location.CandidateAp))
            {
                return Create_CandidateAp(options);
            }
            if (type == typeof(global::QuameTro.Core.Location.CandidateAp[]))
            {
                return Create_CandidateApArray(options);
            }
            if (type == typeof(global::QuameTro.Core.Location.DriftState))
            {
                return Create_DriftState(options);
            }
            if (type == typeof(global::QuameTro.Core.Location.PlaceLearningAttempt))
            {
                return Create_PlaceLearningAttempt(options);
            }
            if (type == typeof(global::QuameTro.Core.Location.PlaceLearningAttempt[]))
            {
                return Create_PlaceLearningAttemptArray(options);
            }
            if (type == typeof(global::QuameTro.Core.Location.RssiSignature))
            {
                return Create_RssiSignature(options);
            }
            if (type == typeof(global::QuameTro.Core.Location.RssiSignature[]))
            {
                return Create_RssiSignatureArray(options);
            }
            if (type == typeof(global::QuameTro.Core.Location.ShadowHistory))
            {
                return Create_ShadowHistory(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.AdapterType))
            {
                return Create_AdapterType(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.GeoFix))
            {
                return Create_GeoFix(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.GeoFix?))
            {
                return Create_NullableGeoFix(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.GeolocatorReading))
            {
                return Create_GeolocatorReading(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.NetworkAdapter))
            {
                return Create_NetworkAdapter(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.NetworkSnapshot))
            {
                return Create_NetworkSnapshot(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.PowerSessionSnapshot))
            {
                return Create_PowerSessionSnapshot(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.WifiAccessPoint))
            {
                return Create_WifiAccessPoint(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.WifiRadioState))
            {
                return Create_WifiRadioState(options);
            }
            if (type == typeof(global::QuameTro.Core.Platform.WifiScan))
            {
                return Create_WifiScan(options);
            }
            if (type == typeof(global::QuameTro.Core.Storage.LocalScanContext))
            {
                return Create_LocalScanContext(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::QuameTro.Core.Platform.NetworkAdapter>))
            {
                return Create_IReadOnlyListNetworkAdapter(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::QuameTro.Core.Platform.WifiAccessPoint>))
            {
                return Create_IReadOnlyListWifiAccessPoint(options);
            }
            if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>))
            {
                return Create_IReadOnlyListString(options);
            }
            if (type == typeof(global::System.DateOnly))
            {
                return Create_DateOnly(options);
            }
            if (type == typeof(global::System.DateOnly?))
            {
                return Create_NullableDateOnly(options);
            }
            if (type == typeof(global::System.DateTimeOffset))
            {
                return Create_DateTimeOffset(options);
            }
            if (type == typeof(global::System.Guid))
            {
                return Create_Guid(options);
            }
            if (type == typeof(global::System.Guid?))
            {
                return Create_NullableGuid(options);
            }
            if (type == typeof(global::System.Int32))
            {
                return Create_Int32(options);
            }
            if (type == typeof(global::System.Int32?))
            {
                return Create_NullableInt32(options);
            }
            if (type == typeof(global::System.String))
            {
                return Create_String(options);
            }
            if (type == typeof(global::System.String[]))
            {
                return Create_StringArray(options);
            }
            return null;
        }

        private static readonly global::System.Text.Json.JsonEncodedText PropName_WifiRadioOn = global::System.Text.Json.JsonEncodedText.Encode("WifiRadioOn");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ConnectedSsid = global::System.Text.Json.JsonEncodedText.Encode("ConnectedSsid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ConnectedBssid = global::System.Text.Json.JsonEncodedText.Encode("ConnectedBssid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_VpnInterfaces = global::System.Text.Json.JsonEncodedText.Encode("VpnInterfaces");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_DefaultRouteViaVpn = global::System.Text.Json.JsonEncodedText.Encode("DefaultRouteViaVpn");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_GeolocatorStatus = global::System.Text.Json.JsonEncodedText.Encode("GeolocatorStatus");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Timezone = global::System.Text.Json.JsonEncodedText.Encode("Timezone");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_UtcOffsetMin = global::System.Text.Json.JsonEncodedText.Encode("UtcOffsetMin");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_OnAc = global::System.Text.Json.JsonEncodedText.Encode("OnAc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_GnssPresent = global::System.Text.Json.JsonEncodedText.Encode("GnssPresent");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Name = global::System.Text.Json.JsonEncodedText.Encode("Name");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Description = global::System.Text.Json.JsonEncodedText.Encode("Description");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Kind = global::System.Text.Json.JsonEncodedText.Encode("Kind");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Bssid = global::System.Text.Json.JsonEncodedText.Encode("Bssid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Ssid = global::System.Text.Json.JsonEncodedText.Encode("Ssid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Channel = global::System.Text.Json.JsonEncodedText.Encode("Channel");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_PresenceP = global::System.Text.Json.JsonEncodedText.Encode("PresenceP");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MuRssi = global::System.Text.Json.JsonEncodedText.Encode("MuRssi");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_SigmaRssi = global::System.Text.Json.JsonEncodedText.Encode("SigmaRssi");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LastSeen = global::System.Text.Json.JsonEncodedText.Encode("LastSeen");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Ap = global::System.Text.Json.JsonEncodedText.Encode("Ap");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Visits = global::System.Text.Json.JsonEncodedText.Encode("Visits");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MissingHistory = global::System.Text.Json.JsonEncodedText.Encode("MissingHistory");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Candidates = global::System.Text.Json.JsonEncodedText.Encode("Candidates");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_RequiresEnrollment = global::System.Text.Json.JsonEncodedText.Encode("RequiresEnrollment");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Score = global::System.Text.Json.JsonEncodedText.Encode("Score");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_StartedAt = global::System.Text.Json.JsonEncodedText.Encode("StartedAt");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Bssids = global::System.Text.Json.JsonEncodedText.Encode("Bssids");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Rssi = global::System.Text.Json.JsonEncodedText.Encode("Rssi");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_RepeatedFix = global::System.Text.Json.JsonEncodedText.Encode("RepeatedFix");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_FirstDay = global::System.Text.Json.JsonEncodedText.Encode("FirstDay");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_OverrideDay = global::System.Text.Json.JsonEncodedText.Encode("OverrideDay");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LastTimezone = global::System.Text.Json.JsonEncodedText.Encode("LastTimezone");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Latitude = global::System.Text.Json.JsonEncodedText.Encode("Latitude");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Longitude = global::System.Text.Json.JsonEncodedText.Encode("Longitude");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AccuracyM = global::System.Text.Json.JsonEncodedText.Encode("AccuracyM");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Timestamp = global::System.Text.Json.JsonEncodedText.Encode("Timestamp");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Status = global::System.Text.Json.JsonEncodedText.Encode("Status");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ShadowFix = global::System.Text.Json.JsonEncodedText.Encode("ShadowFix");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Id = global::System.Text.Json.JsonEncodedText.Encode("Id");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Type = global::System.Text.Json.JsonEncodedText.Encode("Type");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_IsUp = global::System.Text.Json.JsonEncodedText.Encode("IsUp");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Adapters = global::System.Text.Json.JsonEncodedText.Encode("Adapters");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_DefaultRouteAdapterId = global::System.Text.Json.JsonEncodedText.Encode("DefaultRouteAdapterId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Gateway = global::System.Text.Json.JsonEncodedText.Encode("Gateway");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Ipv6DefaultRouteAdapterId = global::System.Text.Json.JsonEncodedText.Encode("Ipv6DefaultRouteAdapterId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ConnectedBssids = global::System.Text.Json.JsonEncodedText.Encode("ConnectedBssids");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Ipv6Gateway = global::System.Text.Json.JsonEncodedText.Encode("Ipv6Gateway");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_WifiConnected = global::System.Text.Json.JsonEncodedText.Encode("WifiConnected");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Locked = global::System.Text.Json.JsonEncodedText.Encode("Locked");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Sleeping = global::System.Text.Json.JsonEncodedText.Encode("Sleeping");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_LidClosed = global::System.Text.Json.JsonEncodedText.Encode("LidClosed");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AccessPoints = global::System.Text.Json.JsonEncodedText.Encode("AccessPoints");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_RadioState = global::System.Text.Json.JsonEncodedText.Encode("RadioState");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AirplaneMode = global::System.Text.Json.JsonEncodedText.Encode("AirplaneMode");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_BluetoothOn = global::System.Text.Json.JsonEncodedText.Encode("BluetoothOn");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AdapterMac = global::System.Text.Json.JsonEncodedText.Encode("AdapterMac");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_MacRandomizationEnabled = global::System.Text.Json.JsonEncodedText.Encode("MacRandomizationEnabled");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_ConnectedChannel = global::System.Text.Json.JsonEncodedText.Encode("ConnectedChannel");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AccessDenied = global::System.Text.Json.JsonEncodedText.Encode("AccessDenied");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_AdapterId = global::System.Text.Json.JsonEncodedText.Encode("AdapterId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Connected = global::System.Text.Json.JsonEncodedText.Encode("Connected");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Fresh = global::System.Text.Json.JsonEncodedText.Encode("Fresh");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Wifi = global::System.Text.Json.JsonEncodedText.Encode("Wifi");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Network = global::System.Text.Json.JsonEncodedText.Encode("Network");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Geolocator = global::System.Text.Json.JsonEncodedText.Encode("Geolocator");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_Power = global::System.Text.Json.JsonEncodedText.Encode("Power");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_WireContext = global::System.Text.Json.JsonEncodedText.Encode("WireContext");
    }
}
