using System.Text.Json;
using System.Text.Json.Nodes;
using Lorbenia.Core.Settings;
using Microsoft.Data.Sqlite;

namespace Lorbenia.Core.Pos;

// Durable local state: key/value, the offline outbox, the failed-sale review list.
// One file per terminal+store.
public sealed class LocalDb : IDisposable
{
    /// <summary>
    /// Opened once in the constructor and closed only by Dispose; every method below reuses it.
    /// </summary>
    private readonly SqliteConnection connection;

    // One connection shared by the cashier loop and the intake host thread; every access
    // goes through the gate.
    private readonly Lock gate = new();

    /// <summary>
    /// The scope becomes part of the file name: for example, scope "T1-S9" gives "pos-T1-S9.db" in
    /// the chosen directory.
    /// </summary>
    public LocalDb(string scope, string? directory = null)
    {
        string dir = directory ?? LocalSettings.Directory;
        Directory.CreateDirectory(dir);
        // With pooling off, disposing the connection closes the file itself instead of leaving it
        // held by a pool.
        connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(dir, "pos-" + scope + ".db"),
            Pooling = false
        }.ToString());
        connection.Open();
        // IF NOT EXISTS makes reopening an existing file harmless; these are the base tables that
        // Migrate then alters.
        Exec("""
            CREATE TABLE IF NOT EXISTS kv(key TEXT PRIMARY KEY, value TEXT);
            CREATE TABLE IF NOT EXISTS outbox(client_ref TEXT PRIMARY KEY, body TEXT, created_at TEXT);
            CREATE TABLE IF NOT EXISTS failed(id TEXT PRIMARY KEY, client_ref TEXT, body TEXT, error TEXT, status INTEGER, created_at TEXT);
            CREATE TABLE IF NOT EXISTS seq(terminal TEXT PRIMARY KEY, n INTEGER);
            """);
        Migrate();
    }

    private void Migrate()
    {
        // A new file reads 0 here, so it runs both migration lists.
        int version = Convert.ToInt32(Query("PRAGMA user_version"));
        if (version < 2)
        {
            // At version 0, both lists run inside one transaction; at version 1, only
            // CodeMigration runs. The version is set to 2 inside that same transaction, so a
            // failed step leaves the version unchanged and the migration runs again on the next
            // open.
            Atomic(version < 1
                ? [.. FirstMigration(), .. CodeMigration()]
                : CodeMigration());
        }
    }

    private static (string Sql, object?[] Args)[] CodeMigration() =>
    [
        ("ALTER TABLE failed ADD COLUMN code TEXT NOT NULL DEFAULT ''", []),
        ("PRAGMA user_version = 2", []),
    ];

    /// <summary>
    /// Rows whose text is not valid JSON are skipped by the json_valid checks. Draft entries keep
    /// their key but get an empty signature.
    /// </summary>
    private static (string Sql, object?[] Args)[] FirstMigration() =>
    [
        ("ALTER TABLE failed ADD COLUMN conflict_id TEXT NOT NULL DEFAULT ''", []),
        ("UPDATE outbox SET body = json_remove(body, '$.terminal_token') WHERE json_valid(body)", []),
        ("UPDATE failed SET body = json_remove(body, '$.terminal_token') WHERE json_valid(body)", []),
        ("UPDATE kv SET value = json_set(value, '$.intent.signature', '') WHERE key LIKE 'draft%' AND json_valid(value) AND value LIKE '%terminal_token%'", []),
    ];

    // Records waiting across every pos DB file: outbox + failed.
    public static int Unsent(string? directory = null) =>
        Files(directory).Sum(file =>
        {
            using LocalDb db = new(Scope(file), directory);
            // Each file is opened, and migrated if needed, then counted and disposed before the
            // next file is opened.
            return db.Pending + db.Failed;
        });

    // All unsent records across every lane/store DB file - for copy-out.
    public static JsonArray Export(string? directory = null)
    {
        // Per file, queued sales come first in append order, followed by failed sales with the
        // newest first.
        JsonArray rows = [];
        foreach (string file in Files(directory))
        {
            using LocalDb db = new(Scope(file), directory);
            foreach (OutboxRow row in db.Rows("SELECT client_ref, body FROM outbox ORDER BY rowid",
                r => new OutboxRow(r.GetString(0), r.GetString(1))))
            {
                rows.Add(new JsonObject
                {
                    ["scope"] = Scope(file),
                    ["state"] = "pending",
                    ["client_ref"] = row.ClientRef,
                    ["sale"] = JsonNode.Parse(row.Body)
                });
            }
            foreach (FailedSale failure in db.FailedSales())
            {
                rows.Add(new JsonObject
                {
                    ["scope"] = Scope(file),
                    ["state"] = "failed",
                    ["client_ref"] = failure.ClientRef,
                    ["error"] = failure.Error,
                    ["conflict_id"] = failure.ConflictId,
                    ["sale"] = JsonNode.Parse(failure.Body)
                });
            }
        }
        return rows;
    }

    private static string[] Files(string? directory)
    {
        string dir = directory ?? LocalSettings.Directory;
        // A missing directory gives no files, so Unsent returns 0 and Export returns an empty
        // array.
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "pos-*.db") : [];
    }

    /// <summary>
    /// Reverses the naming in the constructor: "pos-T1-S9.db" gives "T1-S9".
    /// </summary>
    private static string Scope(string file) =>
        Path.GetFileNameWithoutExtension(file)["pos-".Length..];

    public static LocalDb Open(Auth.Binding b, string? directory = null)
    {
        // One-time migration: rename pos-{deviceId}-{storeId}.db to pos-{terminalId}-{storeId}.db
        // so existing outbox/failed rows survive the upgrade.
        string dir = directory ?? LocalSettings.Directory;
        // DeviceId-based name; it is renamed below only when the TerminalId-based file does not
        // exist yet.
        string legacy = Path.Combine(dir, $"pos-{b.DeviceId}-{b.StoreId}.db");
        string preferred = Path.Combine(dir, $"pos-{b.TerminalId}-{b.StoreId}.db");
        // An existing preferred file is never overwritten; in that case the legacy file stays
        // where it is.
        if (legacy != preferred && File.Exists(legacy) && !File.Exists(preferred))
        {
            File.Move(legacy, preferred);
        }

        return new LocalDb($"{b.TerminalId}-{b.StoreId}", directory);
    }

    /// <summary>
    /// Unsent adds this count to Failed for every file.
    /// </summary>
    public int Pending => Convert.ToInt32(Query("SELECT count(*) FROM outbox"));
    public int Failed => Convert.ToInt32(Query("SELECT count(*) FROM failed"));

    /// <summary>
    /// A missing key gives null from ExecuteScalar, and a stored NULL arrives as DBNull; the cast
    /// turns both into null.
    /// </summary>
    public string? Get(string key) => Query("SELECT value FROM kv WHERE key = @p0", key) as string;

    public void Set(string key, string value) =>
        Exec("INSERT OR REPLACE INTO kv(key, value) VALUES(@p0, @p1)", key, value);

    public void Remove(string key) => Exec("DELETE FROM kv WHERE key = @p0", key);

    public T? Get<T>(string key)
    {
        string? raw = Get(key);
        if (raw is null)
        {
            return default;
        }

        try
        {
            // Text that does not match T yields default instead of throwing, the same result as a
            // missing key.
            return JsonSerializer.Deserialize<T>(raw, Wire.Options);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public void Set<T>(string key, T value) => Set(key, JsonSerializer.Serialize(value, Wire.Options));

    // Atomic increment-and-return - the terminal's sale-local counter.
    public long NextSeq(string terminal) =>
        Convert.ToInt64(Query(
            "INSERT INTO seq(terminal, n) VALUES(@p0, 1) ON CONFLICT(terminal) DO UPDATE SET n = n + 1 RETURNING n",
            terminal));

    // INSERT OR IGNORE on client_ref is the offline-replay dedup: same ref twice queues once.
    public void Enqueue(string clientRef, JsonObject body) => Exec(
        "INSERT OR IGNORE INTO outbox(client_ref, body, created_at) VALUES(@p0, @p1, @p2)",
        clientRef, body.ToJsonString(), Now());

    // Serial numbers already sold in a queued sale: no other line may take them.
    public IReadOnlyList<string> QueuedSerials() =>
        [.. Rows("SELECT body FROM outbox", r => r.GetString(0)).SelectMany(b => Serials.InBody(JsonNode.Parse(b)!))];

    // Newest first; rowid breaks ties between equal timestamps.
    public IReadOnlyList<FailedSale> FailedSales() => this.Rows(
        "SELECT id, client_ref, body, error, status, created_at, conflict_id, code FROM failed ORDER BY created_at DESC, rowid DESC",
        r => new FailedSale(r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetInt32(4), r.GetString(5), r.GetString(6), r.GetString(7)));

    // Move back to the outbox (INSERT OR IGNORE: a retry racing the flusher queues once).
    public void Retry(string id) => Atomic(
        ("INSERT OR IGNORE INTO outbox(client_ref, body, created_at) SELECT client_ref, body, @p1 FROM failed WHERE id = @p0", [id, Now()]),
        ("DELETE FROM failed WHERE id = @p0", [id]));

    /// <summary>
    /// Removes the failed row for good; nothing is put back in the queue.
    /// </summary>
    public void Discard(string id) => Exec("DELETE FROM failed WHERE id = @p0", id);

    // The oldest unsent record: by rowid, not the uuid (list order is append order).
    internal OutboxRow? Next() => this.Rows("SELECT client_ref, body FROM outbox ORDER BY rowid LIMIT 1",
        r => new OutboxRow(r.GetString(0), r.GetString(1))).FirstOrDefault();

    /// <summary>
    /// Called once a queued sale has been sent; a ref not in the queue deletes nothing.
    /// </summary>
    internal void Done(string clientRef) => Exec("DELETE FROM outbox WHERE client_ref = @p0", clientRef);

    // Replay reached the server and was refused: park it (with its code and conflict_id) for
    // the orphan panel instead of retrying forever.
    internal void Fail(string clientRef, string error, int status, string conflictId = "", string code = "") => Atomic(
        ("INSERT INTO failed(id, client_ref, body, error, status, created_at, conflict_id, code) SELECT @p1, client_ref, body, @p2, @p3, @p4, @p5, @p6 FROM outbox WHERE client_ref = @p0",
            [clientRef, Guid.NewGuid().ToString("N"), error, status, Now(), conflictId, code]),
        ("DELETE FROM outbox WHERE client_ref = @p0", [clientRef]));

    /// <summary>
    /// Fixed-width UTC round-trip text, so FailedSales can sort created_at as a string and still
    /// get time order.
    /// </summary>
    private static string Now() => DateTimeOffset.UtcNow.ToString("O");

    private SqliteCommand Command(string sql, object?[] args, SqliteTransaction? transaction = null)
    {
        // The nth value in args binds to "@pn", which matches the @p0, @p1 placeholders in the SQL
        // above.
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        for (int index = 0; index < args.Length; index++)
        {
            // A null argument is stored as SQL NULL.
            command.Parameters.AddWithValue("@p" + index, args[index] ?? DBNull.Value);
        }
        return command;
    }

    private object? Query(string sql, params object?[] args)
    {
        using Lock.Scope locked = gate.EnterScope();
        using SqliteCommand command = Command(sql, args);
        // Returns the first column of the first row, or null when there is no row.
        return command.ExecuteScalar();
    }

    private void Exec(string sql, params object?[] args)
    {
        using Lock.Scope locked = gate.EnterScope();
        using SqliteCommand command = Command(sql, args);
        command.ExecuteNonQuery();
    }

    private List<T> Rows<T>(string sql, Func<SqliteDataReader, T> map)
    {
        using Lock.Scope locked = gate.EnterScope();
        using SqliteCommand command = Command(sql, []);
        using SqliteDataReader reader = command.ExecuteReader();
        // All rows are read while the lock is held, so callers iterate a finished list with the
        // reader already closed.
        List<T> list = [];
        while (reader.Read())
        {
            list.Add(map(reader));
        }
        return list;
    }

    // Several writes as one unit: a crash or a failure mid-way must not lose a sale.
    private void Atomic(params (string Sql, object?[] Args)[] steps)
    {
        using Lock.Scope locked = gate.EnterScope();
        using SqliteTransaction transaction = connection.BeginTransaction();
        // Every step runs in the one transaction. If a step throws, Commit is skipped and
        // disposing the transaction rolls back the earlier steps. For example, a Fail that inserts
        // into failed but then errors on the delete leaves the sale only in the outbox.
        foreach ((string sql, object?[] args) in steps)
        {
            using SqliteCommand command = Command(sql, args, transaction);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    public void Dispose()
    {
        using Lock.Scope locked = gate.EnterScope();
        // Taking the lock first makes Dispose wait for any command still running on the other
        // thread.
        connection.Dispose();
    }
}
