/*
 * Keeps a device-local SQLite copy of the conversation list and per-conversation messages, so they
 * can be shown before the server answers. The constructor opens the file and runs Init, which
 * creates the tables and adds columns that older files lack. The Save methods upsert batches
 * inside one transaction. The Load methods read rows back into the same records, turning
 * timestamps back from round-trip strings. Every public read and write takes the shared lock, and
 * AppendMessage reaches it through SaveMessages.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace CyriLix.Client;

/// <summary>
/// A small per-device SQLite database that lets CyriLix launch immediately, showing
/// the previous session's conversations and messages before the server has even been
/// reached. The server stays authoritative — once a sync succeeds it simply overwrites
/// this cache — so this is purely an instant-launch memory, with no offline-send queue.
/// </summary>
public sealed class RelayLocalCache : IDisposable
{
    // SqliteConnection is not thread-safe, so every access is serialized.
    private readonly SqliteConnection _conn;
    /// <summary>
    /// Held for the whole of each Save or Load call, so one caller's transaction never has another
    /// caller's commands interleaved with it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>Opens (creating if needed) the cache database at <paramref name="dbPath"/>.</summary>
    public RelayLocalCache(string dbPath)
    {
        // For a bare file name this is empty, so no directory is created and the database opens
        // relative to the working directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // With the default open mode, Microsoft.Data.Sqlite creates the file if it does not exist
        // yet.
        _conn = new SqliteConnection($"Data Source={dbPath}");
        _conn.Open();
        // Runs before any other method can touch the connection, so the tables and columns exist
        // from then on.
        Init();
    }

    private void Init()
    {
        using var cmd = _conn.CreateCommand();
        // Every statement uses IF NOT EXISTS, so running it on each launch is harmless. Timestamps
        // are stored as TEXT, and ORDER BY on them compares strings. That matches time order only
        // while all values share the same "o" format and kind. The (ConversationId, SentAt) index
        // serves LoadMessages' filter and sort.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS Conversations (
                ConversationId INTEGER PRIMARY KEY,
                Kind TEXT NOT NULL,
                Title TEXT NOT NULL,
                AvatarLetter TEXT NOT NULL,
                LastActivityUtc TEXT NOT NULL,
                LastMessagePreview TEXT,
                LastMessageFromMe INTEGER NOT NULL,
                LastMessageSender TEXT,
                UnreadCount INTEGER NOT NULL,
                ConnectionId INTEGER,
                OtherUserId TEXT
            );
            CREATE TABLE IF NOT EXISTS Messages (
                Id INTEGER PRIMARY KEY,
                ConversationId INTEGER NOT NULL,
                FromUserId TEXT NOT NULL,
                SenderDisplayName TEXT NOT NULL,
                Body TEXT NOT NULL,
                SentAt TEXT NOT NULL,
                Mine INTEGER NOT NULL,
                HasPhoto INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS IX_Messages_Conv_Sent ON Messages(ConversationId, SentAt);
            """;
        // Microsoft.Data.Sqlite runs every statement in the command text, not only the first.
        cmd.ExecuteNonQuery();

        // Backfill columns added after the initial release so existing installs keep
        // their cache. The error is swallowed if the column is already there.
        TryAlter("ALTER TABLE Messages ADD COLUMN HasPhoto INTEGER NOT NULL DEFAULT 0;");
        // On a database just created by Init, both columns already exist, so both ALTERs fail and
        // are swallowed. Only older files actually gain the columns.
        TryAlter("ALTER TABLE Conversations ADD COLUMN OtherUserId TEXT;");
    }

    /// <summary>
    /// Any SqliteException is ignored here, not just a duplicate-column error.
    /// </summary>
    private void TryAlter(string sql)
    {
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // Column already exists from a previous run — ignore.
        }
    }

    /// <summary>Replaces the cached conversation list (upsert keyed by conversation id).</summary>
    public void SaveConversations(IEnumerable<ConversationSummary> convs)
    {
        lock (_lock)
        {
            // All rows in the batch commit together. If any insert throws, the transaction is
            // disposed without Commit and rolls back, leaving the previous cache intact.
            using var tx = _conn.BeginTransaction();
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            // This is an upsert only. Conversations already cached but missing from convs keep
            // their rows.
            cmd.CommandText = """
                INSERT INTO Conversations(ConversationId, Kind, Title, AvatarLetter, LastActivityUtc, LastMessagePreview,
                                          LastMessageFromMe, LastMessageSender, UnreadCount, ConnectionId, OtherUserId)
                VALUES($id, $kind, $title, $letter, $last, $preview, $fromMe, $sender, $unread, $conn, $other)
                ON CONFLICT(ConversationId) DO UPDATE SET
                    Kind = excluded.Kind, Title = excluded.Title, AvatarLetter = excluded.AvatarLetter,
                    LastActivityUtc = excluded.LastActivityUtc, LastMessagePreview = excluded.LastMessagePreview,
                    LastMessageFromMe = excluded.LastMessageFromMe, LastMessageSender = excluded.LastMessageSender,
                    UnreadCount = excluded.UnreadCount, ConnectionId = excluded.ConnectionId,
                    OtherUserId = excluded.OtherUserId;
                """;
            // The parameters are created once and only their values change on each loop pass, so
            // one command is reused for the whole batch.
            var pId = cmd.Parameters.Add("$id", SqliteType.Integer);
            var pKind = cmd.Parameters.Add("$kind", SqliteType.Text);
            var pTitle = cmd.Parameters.Add("$title", SqliteType.Text);
            var pLetter = cmd.Parameters.Add("$letter", SqliteType.Text);
            var pLast = cmd.Parameters.Add("$last", SqliteType.Text);
            var pPreview = cmd.Parameters.Add("$preview", SqliteType.Text);
            var pFromMe = cmd.Parameters.Add("$fromMe", SqliteType.Integer);
            var pSender = cmd.Parameters.Add("$sender", SqliteType.Text);
            var pUnread = cmd.Parameters.Add("$unread", SqliteType.Integer);
            var pConn = cmd.Parameters.Add("$conn", SqliteType.Integer);
            var pOther = cmd.Parameters.Add("$other", SqliteType.Text);

            foreach (var c in convs)
            {
                pId.Value = c.ConversationId;
                pKind.Value = c.Kind;
                pTitle.Value = c.Title;
                pLetter.Value = c.AvatarLetter;
                // The "o" format keeps the DateTimeKind, which LoadConversations restores through
                // RoundtripKind.
                pLast.Value = c.LastActivityUtc.ToString("o");
                // A null parameter Value is not accepted as SQL NULL, so nullable fields are
                // mapped to DBNull.
                pPreview.Value = (object?)c.LastMessagePreview ?? DBNull.Value;
                pFromMe.Value = c.LastMessageFromMe ? 1 : 0;
                pSender.Value = (object?)c.LastMessageSender ?? DBNull.Value;
                pUnread.Value = c.UnreadCount;
                // ConnectionId boxes to null when it has no value, so the ?? also covers the
                // nullable long.
                pConn.Value = (object?)c.ConnectionId ?? DBNull.Value;
                pOther.Value = (object?)c.OtherUserId ?? DBNull.Value;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>Returns the cached conversation list, most-recent first.</summary>
    public List<ConversationSummary> LoadConversations()
    {
        lock (_lock)
        {
            var list = new List<ConversationSummary>();
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                SELECT ConversationId, Kind, Title, AvatarLetter, LastActivityUtc, LastMessagePreview,
                       LastMessageFromMe, LastMessageSender, UnreadCount, ConnectionId, OtherUserId
                FROM Conversations
                ORDER BY LastActivityUtc DESC
                """;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Column indexes follow the SELECT order above. Each nullable column is checked
                // with IsDBNull before it is read.
                list.Add(new ConversationSummary(
                    r.GetInt64(0),
                    r.GetString(1),
                    r.GetString(2),
                    r.GetString(3),
                    DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    r.IsDBNull(5) ? null : r.GetString(5),
                    r.GetInt32(6) == 1,
                    r.IsDBNull(7) ? null : r.GetString(7),
                    r.GetInt32(8),
                    r.IsDBNull(9) ? null : r.GetInt64(9),
                    r.IsDBNull(10) ? null : r.GetString(10)));
            }
            return list;
        }
    }

    /// <summary>Replaces the cached messages for a conversation (upsert keyed by message id).</summary>
    public void SaveMessages(long conversationId, IEnumerable<ChatMessage> msgs)
    {
        lock (_lock)
        {
            // Every message is stored under the conversationId argument, whatever thread it came
            // from.
            using var tx = _conn.BeginTransaction();
            using var cmd = _conn.CreateCommand();
            cmd.Transaction = tx;
            // On a conflict, only Body, SentAt, Mine and HasPhoto change. ConversationId,
            // FromUserId and SenderDisplayName keep the values from the first insert. Example: a
            // cached body "hello" survives an incoming empty body, but an incoming "hi" replaces
            // it.
            cmd.CommandText = """
                INSERT INTO Messages(Id, ConversationId, FromUserId, SenderDisplayName, Body, SentAt, Mine, HasPhoto)
                VALUES($id, $conv, $from, $sender, $body, $sent, $mine, $photo)
                ON CONFLICT(Id) DO UPDATE SET
                    -- Never let an empty body clobber existing text: an E2E placeholder / self-echo (empty Body)
                    -- must not wipe already-decrypted plaintext we cached. Real edits carry a non-empty body.
                    Body = COALESCE(NULLIF(excluded.Body, ''), Body),
                    SentAt = excluded.SentAt, Mine = excluded.Mine, HasPhoto = excluded.HasPhoto;
                """;
            var pId = cmd.Parameters.Add("$id", SqliteType.Integer);
            var pConv = cmd.Parameters.Add("$conv", SqliteType.Integer);
            var pFrom = cmd.Parameters.Add("$from", SqliteType.Text);
            var pSender = cmd.Parameters.Add("$sender", SqliteType.Text);
            var pBody = cmd.Parameters.Add("$body", SqliteType.Text);
            var pSent = cmd.Parameters.Add("$sent", SqliteType.Text);
            var pMine = cmd.Parameters.Add("$mine", SqliteType.Integer);
            var pPhoto = cmd.Parameters.Add("$photo", SqliteType.Integer);

            foreach (var m in msgs)
            {
                pId.Value = m.Id;
                pConv.Value = conversationId;
                pFrom.Value = m.FromUserId;
                pSender.Value = m.SenderDisplayName;
                pBody.Value = m.Body;
                // Written in the same round-trip format as conversations, so LoadMessages can
                // parse it back with RoundtripKind.
                pSent.Value = m.SentAt.ToString("o");
                pMine.Value = m.Mine ? 1 : 0;
                pPhoto.Value = m.HasPhoto ? 1 : 0;
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
    }

    /// <summary>Returns the most recent cached messages for a conversation, oldest-first.</summary>
    public List<ChatMessage> LoadMessages(long conversationId, int take = 500)
    {
        lock (_lock)
        {
            var list = new List<ChatMessage>();
            using var cmd = _conn.CreateCommand();
            // Sorting newest-first with LIMIT picks the latest take messages. For example, with
            // 800 cached and take 500, the 500 newest are returned. SQLite treats a negative LIMIT
            // as no limit.
            cmd.CommandText = """
                SELECT Id, FromUserId, SenderDisplayName, Body, SentAt, Mine, HasPhoto
                FROM Messages
                WHERE ConversationId = $conv
                ORDER BY SentAt DESC
                LIMIT $take
                """;
            cmd.Parameters.AddWithValue("$conv", conversationId);
            cmd.Parameters.AddWithValue("$take", take);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new ChatMessage(
                    r.GetInt64(0),
                    r.GetString(1),
                    r.GetString(2),
                    r.GetString(3),
                    DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    r.GetInt32(5) == 1,
                    r.GetInt32(6) == 1));
            }
            // Flips the newest-first rows into oldest-first order for display, while still keeping
            // only the newest take rows.
            list.Reverse();
            return list;
        }
    }

    /// <summary>Inserts a single message (used to cache a just-sent or just-received message without reloading the whole thread).</summary>
    public void AppendMessage(long conversationId, ChatMessage m) => SaveMessages(conversationId, new[] { m });

    /// <summary>
    /// Closes the connection. The lock is not taken here, so later Save or Load calls run against a
    /// disposed connection.
    /// </summary>
    public void Dispose() => _conn.Dispose();
}
