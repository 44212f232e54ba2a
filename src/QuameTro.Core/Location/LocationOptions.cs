using QuameTro.Core.Platform;

namespace QuameTro.Core.Location;

/// <summary>Everything the location rules need, as plain data.</summary>
public sealed record LocationOptions(
    MatcherOptions? Matcher = null,
    DriftOptions? Drift = null,
    int GnssFrozenReadings = 5,
    double StaticShadowMismatchM = 50_000,
    int ShadowMaxAgeMinutes = 30,
    int ConfirmationSeconds = 120);

/// <summary>What a restored repeated fix still says about a plane change.</summary>
/// <param name="RepeatedFix">A fix repeated for long enough, or null.</param>
/// <param name="FirstDay">The local day that fix was first seen, inside a starting plane.</param>
/// <param name="OverrideDay">The day of an override already shadowed, or null.</param>
/// <param name="LastTimezone">The timezone the device reported most recently.</param>
public sealed record ShadowHistory(
    GeoFix? RepeatedFix,
    DateOnly FirstDay,
    DateOnly? OverrideDay,
    string? LastTimezone = null);
