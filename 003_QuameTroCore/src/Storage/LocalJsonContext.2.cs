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
[JsonSerializable(typeof(DriftState))]
[JsonSerializable(typeof(RssiSignature[]))]
[JsonSerializable(typeof(LocalScanContext))]
[JsonSerializable(typeof(ShadowHistory))]
[JsonSerializable(typeof(WifiScan))]
[JsonSerializable(typeof(PlaceLearningAttempt[]))]
internal partial class LocalJsonContext : JsonSerializerContext { }
