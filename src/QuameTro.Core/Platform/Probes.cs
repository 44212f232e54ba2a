/*
 * The probes a host may hand the tracking engine besides Wi-Fi, foreground, geolocator and
 * network. Each one only reads; a host without the hardware passes null instead.
 */
namespace QuameTro.Core.Platform;

public interface IInputProbe
{
    InputReading Read();
}

public interface IPresenceDetector
{
    ValueTask<PresenceReading> CheckAsync(CancellationToken cancellationToken);
}

public interface IPowerSessionSource
{
    PowerSessionSnapshot Read();
}

public interface IPermissionProbe
{
    PermissionSnapshot Read();
}

public interface IGnssProbe
{
    GnssReading? Read();
}
