/*
 * Reads the text of `netsh wlan show networks mode=bssid`: each "SSID n : name" block lists
 * "BSSID n : address" entries, each followed by its "Signal : NN%" and "Channel : NN" lines. An
 * entry is kept only with a valid address and a readable signal.
 */
using System.Globalization;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;

namespace QuameTro.Agent.Pure;

internal static class NetshScan
{
    /// <summary>
    /// netsh gives signal quality, not dBm. It maps back linearly, 0 % to -100 dBm and
    /// 100 % to -50 dBm, so 80 % becomes -60 dBm.
    /// </summary>
    public static WifiAccessPoint[] Parse(string netshOutput)
    {
        var found = new List<WifiAccessPoint>();
        var ssid = "";
        string? bssid = null;
        int? rssi = null, channel = null;

        foreach (var line in netshOutput.Split('\n'))
        {
            // The first colon ends the label; addresses and network names may hold more colons.
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var label = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (label.StartsWith("BSSID", StringComparison.Ordinal))
            {
                Flush();
                bssid = WifiFingerprint.NormalizeBssid(value);
            }
            else if (label.StartsWith("SSID", StringComparison.Ordinal))
            {
                Flush();
                ssid = value;
            }
            else if (label == "Signal" && value.EndsWith('%')
                     && int.TryParse(value[..^1], NumberStyles.None, CultureInfo.InvariantCulture, out var percent))
                rssi = Math.Min(percent, 100) / 2 - 100;
            else if (label == "Channel"
                     && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                channel = number;
        }

        Flush();
        return [.. found];

        // An entry ends where the next BSSID or SSID begins, or with the text.
        void Flush()
        {
            if (bssid is not null && rssi is { } strength) found.Add(new(bssid, ssid, strength, channel));
            bssid = null;
            rssi = channel = null;
        }
    }
}
