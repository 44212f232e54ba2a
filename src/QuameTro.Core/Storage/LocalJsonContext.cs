using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Storage;

// Trim/AOT-safe JSON contexts: state + entity serialization and the VPN
// intents replay blob go through these (runtime reflection is AOT-incompatible).
// Source-generated JsonSerializerContext.
/// <summary>
/// AOT-safe JSON source generator context.
/// Source-generated serialization for local-only store types (no converters on these types).
/// Every JSON serialization in QuameTro.Core MUST go through this context — no
/// JsonSerializer.Serialize(obj) without a typeInfo, no JsonSerializerOptions stored for reuse
/// with a runtime type.
///
/// Adding a type here is non-breaking; removing or renaming one is.
/// Enums serialize as integers — this must not change without a schema migration.
/// </summary>
[JsonSerializable(typeof(bool))]
[JsonSerializable(typeof(bool?))]
[JsonSerializable(typeof(bool[]))]
[JsonSerializable(typeof(double))]
[JsonSerializable(typeof(AdapterType))]
[JsonSerializable(typeof(AnchorAp))]
[JsonSerializable(typeof(CandidateAp))]
[JsonSerializable(typeof(CandidateAp[]))]
[JsonSerializable(typeof(DriftState))]
[JsonSerializable(typeof(GeoCacheEntry))]
[JsonSerializable(typeof(GeoFix))]
[JsonSerializable(typeof(GeoFix?))]
[JsonSerializable(typeof(GeolocatorReading))]
[JsonSerializable(typeof(GeolocatorStatus))]
[JsonSerializable(typeof(LocationContext))]
[JsonSerializable(typeof(NetworkAdapter))]
[JsonSerializable(typeof(NetworkSnapshot))]
[JsonSerializable(typeof(PlaceAnchor))]
[JsonSerializable(typeof(PlaceChange))]
[JsonSerializable(typeof(PlaceLearningAttempt))]
[JsonSerializable(typeof(PlaceLearningAttempt[]))]
[JsonSerializable(typeof(PowerSessionSnapshot))]
[JsonSerializable(typeof(RssiSignature))]
[JsonSerializable(typeof(RssiSignature[]))]
[JsonSerializable(typeof(LocalScanContext))]
[JsonSerializable(typeof(ShadowHistory))]
[JsonSerializable(typeof(VpnInterface))]
[JsonSerializable(typeof(VpnInterface[]))]
[JsonSerializable(typeof(VpnKind))]
[JsonSerializable(typeof(WifiAccessPoint))]
[JsonSerializable(typeof(WifiRadioState))]
[JsonSerializable(typeof(WifiScan))]
[JsonSerializable(typeof(IReadOnlyList<NetworkAdapter>))]
[JsonSerializable(typeof(IReadOnlyList<WifiAccessPoint>))]
[JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(DateOnly))]
[JsonSerializable(typeof(DateOnly?))]
[JsonSerializable(typeof(DateTimeOffset))]
[JsonSerializable(typeof(Guid))]
[JsonSerializable(typeof(Guid?))]
[JsonSerializable(typeof(int))]
[JsonSerializable(typeof(int?))]
[JsonSerializable(typeof(string))]
[JsonSerializable(typeof(string[]))]
[JsonSourceGenerationOptions(
    DefaultBufferSize = 4096,
    GenerationMode = JsonSourceGenerationMode.Default,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class LocalJsonContext : JsonSerializerContext;
