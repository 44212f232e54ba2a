using System.Text.Json.Serialization;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Storage;

// Source-generated JsonSerializerContext.
[JsonSerializable(typeof(DriftState))]
[JsonSerializable(typeof(RssiSignature[]))]
[JsonSerializable(typeof(LocalScanContext))]
[JsonSerializable(typeof(ShadowHistory))]
[JsonSerializable(typeof(WifiScan))]
[JsonSerializable(typeof(PlaceLearningAttempt[]))]
internal partial class LocalJsonContext : JsonSerializerContext;
