using System.Text.Json.Serialization;

using QuameTro.Core.Location;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Storage;

[JsonSerializable(typeof(DriftState))]
[JsonSerializable(typeof(ShadowHistory))]
[JsonSerializable(typeof(RssiSignature[]))]
[JsonSerializable(typeof(PlaceLearningAttempt[]))]
[JsonSerializable(typeof(LocalScanContext))]
[JsonSerializable(typeof(WifiScan))]
internal partial class LocalJsonContext : JsonSerializerContext;
