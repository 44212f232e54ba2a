/*
 * The wire enums. WireEnumConverterFactory writes each member as its snake_case name, so renaming
 * a member changes the wire. Declaration order matters too: LocationTier's values index
 * VisitTracker's counters, Confidence is ordered weak to strong so that a visit keeps its highest,
 * and the maintenance program writes IntegrityKind as a number.
 */
namespace QuameTro.Core.Contracts;

public enum PlaceKind { Home, Place, Client, Other }

public enum Confidence { Low, Provisional, Medium, Solid, High }

/// <summary>None, then T1 (fingerprint) to T4 (geolocator) as 1 to 4.</summary>
public enum LocationTier { None, T1, T2, T3, T4 }

public enum LocationSource { None, Fingerprint, Gnss, WifiApi, WifiApiCache, Geolocator }

public enum LocationVerdict { Unknown, AtPlace, Elsewhere, NoWifi }

public enum LocationFlag
{
    RadioOff,
    NoWifiAdapter,
    GeolocatorOff,
    VpnActive,
    RssiImprobable,
    GnssSpoofSuspect,
    AsnMismatch,
    LocationOverrideSuspect,
}

/// <summary>
/// UpdateRequired: the server asks for a newer agent, and tracking stays off until it runs.
/// PendingReview: signed in, but the server has not yet accepted this device.
/// </summary>
public enum TrackingState { Active, Paused, PendingReview, UpdateRequired, SignedOut }

public enum TrackingReason { User, SignedOut, SignInExpired, Uninstall }

public enum SessionKind { Lock, Unlock, Sleep, Wake }

public enum PermissionKind { Location, Camera }

public enum PresenceResult { Present, Absent, CameraUnavailable, CollectorException }

public enum IntegrityKind { VpnStarted, VpnEnded, UpdateApplied, UpdateFailed, RolledBack, UnexpectedExit }

public enum VpnKind { Cisco, Forticlient, Globalprotect, Zscaler, Tailscale, Zerotier, Wireguard, Openvpn, IpsecRas, Other }

public enum GeolocatorStatus { Ok, Denied, Unavailable }

public enum DeviceArchitecture { Unknown, X64, X86, Arm64 }

public enum AuthMode { Development, Entra }
