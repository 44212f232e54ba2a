namespace QuameTro.Core.Platform;

/// <summary>An access point seen in a Wi-Fi scan.</summary>
public readonly record struct WifiAccessPoint(string Bssid, string Ssid, int Rssi, int? Channel);
