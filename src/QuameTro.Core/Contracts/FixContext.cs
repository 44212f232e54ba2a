namespace QuameTro.Core.Contracts;

/// <summary>One VPN adapter under the permission-free (interface don't need an admin).</summary>
public sealed record VpnInterface(string Name, string Description, VpnKind Kind);

/// <summary>
/// Strongly typed, hash-stable snapshot of the permission-free context that was captured
/// when a fix was taken. Emitted as canonical JSON to fixes.location_context for forensics
/// only — never compared. Coordinates are NOT here; they go through a
/// nullable Geo on the TimebasedLocationFix row.
/// </summary>
public sealed record LocationContext(
	bool WifiRadioOn,
	string ConnectedSsid,
	string ConnectedBssid,
	VpnInterface[] VpnInterfaces,
	bool DefaultRouteViaVpn,
	GeolocatorStatus GeolocatorStatus,
	string Timezone,
	int UtcOffsetMin,
	bool OnAc,
	bool GnssPresent);
