/*
 * Checks two boundary rules: when a token lease stops being usable ahead of its expiry, and which
 * version pairs let the tray uninstall the maintenance program.
 */
using QuameTro.Core.Authentication;
using QuameTro.Core.Updates;

namespace QuameTro.Core.Tests;

public class SessionRuleTests
{
    [Fact]
    public void ALeaseIsUsableUntilItsRenewalMarginBeforeExpiry()
    {
        var expires = new DateTimeOffset(2026, 6, 1, 10, 0, 0, TimeSpan.Zero);
        var lease = new TokenLease("token", expires);

        Assert.True(SilentTokenRenewal.IsUsable(lease, expires - SilentTokenRenewal.Margin - TimeSpan.FromSeconds(1)));
        // At exactly Margin before expiry the lease is already unusable, so the margin is
        // inclusive.
        Assert.False(SilentTokenRenewal.IsUsable(lease, expires - SilentTokenRenewal.Margin));
        Assert.False(SilentTokenRenewal.IsUsable(lease, expires.AddHours(1)));
        // An empty access token is unusable even an hour before expiry.
        Assert.False(SilentTokenRenewal.IsUsable(lease with { AccessToken = "" }, expires.AddHours(-1)));
    }

    [Fact]
    public void ATrayNewerThanTheMaintenanceProgramMayNotUninstallIt()
    {
        Assert.True(MaintenanceCompatibility.CanUninstall("2.4.1", "2.4.1"));
        // Versions compare numerically, so 2.10.0 counts as newer than 2.4.1.
        Assert.True(MaintenanceCompatibility.CanUninstall("2.4.1", "2.10.0"));
        Assert.False(MaintenanceCompatibility.CanUninstall("2.10.0", "2.9.9"));
        // With no maintenance version known, uninstall is allowed.
        Assert.True(MaintenanceCompatibility.CanUninstall("2.4.1", null));
    }
}
