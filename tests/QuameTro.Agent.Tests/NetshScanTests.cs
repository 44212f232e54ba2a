/*
 * Checks NetshScan.Parse against sample netsh output holding two networks. Each well-formed BSSID
 * becomes one WifiAccessPoint with its network name, a converted signal and its channel. An entry
 * whose address or signal cannot be read is left out.
 */
using QuameTro.Agent.Pure;
using QuameTro.Core.Platform;

namespace QuameTro.Agent.Tests;

public class NetshScanTests
{
    /// <summary>
    /// The first network's name itself contains a colon and must come back whole; its second BSSID
    /// ends in zz and is the malformed address.
    /// </summary>
    private const string Output = """

        Interface name : Wi-Fi
        There are 2 networks currently visible.

        SSID 1 : Office: 3rd floor
            Network type            : Infrastructure
            Authentication          : WPA2-Enterprise
            Encryption              : CCMP
            BSSID 1                 : AA:BB:CC:00:11:22
                 Signal             : 80%
                 Radio type         : 802.11ax
                 Channel            : 36
            BSSID 2                 : aa:bb:cc:00:11:zz
                 Signal             : 64%
                 Channel            : 1

        SSID 2 : Guest
            Network type            : Infrastructure
            BSSID 1                 : 02:11:22:33:44:55
                 Signal             : 31%
                 Radio type         : 802.11n
                 Channel            : 11

        """;

    [Fact]
    public void ParsesEachAccessPointAndSkipsAMalformedAddress()
    {
        // Windows line endings here and plain newlines in the second input, so the parser is run
        // on both kinds.
        var parsed = NetshScan.Parse(Output.ReplaceLineEndings("\r\n"));
        // Expected: the address lowercased, a signal of 80% read as -60 and 31% as -85, and the zz
        // entry gone.
        Assert.Equal(
            [new WifiAccessPoint("aa:bb:cc:00:11:22", "Office: 3rd floor", -60, 36), new WifiAccessPoint("02:11:22:33:44:55", "Guest", -85, 11)],
            parsed);
        // An entry without a readable signal is dropped too.
        Assert.Empty(NetshScan.Parse("SSID 1 : Home\n    BSSID 1 : 02:11:22:33:44:55\n         Signal : n/a\n"));
    }
}
