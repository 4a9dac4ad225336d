/*
 * Keeps a per-user message history in a SQLite file, along with a list of known missing id ranges
 * (gaps), and turns stored rows back into Message objects. The constructor opens or creates the
 * database and upgrades an older history table layout. It then prepares one reusable insert
 * command, loads the gaps table into Gaps and starts reading the highest stored id into
 * MaxMessageId. Each public method that touches the database first takes commandLock, so only one
 * command runs on the shared connection at a time. Writers keep MaxMessageId and Gaps in step with
 * the tables so later batches can tell where a new gap begins.
 */
using Microsoft.Data.Sqlite;
using Nito.AsyncEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Zenronor
{
    public class History
    {
        /// <summary>
        /// One connection, opened in the constructor and used by every command for the life of the
        /// object.
        /// </summary>
        private readonly SqliteConnection SqliteConnection;
        /// <summary>
        /// Built once and reused for every insert. Its parameter values and transaction are
        /// overwritten on each call, so it is shared mutable state that only a holder of
        /// commandLock may touch.
        /// </summary>
        private readonly SqliteCommand insertMessageCommand;
        private readonly User OwnUser;
        /// <summary>
        /// Used to turn the sender and receiver ids stored in rows back into objects. Every
        /// receiver id read from the database must be present here.
        /// </summary>
        private readonly Dictionary<int, ChatObject> ChatObjects;
        /// <summary>
        /// An async-aware lock, so its holder can await database calls while keeping other callers
        /// out.
        /// </summary>
        private readonly AsyncLock commandLock = new AsyncLock();

        /// <summary>
        /// Maps lower end of gap to upper end
        /// </summary>
        public SortedDictionary<long, long> Gaps { get; private set; } = new SortedDictionary<long, long>();
        /// <summary>
        /// Held as a Task so the constructor can start the query without blocking. Writers replace
        /// it with completed tasks that carry the new maximum.
        /// </summary>
        public Task<long> MaxMessageId { get; private set; }

        public History(string dataPath, User ownUser, Dictionary<int, ChatObject> chatObjects)
        {
            OwnUser = ownUser;
            ChatObjects = chatObjects;

            // Each user gets their own database file, inside a folder named after the user under
            // dataPath.
            var dbPath = dataPath + Path.DirectorySeparatorChar + OwnUser.Name + Path.DirectorySeparatorChar + "history.sqlite";
            // Checked before Open, because ReadWriteCreate creates a missing file, and the file
            // would exist from then on.
            var runDbCreate = !File.Exists(dbPath);

            SqliteConnection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadWriteCreate }.ConnectionString);
            SqliteConnection.Open();

            if (runDbCreate)
            {
                // Fresh databases get id as primary key straight away, so the migration below
                // finds "primary key" in the schema and is skipped.
                using (var command = new SqliteCommand("create table history (id long not null primary key, sender int, receiver int, authoring_timestamp long, timestamp long, text string)", SqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
                using (var command = new SqliteCommand("create table gaps (start_id bigint not null, end_id bigint not null)", SqliteConnection))
                {
                    command.ExecuteNonQuery();
                }
            }

            // migrate db schema from older versions
            using (var schemaCommand = new SqliteCommand("select sql from sqlite_master WHERE name='history'", SqliteConnection))
            {
                // SQLite keeps the original CREATE statement text. A history table made without a
                // primary key on id marks an older layout.
                string createHistoryTableSql = (string)schemaCommand.ExecuteScalar();
                if (!createHistoryTableSql.Contains("primary key"))
                {
                    // we need to migrate history table to include primary keys for id
                    try
                    {
                        // Older files may lack the gaps table. If it already exists, the
                        // SqliteException thrown here is swallowed and the migration carries on.
                        using (var command = new SqliteCommand("create table gaps (start_id bigint not null, end_id bigint not null)", SqliteConnection))
                        {
                            command.ExecuteNonQuery();
                        }
                    }
                    catch (SqliteException)
                    {
                        // gaps already exists
                    }

                    // Rename, create, index, copy and drop run in one transaction, so a failure
                    // part way leaves the old table untouched.
                    using (var transaction = SqliteConnection.BeginTransaction())
                    using (var renameCommand = new SqliteCommand("alter table history rename to old_history", SqliteConnection, transaction))
                    using (var createCommand = new SqliteCommand("create table history (id long not null primary key, sender int, receiver int, authoring_timestamp long, timestamp long, text string)", SqliteConnection, transaction))
                    using (var indexCommand = new SqliteCommand("create index timestamp on history (timestamp DESC)", SqliteConnection, transaction))
                    using (var migrateCommand = new SqliteCommand("insert or ignore into history (id, sender, receiver, authoring_timestamp, timestamp, text) select id, sender, receiver, authoring_timestamp, timestamp, text from old_history;", SqliteConnection, transaction))
                    using (var dropCommand = new SqliteCommand("drop table old_history", SqliteConnection, transaction))
                    {
                        renameCommand.ExecuteNonQuery();
                        createCommand.ExecuteNonQuery();
                        indexCommand.ExecuteNonQuery();
                        // Because id is now a primary key, "insert or ignore" keeps the first row
                        // copied for each id and drops later duplicates.
                        migrateCommand.ExecuteNonQuery();
                        dropCommand.ExecuteNonQuery();
                        transaction.Commit();
                    }
                }
            }

            // prepare commands
            insertMessageCommand = SqliteConnection.CreateCommand();
            insertMessageCommand.CommandText = "insert or ignore into history (id, sender, receiver, authoring_timestamp, timestamp, text) values (@id, @sender, @receiver, @authoring_timestamp, @timestamp, @text)";
            // These values only create the named parameters; UnlockedAddMessage sets the real ones
            // before each run.
            insertMessageCommand.Parameters.AddWithValue("@id", "");
            insertMessageCommand.Parameters.AddWithValue("@sender", "");
            insertMessageCommand.Parameters.AddWithValue("@receiver", "");
            insertMessageCommand.Parameters.AddWithValue("@timestamp", "");
            insertMessageCommand.Parameters.AddWithValue("@authoring_timestamp", "");
            insertMessageCommand.Parameters.AddWithValue("@text", new byte[] { });

            using (var fetchGapsCommand = SqliteConnection.CreateCommand())
            {
                fetchGapsCommand.CommandText = "select * from gaps;";

                using (var reader = fetchGapsCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long startId = (long)reader["start_id"];
                        long endId = (long)reader["end_id"];
                        // Fills the in-memory copy so Gaps matches the table from the start.
                        Gaps.Add(startId, endId);
                    }
                }
            }

            // Not awaited here. GetLastId takes commandLock itself, and callers await the task
            // when they need the value.
            MaxMessageId = GetLastId();
        }

        public async Task<IEnumerable<Message>> LoadMessagesBeforeId(ChatObject chatting, long minId, int count)
        {
            using (await commandLock.LockAsync())
            using (SqliteCommand fetchMessagesCommand = SqliteConnection.CreateCommand())
            {
                // Matches rows sent to this chat, plus rows this chat sent to the own user. count
                // is written into the SQL text as the row limit, while the other values go in as
                // parameters.
                fetchMessagesCommand.CommandText = $"select * from history where (receiver = @friend or (sender = @friend and receiver = @ownuser)) and id < @id order by id desc limit {count};";
                fetchMessagesCommand.Parameters.AddWithValue("@friend", chatting.Id);
                fetchMessagesCommand.Parameters.AddWithValue("@ownuser", OwnUser.Id);
                fetchMessagesCommand.Parameters.AddWithValue("@id", minId);

                using (var reader = await fetchMessagesCommand.ExecuteReaderAsync())
                {
                    List<Message> results = new List<Message>();
                    while (await reader.ReadAsync())
                    {
                        results.Add(ReadMessageFromReader(reader));
                    }

                    // Rows are read newest-first so the limit keeps the ones closest to minId,
                    // then reversed to oldest-first. Example: ids 1 to 10, minId 8 and count 3
                    // read 7, 6, 5 and return 5, 6, 7.
                    return results.Reverse<Message>();
                }
            }
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public async Task<Message> LoadSingleMessageById(long id)
        {
            using (await commandLock.LockAsync())
            using (SqliteCommand command = SqliteConnection.CreateCommand())
            {
                command.CommandText = "select * from history where id = @id limit 1;";
                command.Parameters.AddWithValue("@id", id);

                using (var reader = await command.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        return ReadMessageFromReader(reader);
                    }
                }
            }

            return null;
        }

        private Message ReadMessageFromReader(SqliteDataReader historyReader)
        {
            long id = historyReader.GetInt64(historyReader.GetOrdinal("id"));
            // SQLite hands integer columns back as Int64, so the value is unboxed as long before
            // it is narrowed to int.
            int senderId = (int)(long)historyReader["sender"];
            int receiverId = (int)(long)historyReader["receiver"];

            // A missing or non-integer timestamp becomes 0, and a missing authoring timestamp
            // falls back to the timestamp.
            long timestamp = historyReader["timestamp"] as long? ?? 0;
            long authoringTimestamp = historyReader["authoring_timestamp"] as long? ?? timestamp;

            byte[] text = historyReader.GetFieldValue<byte[]>(historyReader.GetOrdinal("text"));

            // An unknown sender id becomes a placeholder user with id -1. A known sender must
            // actually be a User, or the cast throws. The receiver is looked up by indexer, which
            // throws KeyNotFoundException for an unknown id.
            return new Message(id, ChatObjects.TryGetValue(senderId, out ChatObject sender) ? (User)sender : new User(-1, "<unknown>", new byte[] { }), ChatObjects[receiverId], authoringTimestamp, timestamp, text);
        }

        /// <summary>
        /// Stores a batch in one transaction and advances MaxMessageId. When withGap is set, it
        /// also records the range between the old maximum and the batch as a gap.
        /// </summary>
        public async Task AddMessages(IEnumerable<Message> messages, bool withGap)
        {
            // An empty batch returns at once, without taking the lock or opening a transaction.
            if (messages.FirstOrDefault() != null)
            {
                using (await commandLock.LockAsync())
                using (var transaction = SqliteConnection.BeginTransaction())
                {
                    // For each chat object seen as sender or receiver, tracks the smallest id it
                    // has in this batch.
                    Dictionary<ChatObject, long> lastIds = new Dictionary<ChatObject, long>();
                    var end = await MaxMessageId;
                    long max = end;
                    foreach (var message in messages)
                    {
                        await UnlockedAddMessage(message, transaction);

                        if (message.MessageId > max)
                            max = message.MessageId;

                        if (!lastIds.ContainsKey(message.Receiver) || lastIds[message.Receiver] > message.MessageId)
                            lastIds[message.Receiver] = message.MessageId;

                        if (!lastIds.ContainsKey(message.Sender) || lastIds[message.Sender] > message.MessageId)
                            lastIds[message.Sender] = message.MessageId;
                    }

                    // The largest of those per-chat minima. Every chat in the batch has messages
                    // from here up, so a gap recorded below it stops short of ids the batch covers
                    // for every chat. Example: receiver minima 150 and 140 and sender minimum 145
                    // give 150.
                    long longestGapStart = lastIds.Max(_kv => _kv.Value);

                    // Works down from the gap with the highest start, dropping each one, from both
                    // the table and Gaps, whose end lies above the stored maximum read before the
                    // batch.
                    while (Gaps.LastOrDefault().Value > end)
                    {
                        using (var commandDeleteGap = SqliteConnection.CreateCommand())
                        {
                            commandDeleteGap.CommandText = "delete from gaps where start_id = @start_id";
                            commandDeleteGap.Parameters.AddWithValue("@start_id", Gaps.LastOrDefault().Key);
                            commandDeleteGap.Transaction = transaction;
                            await commandDeleteGap.ExecuteNonQueryAsync();
                        }
                        Gaps.Remove(Gaps.LastOrDefault().Key);
                    }

                    // Example: a stored maximum of 100 and longestGapStart 150 record the gap 101
                    // to 149, both ends inclusive. No gap is added when the batch starts right
                    // after the stored maximum.
                    if (withGap && end < longestGapStart - 1)
                    {
                        using (var commandInsertGap = SqliteConnection.CreateCommand())
                        {
                            commandInsertGap.CommandText = "insert into gaps (start_id, end_id) values (@start_id, @end_id)";
                            commandInsertGap.Parameters.AddWithValue("@start_id", end + 1);
                            commandInsertGap.Parameters.AddWithValue("@end_id", longestGapStart - 1);
                            commandInsertGap.Transaction = transaction;
                            await commandInsertGap.ExecuteNonQueryAsync();
                        }
                        Gaps.Add(end + 1, longestGapStart - 1);
                    }

                    transaction.Commit();

                    // Set only after Commit, so a failed batch leaves the old maximum in place.
                    MaxMessageId = Task.FromResult(max);
                }
            }
        }

        public async Task FillMessageGap(IEnumerable<Message> messages, long gapStartId)
        {
            // Does nothing unless a gap with exactly this start is known.
            if (Gaps.ContainsKey(gapStartId))
            {
                using (await commandLock.LockAsync())
                using (var transaction = SqliteConnection.BeginTransaction())
                {
                    foreach (var message in messages)
                    {
                        await UnlockedAddMessage(message, transaction);
                    }

                    // Min throws on an empty sequence, so messages must hold at least one entry.
                    long min = messages.Min(message => message.MessageId);

                    using (var command = SqliteConnection.CreateCommand())
                    {
                        command.CommandText = "update gaps set end_id = @end_id WHERE start_id = @start_id";
                        command.Parameters.AddWithValue("@start_id", gapStartId);
                        command.Parameters.AddWithValue("@end_id", min - 1);
                        command.Transaction = transaction;
                        await command.ExecuteNonQueryAsync();
                    }

                    transaction.Commit();

                    // The gap shrinks from the top down to just below the lowest id received.
                    // Example: gap 101 to 149 filled with ids 130 to 149 becomes 101 to 129.
                    Gaps[gapStartId] = min - 1;
                }
            }
        }

        public async Task<bool> AddMessage(Message message)
        {
            using (await commandLock.LockAsync())
            {
                // Runs without a transaction. "insert or ignore" reports 0 affected rows when the
                // id is already stored.
                var affectedRows = await UnlockedAddMessage(message);

                if (message.MessageId > await MaxMessageId)
                {
                    MaxMessageId = Task.FromResult(message.MessageId);
                }

                // False means a row with this id already existed and nothing was written.
                return affectedRows > 0;
            }
        }

        /// <summary>
        /// Adds a message to the history - USE LOCK
        /// </summary>
        private Task<int> UnlockedAddMessage(Message message, SqliteTransaction transaction = null)
        {
            // The caller must hold commandLock, because this overwrites the parameters of the
            // shared insert command.
            insertMessageCommand.Parameters["@id"].Value = message.MessageId;
            insertMessageCommand.Parameters["@sender"].Value = message.Sender.Id;
            insertMessageCommand.Parameters["@receiver"].Value = message.Receiver.Id;
            // Both timestamps are stored as Unix milliseconds; ReadMessageFromReader reads them
            // back as plain longs.
            insertMessageCommand.Parameters["@authoring_timestamp"].Value = message.AuthoringTimestamp.ToUnixTimeMilliseconds();
            insertMessageCommand.Parameters["@timestamp"].Value = message.Timestamp.ToUnixTimeMilliseconds();
            insertMessageCommand.Parameters["@text"].Value = message.MessageContent;
            // Set on every call, so a transaction left over from an earlier batch is cleared for
            // standalone inserts, which pass null.
            insertMessageCommand.Transaction = transaction;

            // The task is returned without awaiting it. Callers await it while still holding the
            // lock, before the command can be reused.
            return insertMessageCommand.ExecuteNonQueryAsync();
        }

        public async Task UpdateMessage(Message message)
        {
            using (await commandLock.LockAsync())
            using (var command = SqliteConnection.CreateCommand())
            {
                // Only the text is replaced; sender, receiver and timestamps stay as stored.
                command.CommandText = "UPDATE history SET text = @text WHERE id = @id";
                command.Parameters.AddWithValue("@id", message.MessageId);
                command.Parameters.AddWithValue("@text", message.MessageContent);
                await command.ExecuteNonQueryAsync();
            }
        }

        public async Task<bool> UpdateMessageId(long oldId, long newId, long timestamp)
        {
            using (await commandLock.LockAsync())
            using (var commandNewId = SqliteConnection.CreateCommand())
            {
                // MaxMessageId is raised under the lock that AddMessages holds while it reads and
                // publishes it, before the rename runs, whether or not the rename takes effect.
                var end = await MaxMessageId;

                if (newId > end)
                {
                    MaxMessageId = Task.FromResult(newId);
                }

                // "update or ignore" skips the change when newId already belongs to another row,
                // as well as when no row has oldId. In both cases it reports 0 rows.
                commandNewId.CommandText = "update or ignore history SET id = @newid, timestamp = @timestamp where id = @oldid";
                commandNewId.Parameters.AddWithValue("@newid", newId);
                commandNewId.Parameters.AddWithValue("@oldid", oldId);
                commandNewId.Parameters.AddWithValue("@timestamp", timestamp);

                if (await commandNewId.ExecuteNonQueryAsync() > 0)
                {
                    return true;
                }
                else
                {
                    // When the rename did not happen, any row still under oldId is removed, so the
                    // message is left only under newId, if that row exists.
                    using (var command = SqliteConnection.CreateCommand())
                    {
                        command.CommandText = "delete from history where id = @oldid";
                        command.Parameters.AddWithValue("@oldid", oldId);
                        await command.ExecuteNonQueryAsync();
                    }

                    return false;
                }
            }
        }

        public async Task InsertMessageGap(long minId, long maxId)
        {
            using (await commandLock.LockAsync())
            using (var command = SqliteConnection.CreateCommand())
            {
                command.CommandText = "insert into gaps (start_id, end_id) values (@minId, @maxId)";
                command.Parameters.AddWithValue("@minId", minId);
                command.Parameters.AddWithValue("@maxId", maxId);
                await command.ExecuteNonQueryAsync();
                // The indexer adds the gap, or replaces the end of one that already starts at
                // minId.
                Gaps[minId] = maxId;
            }
        }

        public async Task DeleteMessageGap(long minId)
        {
            using (await commandLock.LockAsync())
            using (var command = SqliteConnection.CreateCommand())
            {
                // Removed from memory first; the delete below drops every table row with this
                // start.
                Gaps.Remove(minId);

                command.CommandText = "delete from gaps where start_id = @start_id";
                command.Parameters.AddWithValue("@start_id", minId);
                await command.ExecuteNonQueryAsync();
            }
        }

        private async Task<long> GetLastId()
        {
            using (await commandLock.LockAsync())
            using (SqliteCommand fetchLastChatMessageIdCommand = SqliteConnection.CreateCommand())
            {
                fetchLastChatMessageIdCommand.CommandText = "select max(id) from history;";
                // max(id) on an empty table yields NULL, which is not a long, so the result is 0.
                return (await fetchLastChatMessageIdCommand.ExecuteScalarAsync()) as long? ?? 0;
            }
        }

        public async Task<int> GetMinId()
        {
            using (await commandLock.LockAsync())
            using (SqliteCommand fetchFirstChatMessageIdCommand = SqliteConnection.CreateCommand())
            {
                fetchFirstChatMessageIdCommand.CommandText = "select min(id) from history;";
                try
                {
                    // Clamped so the result is never above 0. Example: a minimum of -5 returns -5,
                    // and a minimum of 42 returns 0.
                    return Math.Min(0, Convert.ToInt32((await fetchFirstChatMessageIdCommand.ExecuteScalarAsync()) as long? ?? 0));
                }
                catch
                {
                    // A minimum outside the int range makes Convert.ToInt32 throw, and 0 is
                    // returned instead.
                    return 0;
                }
            }
        }

        public async Task<Dictionary<ChatObject, IEnumerable<Message>>> FetchAllChatLogs(IEnumerable<ChatObject> chatObjects, int limit)
        {
            Dictionary<ChatObject, IEnumerable<Message>> logs = new Dictionary<ChatObject, IEnumerable<Message>>();

            using (await commandLock.LockAsync())
            using (SqliteCommand fetchMessagesCommand = SqliteConnection.CreateCommand())
            {
                // "special" case for multicast (-1) - we want all messages, not
                // just the sent ones to avoid losing our chunks...
                fetchMessagesCommand.CommandText = "select * from history where receiver = @friend or (sender = @friend and receiver >= 0) order by timestamp desc limit @limit;";
                // The empty value only creates the parameter; it is set again for each chat in the
                // loop, and the same command is reused.
                fetchMessagesCommand.Parameters.AddWithValue("@friend", "");
                fetchMessagesCommand.Parameters.AddWithValue("@limit", limit);

                foreach (var chatObject in chatObjects)
                {
                    // The own user's chat is left out of the result.
                    if (chatObject == OwnUser)
                        continue;

                    List<Message> results = new List<Message>();
                    fetchMessagesCommand.Parameters["@friend"].Value = chatObject.Id;
                    // Rows come back newest-first by timestamp, at most limit per chat, and are
                    // kept in that order.
                    using (var reader = await fetchMessagesCommand.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            results.Add(ReadMessageFromReader(reader));
                        }
                    }
                    logs[chatObject] = results;
                }
            }

            return logs;
        }
    }
}
