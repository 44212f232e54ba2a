using QuameTro.Core.Location;
using QuameTro.Core.Platform;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace QuameTro.Core.Storage;

/// <summary>Source-generated serialization for local-only store types (no converters on these types).</summary>
[JsonSerializable(typeof(RssiSignature[]))]
[JsonSerializable(typeof(LocalScanContext))]
[JsonSerializable(typeof(WifiScan))]
[JsonSerializable(typeof(ShadowHistory))]
[JsonSerializable(typeof(DriftState))]
[JsonSerializable(typeof(PlaceLearningAttempt[]))]
internal partial class LocalJsonContext : JsonSerializerContext;
