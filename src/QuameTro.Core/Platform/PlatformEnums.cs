/*
 * The enums of the hardware readings. The local store writes them as integers, so their order is
 * a storage contract.
 */
namespace QuameTro.Core.Platform;

public enum AdapterType { Unknown, Wired, Wireless, Loopback, Tunnel, VpnTunnel, Ppp, Vpn }

public enum WifiRadioState { Unknown, Available, Off, NoAdapter }

public enum WifiScanPurpose { Monitor, Enrollment, Verification }

public enum PermissionAccess { Unknown, Allowed, DeniedByUser, DeniedBySystem }
