/*
 * Declares the record contracts for hardware readings and the interfaces that produce them. By
 * default each IWifiScanner overload falls through to the one-argument ScanAsync, so an
 * implementer only has to provide that method.
 */
namespace QuameTro.Core.Platform;

/// <summary>
/// The nullable members default to null, which an implementation can leave unset. Fresh defaults to
/// true.
/// </summary>
public sealed record WifiScan(IReadOnlyList<WifiAccessPoint> AccessPoints,
    WifiRadioState RadioState, bool? AirplaneMode = null, bool? BluetoothOn = null,
    string? AdapterMac = null, bool? MacRandomizationEnabled = null, int? ConnectedChannel = null,
    bool AccessDenied = false, Guid? AdapterId = null, bool? Connected = null, bool Fresh = true);

public interface IWifiScanner
{
    ValueTask<WifiScan> ScanAsync(CancellationToken cancellationToken);

    /// <summary>
    /// By default the purpose is discarded.
    /// </summary>
    ValueTask<WifiScan> ScanAsync(WifiScanPurpose purpose, CancellationToken cancellationToken) =>
        ScanAsync(cancellationToken);

    /// <summary>
    /// By default start is ignored and this runs an Enrollment-purpose scan.
    /// </summary>
    ValueTask<WifiScan> ScanEnrollmentAsync(WifiScan start, CancellationToken cancellationToken) =>
        ScanAsync(WifiScanPurpose.Enrollment, cancellationToken);
}

public readonly record struct ForegroundApp(string Process, string? Title = null, string? BrowserDomain = null);

public interface IForegroundAppProbe
{
    ForegroundApp? Read(bool captureWindowTitles, bool captureBrowserDomains);

    /// <summary>
    /// The empty default body lets a probe skip this method.
    /// </summary>
    void Reset()
    {
    }
}

public readonly record struct InputReading(double SecondsSinceLastOsInput, ulong HardwareKeys,
    ulong HardwareMouse, bool HardwareAvailable = true, uint? OsInputTick = null,
    ulong InjectedEvents = 0, ulong DigitizerReports = 0);

public readonly record struct PresenceReading(QuameTro.Core.Contracts.PresenceResult Result, int FaceCount);

public readonly record struct PermissionSnapshot(PermissionAccess Location, PermissionAccess Camera);
