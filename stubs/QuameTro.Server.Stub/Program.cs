/*
 * A development stand-in for the QuameTro server, not the real one. It serves only the routes the
 * agent's AgentApiClient calls, reads and writes every body through the Core AgentJsonContext (the
 * agent's own wire format), keeps what it is sent in memory and answers from that. Each request is
 * logged in one line: method, path, status and a short detail.
 *
 * Start: dotnet run --project stubs/QuameTro.Server.Stub --urls http://127.0.0.1:5080
 * Settings (appsettings.json beside it, or --Key=value): AuthMode (development or entra; entra also
 * reads TenantId, ClientId, Authority and ApiScope), TokenLifetimeSeconds, and the config flags
 * CameraEnabled, LocationEnabled, CaptureWindowTitles and CaptureBrowserDomains, and
 * RequiredAgentVersion, the oldest agent the server still accepts.
 */
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.AspNetCore.Mvc;
using QuameTro.Core.Contracts;
using QuameTro.Server.Stub;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Logging.AddSimpleConsole(options => { options.SingleLine = true; options.TimestampFormat = "HH:mm:ss "; });
var app = builder.Build();
var settings = app.Configuration;
var wire = AgentJsonContext.Default;
var accounts = new Accounts();
var version = typeof(Accounts).Assembly.GetName().Version!.ToString(3);
var authMode = settings.GetValue("AuthMode", AuthMode.Development);
var authConfig = authMode == AuthMode.Entra
    ? new AuthConfig(authMode, settings.GetValue<Guid?>("TenantId"), settings.GetValue<Guid?>("ClientId"), settings["Authority"], settings["ApiScope"])
    : new AuthConfig(authMode, null, null, null, null);
var tokenLifetime = settings.GetValue("TokenLifetimeSeconds", 3600);
var agentConfig = new AgentConfig(SchemaVersion: 1, Stationary: false, Sensors: null, Ingestion: null, LlmMonthlyBudgetUsd: null, Hash: null,
    CameraEnabled: settings.GetValue("CameraEnabled", false),
    LocationEnabled: settings.GetValue("LocationEnabled", true),
    CaptureWindowTitles: settings.GetValue("CaptureWindowTitles", false),
    CaptureBrowserDomains: settings.GetValue("CaptureBrowserDomains", false),
    Required: settings["RequiredAgentVersion"] is { Length: > 0 } required ? new RequiredVersions(required) : null);

// One line per request, written once the response status is known; handlers leave their detail
// in HttpContext.Items through Note.
app.Use(async (context, next) =>
{
    await next(context);
    app.Logger.LogInformation("{Method} {Path}{Query} {Status} {Detail}", context.Request.Method, context.Request.Path,
        context.Request.QueryString, context.Response.StatusCode, context.Items["detail"]);
});

app.MapGet("/api/v1/health", (HttpContext context) =>
    Reply(context, new HealthResponse("ok", version), wire.HealthResponse, version));

app.MapGet("/api/v1/auth/config", (HttpContext context) =>
    Reply(context, authConfig, wire.AuthConfig, Snake(authMode)));

app.MapPost("/api/v1/auth/dev-login", async (HttpContext context) =>
{
    // Microsoft sign-in issues the tokens in entra mode, so the email login is closed then.
    if (authMode != AuthMode.Development) return Refuse(context, StatusCodes.Status403Forbidden, "refused in entra mode");
    var request = await ReadAsync(context, wire.DevLoginRequest);
    var email = request?.Email?.Trim();
    // Only a bare address passes: MailAddress also accepts "Name <address>", whose Address differs.
    if (string.IsNullOrEmpty(email) || !MailAddress.TryCreate(email, out var address) || address.Address != email)
        return Refuse(context, StatusCodes.Status400BadRequest, $"not an email: '{request?.Email}'");
    var token = accounts.SignIn(email, request!.Name, TimeSpan.FromSeconds(tokenLifetime));
    return Reply(context, new DevLoginResponse(token, "Bearer", tokenLifetime), wire.DevLoginResponse, email);
});

// Every route below needs a bearer token this stand-in issued and that has not expired.
var signedIn = app.MapGroup("/api/v1").AddEndpointFilter(async (invocation, next) =>
{
    var context = invocation.HttpContext;
    var header = context.Request.Headers.Authorization.ToString();
    var user = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? accounts.Find(header[7..].Trim()) : null;
    if (user is null) return Refuse(context, StatusCodes.Status401Unauthorized, header.Length == 0 ? "no bearer token" : "unknown or expired token");
    context.Items["user"] = user;
    return await next(invocation);
});
var agent = signedIn.MapGroup("/agent");
agent.MapReleases(settings);

signedIn.MapGet("/me", (HttpContext context) =>
{
    var user = Caller(context);
    return Reply(context, new UserProfile(user.Id, user.Email, user.Name, false), wire.UserProfile, user.Email);
});

agent.MapPost("/devices/register", async (HttpContext context) =>
{
    var user = Caller(context);
    var device = await ReadAsync(context, wire.DeviceRegistration);
    if (device is null || device.DeviceId == Guid.Empty) return Refuse(context, StatusCodes.Status400BadRequest, "unreadable registration");
    lock (user) user.Devices[device.DeviceId] = device;
    return Reply(context, new RegistrationResponse(device.DeviceId, agentConfig), wire.RegistrationResponse,
        $"{user.Email} device {Short(device.DeviceId)} {device.Hostname} {device.OsType} {device.OsVersion} agent {device.AgentVersion ?? "?"}");
});

agent.MapGet("/config", (HttpContext context, [FromQuery(Name = "device_id")] Guid? deviceId) =>
{
    var user = Caller(context);
    bool adopted;
    lock (user) adopted = deviceId is { } id && user.Adopt(id);
    return Reply(context, agentConfig, wire.AgentConfig, user.Email + (adopted ? $" adopted device {Short(deviceId!.Value)}" : ""));
});

agent.MapPost("/events/batch", async (HttpContext context) =>
{
    var user = Caller(context);
    var batch = await ReadAsync(context, wire.EventBatch);
    if (batch?.Events is not { Length: >= 1 and <= 500 } events || events.Any(item => item is null))
        return Refuse(context, StatusCodes.Status400BadRequest, "unreadable batch");
    var future = DateTimeOffset.UtcNow.AddDays(1);
    var (accepted, duplicates, rejected) = (0, 0, new List<RejectedEvent>());
    lock (user)
    {
        // The counts add up to the batch length, as OutboxSync checks: each event is counted once.
        user.Adopt(batch.DeviceId);
        foreach (var item in events)
        {
            var reason = item.Id == Guid.Empty ? "missing_id" : item.Ts > future ? "future_timestamp" : null;
            if (reason is not null) rejected.Add(new(item.Id, reason));
            else if (user.Events.TryAdd(item.Id, item)) accepted++;
            else duplicates++;
        }
    }
    return Reply(context, new BatchResponse(accepted, duplicates, [.. rejected]), wire.BatchResponse,
        $"{user.Email} device {Short(batch.DeviceId)}: {accepted} accepted, {duplicates} duplicate, {rejected.Count} rejected"
        + $"{string.Concat(rejected.Select(item => $" ({Short(item.Id)} {item.Reason})"))} | {string.Join("; ", events.Select(Describe))}");
});

agent.MapPut("/places/{id:guid}", async (HttpContext context, Guid id) =>
{
    var user = Caller(context);
    var place = await ReadAsync(context, wire.PlaceMetadata);
    if (string.IsNullOrWhiteSpace(place?.Name)) return Refuse(context, StatusCodes.Status400BadRequest, "unreadable place");
    PlaceResponse stored;
    lock (user)
    {
        // A metadata update keeps the fingerprint uploaded before it.
        stored = new PlaceResponse(id, place.Name, place.Kind, place.ApCount, place.CoreApCount, place.Confidence, place.EnrolledAt,
            place.Lat, place.Lon, place.RadiusM, Auto: place.Auto, FpHash: place.FpHash, Label: place.Label,
            Fingerprint: user.Places.GetValueOrDefault(id)?.Fingerprint);
        user.Places[id] = stored;
    }
    return Reply(context, stored, wire.PlaceResponse, $"{user.Email} place {Short(id)} '{place.Name}' {Snake(place.Kind)}");
});

agent.MapGet("/places", (HttpContext context) =>
{
    var user = Caller(context);
    PlaceResponse[] places;
    lock (user) places = [.. user.Places.Values];
    return Reply(context, places, wire.PlaceResponseArray, $"{user.Email} {places.Length} places");
});

agent.MapDelete("/places/{id:guid}", (HttpContext context, Guid id) =>
{
    var user = Caller(context);
    bool removed;
    lock (user) removed = user.Places.Remove(id);
    return removed
        ? NoContent(context, $"{user.Email} place {Short(id)} deleted")
        : Refuse(context, StatusCodes.Status404NotFound, $"{user.Email} has no place {Short(id)}");
});

agent.MapPut("/places/{id:guid}/fingerprint", async (HttpContext context, Guid id) =>
{
    var user = Caller(context);
    var upload = await ReadAsync(context, wire.PlaceFingerprintUpload);
    if (upload?.Aps is null) return Refuse(context, StatusCodes.Status400BadRequest, "unreadable fingerprint");
    bool known;
    lock (user)
    {
        known = user.Places.TryGetValue(id, out var place);
        if (known) user.Places[id] = place! with { Fingerprint = upload.Aps };
    }
    return known
        ? NoContent(context, $"{user.Email} place {Short(id)} fingerprint of {upload.Aps.Length} APs")
        : Refuse(context, StatusCodes.Status404NotFound, $"{user.Email} has no place {Short(id)}");
});

agent.MapPost("/geolocate", async (HttpContext context) =>
{
    var user = Caller(context);
    var request = await ReadAsync(context, wire.GeolocateRequest);
    if (request?.Aps is not { Length: > 0 }) return Refuse(context, StatusCodes.Status400BadRequest, "unreadable geolocate request");
    var seen = request.Aps.Select(ap => ap.Bssid).ToHashSet(StringComparer.OrdinalIgnoreCase);
    (PlaceResponse? Place, int Shared) best;
    lock (user)
    {
        // The place with coordinates whose stored fingerprint shares the most BSSIDs, two at least.
        best = user.Places.Values
            .Where(place => place is { Lat: not null, Lon: not null, Fingerprint: not null })
            .Select(place => ((PlaceResponse?)place, Shared: place.Fingerprint!.Count(ap => seen.Contains(ap.Bssid))))
            .Where(match => match.Shared >= 2)
            .OrderByDescending(match => match.Shared)
            .FirstOrDefault();
    }
    if (best.Place is not { } found) return Refuse(context, StatusCodes.Status404NotFound, $"{user.Email} {seen.Count} APs match no place");
    return Reply(context, new GeolocateResponse(found.Lat!.Value, found.Lon!.Value, found.RadiusM ?? 100, found.Label ?? found.Name),
        wire.GeolocateResponse, $"{user.Email} {seen.Count} APs, {best.Shared} shared with '{found.Name}'");
});

agent.MapGet("/network", (HttpContext context) =>
{
    var address = context.Connection.RemoteIpAddress;
    var ip = (address is { IsIPv4MappedToIPv6: true } ? address.MapToIPv4() : address)?.ToString() ?? "";
    return Reply(context, new NetworkResponse(ip, false, false), wire.NetworkResponse, ip);
});

app.Run();

static StubUser Caller(HttpContext context) => (StubUser)context.Items["user"]!;

/// <summary>A detail noted earlier (only ReadAsync notes one, when it fails) is kept in brackets.</summary>
static void Note(HttpContext context, string detail) =>
    context.Items["detail"] = context.Items["detail"] is string earlier ? $"{detail} ({earlier})" : detail;

static IResult Reply<T>(HttpContext context, T body, JsonTypeInfo<T> info, string detail)
{
    Note(context, detail);
    return Results.Json(body, info);
}

static IResult NoContent(HttpContext context, string detail)
{
    Note(context, detail);
    return Results.NoContent();
}

static IResult Refuse(HttpContext context, int status, string detail)
{
    Note(context, detail);
    return Results.StatusCode(status);
}

/// <summary>The body read through the wire context, or null when it is not readable JSON of that shape.</summary>
static async Task<T?> ReadAsync<T>(HttpContext context, JsonTypeInfo<T> info) where T : class
{
    try
    {
        return await JsonSerializer.DeserializeAsync(context.Request.Body, info, context.RequestAborted);
    }
    catch (Exception error) when (error is JsonException or NotSupportedException)
    {
        Note(context, error.Message);
        return null;
    }
}

static string Short(Guid id) => id.ToString("N")[..8];

static string Snake<T>(T value) where T : struct, Enum => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

/// <summary>An event's wire type and short id, with what a person following the log wants to see.</summary>
static string Describe(AgentEvent item)
{
    var type = AgentJsonContext.Default.AgentEvent.PolymorphismOptions!.DerivedTypes
        .First(derived => derived.DerivedType == item.GetType()).TypeDiscriminator;
    return item switch
    {
        ActivityBucketEvent bucket => $"{type} {Short(item.Id)} {bucket.CountedSeconds}s counted of {bucket.DurationS}s",
        TrackingStateEvent state => $"{type} {Short(item.Id)} {Snake(state.State)}/{Snake(state.Reason)}",
        IntegrityEvent integrity => $"{type} {Short(item.Id)} {Snake(integrity.Kind)}",
        _ => $"{type} {Short(item.Id)}",
    };
}
