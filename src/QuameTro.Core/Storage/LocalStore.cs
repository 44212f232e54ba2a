/*
 * The agent's durable local state in one SQLite file, every row scoped by the account key
 * "{origin}|{account:D}". Two tables: the outbox holds queued events for both queues (upload and
 * locate) with their delivery state, and records holds the rest as JSON by kind and key (the
 * device id, tracking state, learning attempts, shadow history and place directory under "state",
 * plus anchors, pending place changes and geo cache entries). Events are written in their wire form
 * through AgentJsonContext, local records through LocalJsonContext. Each call opens its own
 * connection, so the store can be shared across threads.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;
using QuameTro.Core.Contracts;
using QuameTro.Core.Location;

namespace QuameTro.Core.Storage;

public sealed class LocalStore
{
    /// <summary>The locate outbox goes out as one batch, and an upload takes at most 500 events.</summary>
    private const int LocateLimit = 500;
    /// <summary>Acknowledged rows stay this long, so counted time survives a restart.</summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(2);
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS outbox(
            seq INTEGER PRIMARY KEY AUTOINCREMENT, account TEXT NOT NULL, locate INTEGER NOT NULL,
            ts INTEGER NOT NULL, activity_start INTEGER, counted INTEGER, body TEXT NOT NULL,
            delivered INTEGER, rejected TEXT);
        CREATE INDEX IF NOT EXISTS outbox_pending ON outbox(account, locate, delivered, seq);
        CREATE TABLE IF NOT EXISTS records(
            account TEXT NOT NULL, kind TEXT NOT NULL, key TEXT NOT NULL, value TEXT NOT NULL,
            PRIMARY KEY(account, kind, key));
        """;
    private readonly string _connectionString;
    private readonly string _account;

    public LocalStore(string databasePath, string account)
    {
        var path = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        _account = account;
        using var connection = Open();
        Execute(connection, null, Schema);
    }

    /// <summary>Created once per account and kept: the server knows the device by it.</summary>
    public Guid GetOrCreateDeviceId()
    {
        using var connection = Open();
        Execute(connection, null, "INSERT OR IGNORE INTO records VALUES($account, 'state', 'device_id', $value)",
            ("$value", Guid.NewGuid().ToString("D")));
        return Guid.Parse(Get(connection, "state", "device_id")!);
    }

    public void Enqueue(params AgentEvent[] events) => Write(transaction => Insert(transaction, events, false));

    /// <summary>
    /// Queues an event that may be offered again, such as one read from a file that stays on
    /// disk: only the first offer of an id is queued, for as long as the store lives.
    /// </summary>
    public bool EnqueueOnce(AgentEvent item)
    {
        var queued = false;
        Write(transaction =>
        {
            queued = Execute(transaction.Connection!, transaction,
                "INSERT OR IGNORE INTO records VALUES($account, 'imported', $key, '')", ("$key", item.Id.ToString("D"))) == 1;
            if (queued) Insert(transaction, [item], false);
        });
        return queued;
    }

    /// <summary>Queues an answer to a locate_now command; OutboxSync sends these before anything else.</summary>
    public void EnqueueLocate(AgentEvent result) => Write(transaction => Insert(transaction, [result], true));

    /// <summary>An event stamped later than now waits until its time has come.</summary>
    public IReadOnlyList<OutboxRow> ReadUploadOutbox(int limit, DateTimeOffset now) => ReadOutbox(false, limit, now);

    public IReadOnlyList<OutboxRow> ReadLocateOutbox() => ReadOutbox(true, LocateLimit, DateTimeOffset.MaxValue);

    /// <summary>
    /// Accepted, duplicate and rejected rows are all delivered; a rejected row keeps its reason and
    /// is never sent again. Rows delivered more than two days before at are pruned.
    /// </summary>
    public void Acknowledge(IReadOnlyList<OutboxRow> rows, RejectedEvent[] rejected, DateTimeOffset at) => Write(transaction =>
    {
        var reasons = rejected.ToDictionary(item => item.Id, item => item.Reason);
        foreach (var row in rows)
        {
            Execute(transaction.Connection!, transaction,
                "UPDATE outbox SET delivered = $at, rejected = $reason WHERE account = $account AND seq = $seq",
                ("$at", at.UtcTicks), ("$reason", reasons.GetValueOrDefault(row.Event.Id)), ("$seq", row.Sequence));
        }
        Execute(transaction.Connection!, transaction, "DELETE FROM outbox WHERE account = $account AND delivered < $before",
            ("$before", (at - Retention).UtcTicks));
    });

    /// <summary>Undelivered rows in both queues.</summary>
    public long QueueDepth()
    {
        using var connection = Open();
        return Scalar(connection, "SELECT COUNT(*) FROM outbox WHERE account = $account AND delivered IS NULL");
    }

    /// <summary>Counted seconds of the activity buckets that start at or after since, delivered or not.</summary>
    public long CountedSeconds(DateTimeOffset since)
    {
        using var connection = Open();
        return Scalar(connection, "SELECT COALESCE(SUM(counted), 0) FROM outbox WHERE account = $account AND activity_start >= $since",
            ("$since", since.UtcTicks));
    }

    /// <summary>The state and its events are written in one transaction.</summary>
    public void SaveTrackingState(TrackingState state, AgentEvent[] events) => Write(transaction =>
    {
        Put(transaction, "state", "tracking_state", ((int)state).ToString(CultureInfo.InvariantCulture));
        Insert(transaction, events, false);
    });

    public TrackingState? ReadTrackingState()
    {
        using var connection = Open();
        return Get(connection, "state", "tracking_state") is { } value ? (TrackingState)int.Parse(value, CultureInfo.InvariantCulture) : null;
    }

    internal PlaceLearningAttempt[] ReadPlaceLearningAttempts() =>
        ReadState("learning_attempts", LocalJsonContext.Default.PlaceLearningAttemptArray) ?? [];

    internal void SavePlaceLearningAttempts(PlaceLearningAttempt[] attempts) =>
        WriteState("learning_attempts", attempts, LocalJsonContext.Default.PlaceLearningAttemptArray);

    public IReadOnlyList<PlaceAnchor> ReadAnchors() => ReadAll("anchor", LocalJsonContext.Default.PlaceAnchor);

    /// <summary>Each save gives the place a new revision that the place sync pushes to the server.</summary>
    public void SaveAnchor(PlaceAnchor anchor) => Write(transaction =>
    {
        var key = anchor.Id.ToString("D");
        Put(transaction, "anchor", key, JsonSerializer.Serialize(anchor, LocalJsonContext.Default.PlaceAnchor));
        Put(transaction, "place_change", key, JsonSerializer.Serialize(
            new PlaceChange(anchor.Id, Guid.NewGuid(), anchor.ToMetadata()), LocalJsonContext.Default.PlaceChange));
    });

    /// <summary>The server's directory as last fetched, already sanitized.</summary>
    public IReadOnlyList<PlaceResponse> ReadPlaceDirectory() => ReadState("directory", AgentJsonContext.Default.PlaceResponseArray) ?? [];

    /// <summary>Replaces the directory and drops the local anchors it merged into shared places.</summary>
    internal void SavePlaceDirectory(PlaceResponse[] directory, IEnumerable<Guid> mergedAnchors) => Write(transaction =>
    {
        Put(transaction, "state", "directory", JsonSerializer.Serialize(directory, AgentJsonContext.Default.PlaceResponseArray));
        foreach (var id in mergedAnchors) Delete(transaction, "anchor", id.ToString("D"));
    });

    internal IReadOnlyList<PlaceChange> ReadPlaceChanges() => ReadAll("place_change", LocalJsonContext.Default.PlaceChange);

    /// <summary>A change saved again after this one was read keeps its newer revision pending.</summary>
    internal void CompletePlaceChange(PlaceChange change) => Write(transaction =>
    {
        var key = change.Id.ToString("D");
        if (Get(transaction.Connection!, "place_change", key, transaction) is { } value &&
            JsonSerializer.Deserialize(value, LocalJsonContext.Default.PlaceChange)?.Revision == change.Revision)
            Delete(transaction, "place_change", key);
    });

    public IReadOnlyList<GeoCacheEntry> ReadGeoCache() => ReadAll("geo", LocalJsonContext.Default.GeoCacheEntry);

    /// <summary>Stored by cluster key; entries older than GeoCache.Ttl before this one's fix are dropped.</summary>
    public void SaveGeoCache(GeoCacheEntry entry)
    {
        var stale = ReadGeoCache().Where(old => entry.Fix.Timestamp - old.Fix.Timestamp >= GeoCache.Ttl).ToArray();
        Write(transaction =>
        {
            foreach (var old in stale) Delete(transaction, "geo", old.ClusterKey);
            Put(transaction, "geo", entry.ClusterKey, JsonSerializer.Serialize(entry, LocalJsonContext.Default.GeoCacheEntry));
        });
    }

    public ShadowHistory? ReadShadowHistory() => ReadState("shadow_history", LocalJsonContext.Default.ShadowHistory);

    public void SaveShadowHistory(ShadowHistory history) => WriteState("shadow_history", history, LocalJsonContext.Default.ShadowHistory);

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private void Write(Action<SqliteTransaction> write)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        write(transaction);
        transaction.Commit();
    }

    private void Insert(SqliteTransaction transaction, AgentEvent[] events, bool locate)
    {
        foreach (var item in events)
        {
            var bucket = item as ActivityBucketEvent;
            Execute(transaction.Connection!, transaction,
                "INSERT INTO outbox(account, locate, ts, activity_start, counted, body) VALUES($account, $locate, $ts, $start, $counted, $body)",
                ("$locate", locate), ("$ts", item.Ts.UtcTicks), ("$start", bucket?.Start.UtcTicks), ("$counted", bucket?.CountedSeconds),
                ("$body", JsonSerializer.Serialize(item, AgentJsonContext.Default.AgentEvent)));
        }
    }

    private List<OutboxRow> ReadOutbox(bool locate, int limit, DateTimeOffset now)
    {
        using var connection = Open();
        using var command = Command(connection, null,
            "SELECT seq, body FROM outbox WHERE account = $account AND locate = $locate AND delivered IS NULL AND ts <= $now ORDER BY seq LIMIT $limit",
            ("$locate", locate), ("$now", now.UtcTicks), ("$limit", limit));
        using var reader = command.ExecuteReader();
        var rows = new List<OutboxRow>();
        while (reader.Read())
            rows.Add(new(reader.GetInt64(0), JsonSerializer.Deserialize(reader.GetString(1), AgentJsonContext.Default.AgentEvent)!));
        return rows;
    }

    private T? ReadState<T>(string key, JsonTypeInfo<T> info)
    {
        using var connection = Open();
        return Get(connection, "state", key) is { } value ? JsonSerializer.Deserialize(value, info) : default;
    }

    private void WriteState<T>(string key, T value, JsonTypeInfo<T> info) =>
        Write(transaction => Put(transaction, "state", key, JsonSerializer.Serialize(value, info)));

    private List<T> ReadAll<T>(string kind, JsonTypeInfo<T> info)
    {
        using var connection = Open();
        using var command = Command(connection, null, "SELECT value FROM records WHERE account = $account AND kind = $kind ORDER BY key",
            ("$kind", kind));
        using var reader = command.ExecuteReader();
        var values = new List<T>();
        while (reader.Read()) values.Add(JsonSerializer.Deserialize(reader.GetString(0), info)!);
        return values;
    }

    private string? Get(SqliteConnection connection, string kind, string key, SqliteTransaction? transaction = null)
    {
        using var command = Command(connection, transaction,
            "SELECT value FROM records WHERE account = $account AND kind = $kind AND key = $key", ("$kind", kind), ("$key", key));
        return command.ExecuteScalar() as string;
    }

    private void Put(SqliteTransaction transaction, string kind, string key, string value) =>
        Execute(transaction.Connection!, transaction, "INSERT OR REPLACE INTO records VALUES($account, $kind, $key, $value)",
            ("$kind", kind), ("$key", key), ("$value", value));

    private void Delete(SqliteTransaction transaction, string kind, string key) =>
        Execute(transaction.Connection!, transaction, "DELETE FROM records WHERE account = $account AND kind = $kind AND key = $key",
            ("$kind", kind), ("$key", key));

    private long Scalar(SqliteConnection connection, string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(connection, null, sql, values);
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>Returns the number of rows the statement changed.</summary>
    private int Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(connection, transaction, sql, values);
        return command.ExecuteNonQuery();
    }

    /// <summary>Every command carries the account; a null value is bound as SQL NULL.</summary>
    private SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$account", _account);
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }
}
