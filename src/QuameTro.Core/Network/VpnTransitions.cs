/*
 * Turns a network snapshot into a VPN summary and reports when VPN use starts or stops. Classify
 * keeps only adapters that are up and that ClassifyAdapter matches to a VpnKind from their name
 * and description text. It also flags whether any of those adapters holds the IPv4 or IPv6 default
 * route. VpnTransitions compares each summary's Active flag with the last one it saw and returns
 * an IntegrityEvent when the flag flips.
 */
using QuameTro.Core.Contracts;
using QuameTro.Core.Platform;

namespace QuameTro.Core.Network;

public sealed record VpnSnapshot(VpnInterface[] Interfaces, bool DefaultRouteViaVpn)
{
    /// <summary>
    /// Active depends only on whether any adapter was classified, not on DefaultRouteViaVpn.
    /// </summary>
    public bool Active => Interfaces.Length > 0;
}

public static class VpnClassifier
{
    public static VpnSnapshot Classify(NetworkSnapshot network)
    {
        var adapters = new List<VpnInterface>();
        var governsDefaultRoute = false;
        foreach (var adapter in network.Adapters)
        {
            if (!adapter.IsUp)
            {
                continue;
            }

            var kind = ClassifyAdapter(adapter);
            if (kind is null)
            {
                continue;
            }

            adapters.Add(new VpnInterface(adapter.Name, adapter.Description, kind.Value));
            // The OR accumulates, so one matching adapter is enough; ids compare
            // case-insensitively against both the IPv4 and the IPv6 default-route id.
            governsDefaultRoute |= string.Equals(adapter.Id, network.DefaultRouteAdapterId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(adapter.Id, network.Ipv6DefaultRouteAdapterId, StringComparison.OrdinalIgnoreCase);
        }

        return new VpnSnapshot(adapters.ToArray(), governsDefaultRoute);
    }

    public static VpnKind? ClassifyAdapter(NetworkAdapter adapter)
    {
        var text = adapter.Name + " " + adapter.Description;
        // Exclusions run first, so loopback and tunnel types and these virtual or transition
        // adapter names never classify, even when they also contain a VPN term.
        if (adapter.Type is AdapterType.Loopback or AdapterType.Tunnel
            || Has(text, "hyper-v", "vethernet", "wsl", "vmware", "virtualbox", "parallels", "bluetooth", "loopback", "wi-fi direct", "kernel debug", "pppoe", "teredo", "isatap", "6to4"))
        {
            return null;
        }

        // The first match wins, so vendor-specific terms must stay ahead of the generic "vpn" term
        // near the end.
        if (Has(text, "anyconnect", "cisco secure client", "cisco vpn"))
        {
            return VpnKind.Cisco;
        }

        if (Has(text, "fortinet", "forticlient", "fortissl"))
        {
            return VpnKind.Forticlient;
        }

        if (Has(text, "globalprotect", "pangp", "palo alto"))
        {
            return VpnKind.Globalprotect;
        }

        if (Has(text, "zscaler", "zsatunnel", "zpa network"))
        {
            return VpnKind.Zscaler;
        }

        if (Has(text, "tailscale"))
        {
            return VpnKind.Tailscale;
        }

        if (Has(text, "zerotier", "zero tier"))
        {
            return VpnKind.Zerotier;
        }

        // The name rule also accepts names such as "wg0": the name starts with "wg" and has an
        // ASCII digit third, so "wgx" fails.
        if (Has(text, "wireguard", "nordlynx", "wire guard") || adapter.Name.StartsWith("wg", StringComparison.OrdinalIgnoreCase) && adapter.Name.Length > 2 && char.IsAsciiDigit(adapter.Name[2]))
        {
            return VpnKind.Wireguard;
        }

        if (Has(text, "openvpn", "tap-windows", "tap windows", "tap-win32", "wintun", "ovpn-dco"))
        {
            return VpnKind.Openvpn;
        }

        if (Has(text, "ikev2", "ipsec", "l2tp", "sstp", "pptp", "ras async", "ras adapter", "ppp adapter") || adapter.Type == AdapterType.Ppp)
        {
            return VpnKind.IpsecRas;
        }

        if (Has(text, "expressvpn", "nordvpn", "protonvpn", "proton vpn", "surfshark", "mullvad", "tunnelbear", "cyberghost", "private internet access", "windscribe", "softether", "sonicwall", "pulse secure", "ivanti secure", "checkpoint vpn", "check point virtual", "juniper networks virtual", "vpn", "secure tunnel")
            || adapter.Type is AdapterType.VpnTunnel or AdapterType.Vpn)
        {
            return VpnKind.Other;
        }

        return null;
    }

    /// <summary>
    /// Returns true on the first term found anywhere in the text, ignoring case.
    /// </summary>
    private static bool Has(string source, params ReadOnlySpan<string> terms)
    {
        foreach (var term in terms)
        {
            if (source.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

public sealed class VpnTransitions
{
    /// <summary>
    /// Null until the first snapshot is seen, then the last Active value.
    /// </summary>
    private bool? _active;

    public IntegrityEvent? Observe(VpnSnapshot snapshot, DateTimeOffset timestamp)
    {
        var wasKnown = _active.HasValue;
        var changed = _active != snapshot.Active;
        _active = snapshot.Active;
        // A first inactive snapshot returns null, a first active one returns VpnStarted, and later
        // snapshots return an event only when Active changes.
        if (!changed || (!wasKnown && !snapshot.Active))
        {
            return null;
        }

        // The detail is the comma-joined adapter names on start, or a fixed message on end.
        var detail = snapshot.Active
            ? string.Join(", ", snapshot.Interfaces.Select(static adapter => adapter.Name))
            : "No active VPN interfaces";
        return new IntegrityEvent(Guid.NewGuid(), timestamp, snapshot.Active ? IntegrityKind.VpnStarted : IntegrityKind.VpnEnded, detail);
    }
}
