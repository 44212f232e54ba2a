/*
 * Provides static geometry for fixes: a range check that decides whether a fix is usable, and a
 * haversine distance in metres on a sphere of mean Earth radius.
 */
using QuameTro.Core.Platform;

namespace QuameTro.Core.Location;

/// <summary>Geodesy shared by the matcher and the hysteresis.</summary>
public static class LocationMath
{
    /// <summary>
    /// Whether a fix may be matched, measured, or believed as a sighting.
    /// </summary>
    public static bool IsValid(GeoFix fix)
    {
        // Accuracy must be finite and strictly positive, so zero, negative, NaN or infinite
        // accuracy fails. NaN coordinates also fail the range patterns.
        return fix.Latitude is >= -90 and <= 90
               && fix.Longitude is >= -180 and <= 180
               && fix.AccuracyM > 0
               && double.IsFinite(fix.AccuracyM);
    }

    /// <summary>Great-circle distance between two fixes, in metres (haversine).</summary>
    public static double DistanceM(GeoFix first, GeoFix second)
    {
        const double EarthRadiusM = 6_371_000;
        const double DegreesToRadians = Math.PI / 180d;

        var latitude = (second.Latitude - first.Latitude) * DegreesToRadians;
        var longitude = (second.Longitude - first.Longitude) * DegreesToRadians;

        var sinLatitude = Math.Sin(latitude / 2);
        var sinLongitude = Math.Sin(longitude / 2);
        var cosine = Math.Cos(first.Latitude * DegreesToRadians)
                   * Math.Cos(second.Latitude * DegreesToRadians);
        var h = (sinLatitude * sinLatitude)
              + (cosine * sinLongitude * sinLongitude);
        // Rounding can push h slightly outside 0 to 1, and Asin would then return NaN, so the
        // clamp keeps the result finite. Fixes one degree of latitude apart give about 111,195 m.
        var c = 2 * Math.Asin(Math.Sqrt(Math.Clamp(h, 0, 1)));
        return EarthRadiusM * c;
    }
}
