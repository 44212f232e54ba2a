using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Storage;

/// <summary>One local context view ready for event classification.</summary>
public sealed record LocalScanContext(
    WifiScan Wifi,
    NetworkSnapshot Network,
    GeolocatorReading Geolocator,
    PowerSessionSnapshot Power,
    LocationContext WireContext);

/// <summary>Durable located/thin counters for local operators.</summary>
public readonly record struct LocationDiagnostics(long ThinScans, long GeolocationFailures);
