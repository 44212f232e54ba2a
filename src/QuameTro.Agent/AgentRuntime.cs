/*
 * Everything that runs for one signed-in session: the local store under the session's account
 * key, the outbox sync over the session's API client with the machine policy laid over every
 * config the server sends, the Windows probes, and the tracking engine that joins them. The
 * runtime owns the session and disposes it last. ImportMaintenanceEvents queues the integrity
 * events the maintenance program leaves under Program Files, each once.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using QuameTro.Agent.Collectors;
using QuameTro.Agent.Native;
using QuameTro.Core;
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;
using QuameTro.Core.Platform;
using QuameTro.Core.Storage;
using QuameTro.Core.Sync;
using QuameTro.Managed;

namespace QuameTro.Agent;

internal sealed class AgentRuntime : IAsyncDisposable
{
    private readonly LocalStore _store;
    private readonly WindowsNetwork _network;

    private AgentRuntime(AuthSession session, LocalStore store, WindowsNetwork network, TrackingEngine engine)
    {
        Session = session;
        _store = store;
        _network = network;
        Engine = engine;
    }

    public AuthSession Session { get; }

    public TrackingEngine Engine { get; }

    /// <summary>
    /// The store key is the one Authentication.ReportUninstallWithoutRuntimeAsync uses, so an
    /// uninstall without a runtime reports into the same outbox. An already denied permission is in
    /// the engine's first report because the monitor is one of its probes.
    /// </summary>
    public static Task<AgentRuntime> CreateAsync(AuthSession session, Settings settings, WifiScanner wifi,
        WindowsPermissionMonitor? permissions, bool unexpected, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var store = new LocalStore(Settings.DatabasePath, $"{session.Origin}|{session.Profile.Id:D}");
        var device = new DeviceRegistration(store.GetOrCreateDeviceId(), Environment.MachineName, "windows",
            Environment.OSVersion.VersionString, RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => DeviceArchitecture.X64,
                Architecture.Arm64 => DeviceArchitecture.Arm64,
                Architecture.X86 => DeviceArchitecture.X86,
                _ => DeviceArchitecture.Unknown,
            }, Settings.Version, Environment.UserName, null, null);
        var clock = new SystemClock();
        var sync = new OutboxSync(store, new PolicyApi(session.Api, settings.Policy), device, clock, null, new FingerprintMatcher());
        var network = new WindowsNetwork();
        var probes = new TrackingProbes(wifi, new WindowsForeground(), null, null,
            permissions is null ? null : new WindowsGeolocator(permissions), network, null, permissions);
        var engine = new TrackingEngine(probes, new TrackingOptions(settings.OrgZone, UnexpectedProcessExit: unexpected,
                Config: settings.Policy.Apply(new AgentConfig(1, false, null, null, null, null))),
            store, sync, session.Api, clock, Settings.Version);
        return Task.FromResult(new AgentRuntime(session, store, network, engine));
    }

    public void Start() => Engine.Start();

    /// <summary>
    /// The maintenance program writes each event as {Id:N}.json with default JSON options
    /// (PascalCase, the kind as a number), and the files stay where the user cannot delete them,
    /// so an id already queued is skipped.
    /// </summary>
    public void ImportMaintenanceEvents()
    {
        var folder = new DirectoryInfo(Path.Combine(ManagedFiles.InstallRoot, ManagedFiles.EventDirectory));
        if (!folder.Exists) return;
        foreach (var file in folder.EnumerateFiles("*.json"))
        {
            try
            {
                if (JsonSerializer.Deserialize<IntegrityEvent>(File.ReadAllText(file.FullName)) is { } integrity &&
                    _store.EnqueueOnce(integrity))
                    DiagnosticLog.Info($"maintenance-event {integrity.Kind} {integrity.Id:N}");
            }
            catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Write("maintenance-event", error);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Engine.DisposeAsync().ConfigureAwait(false);
        _network.Dispose();
        Session.Dispose();
    }

    /// <summary>The session's API with the machine policy laid over every config the server sends.</summary>
    private sealed class PolicyApi(AgentApiClient api, MachinePolicy policy) : ISyncApi, IPlaceApi
    {
        public async Task<RegistrationResponse> RegisterAsync(DeviceRegistration device, CancellationToken cancellationToken = default)
        {
            var registration = await api.RegisterAsync(device, cancellationToken).ConfigureAwait(false);
            return registration with { Config = registration.Config is { } config ? policy.Apply(config) : null };
        }

        public async Task<AgentConfig> GetConfigAsync(Guid deviceId, CancellationToken cancellationToken = default) =>
            policy.Apply(await api.GetConfigAsync(deviceId, cancellationToken).ConfigureAwait(false));

        public Task<BatchResponse> UploadAsync(EventBatch batch, CancellationToken cancellationToken = default) =>
            api.UploadAsync(batch, cancellationToken);

        public Task<PlaceResponse> PutPlaceAsync(Guid placeId, PlaceMetadata place, CancellationToken cancellationToken = default) =>
            api.PutPlaceAsync(placeId, place, cancellationToken);

        public Task<PlaceResponse[]> GetPlacesAsync(CancellationToken cancellationToken = default) =>
            api.GetPlacesAsync(cancellationToken);

        public Task PutPlaceFingerprintAsync(Guid placeId, PlaceFingerprintUpload fingerprint, CancellationToken cancellationToken = default) =>
            api.PutPlaceFingerprintAsync(placeId, fingerprint, cancellationToken);
    }
}
