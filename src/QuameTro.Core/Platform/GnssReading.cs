/*
 * Bundles a GeoFix with optional SpeedMps and Hdop values.
 */
namespace QuameTro.Core.Platform;

public readonly record struct GnssReading(GeoFix Fix, double? SpeedMps, double? Hdop);
