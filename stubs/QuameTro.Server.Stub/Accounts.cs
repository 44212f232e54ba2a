/*
 * The stand-in's memory: the people who signed in with the development login, the bearer tokens
 * it issued to them, and what each one's agents sent (devices, events, places and fingerprints).
 * Nothing is written to disk, so a restart forgets what was sent and agents sign in again; a
 * person's id comes from the email, so the same person is the same after a restart, and a device
 * an agent registered before the restart is adopted when it next calls, as a server that kept it
 * would know it.
 */
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using QuameTro.Core.Contracts;

namespace QuameTro.Server.Stub;

/// <summary>
/// One person, keyed by email. The collections are guarded by locking the user, since one person's
/// agents may call at the same time.
/// </summary>
internal sealed class StubUser(string email)
{
    public Guid Id { get; } = new(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant()))[..16]);
    public string Email { get; } = email;
    /// <summary>The last non-blank name sent at login, or null.</summary>
    public string? Name { get; set; }
    public Dictionary<Guid, DeviceRegistration> Devices { get; } = [];
    /// <summary>Accepted events by id; an id found here makes a later copy a duplicate.</summary>
    public Dictionary<Guid, AgentEvent> Events { get; } = [];
    /// <summary>Places as returned to the agent; an uploaded fingerprint is kept in Fingerprint.</summary>
    public Dictionary<Guid, PlaceResponse> Places { get; } = [];

    /// <summary>Takes a device id this stand-in has not seen as this user's; true when it was new.</summary>
    public bool Adopt(Guid deviceId) => Devices.TryAdd(deviceId,
        new DeviceRegistration(deviceId, "", "", "", DeviceArchitecture.Unknown, null, null, null, null));
}

/// <summary>Users by email (case-insensitive) and the tokens issued to them.</summary>
internal sealed class Accounts
{
    private readonly ConcurrentDictionary<string, StubUser> _users = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (StubUser User, DateTimeOffset ExpiresAt)> _tokens = new(StringComparer.Ordinal);

    /// <summary>Creates the user on first login and returns a fresh random token valid for lifetime.</summary>
    public string SignIn(string email, string? name, TimeSpan lifetime)
    {
        var user = _users.GetOrAdd(email, key => new StubUser(key));
        if (!string.IsNullOrWhiteSpace(name)) user.Name = name.Trim();
        var token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = (user, DateTimeOffset.UtcNow + lifetime);
        return token;
    }

    /// <summary>The owner of a token this stand-in issued, or null when it is unknown or expired.</summary>
    public StubUser? Find(string token)
    {
        if (!_tokens.TryGetValue(token, out var session)) return null;
        if (session.ExpiresAt > DateTimeOffset.UtcNow) return session.User;
        _tokens.TryRemove(token, out _);
        return null;
    }
}
