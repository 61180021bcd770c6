/*
 * Stores timelines in SQL. Each timeline is a JSON document in the document database, and each of
 * its change logs has a record plus a change table and a content table. Changes are appended in
 * batches: each batch is serialized as one JSON blob in the content table and indexed in the
 * change table by its last sequence. The change log record holds the last committed id and a
 * timestamp used for optimistic concurrency. Every mutation goes through UpdateTimelineAsync,
 * which does the change log work, rewrites the timeline document and commits, all in one
 * transaction. Switching between master and replica moves changes between the public log and a
 * private one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sequences;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public class SqlTimelineDatabase : ITimelineDatabase
    {
        /// <summary>
        /// Shared by writing and reading so that EntityValues round-trip through
        /// EntityValuesConverter and date strings parse as DateTimeOffset, which keeps their
        /// offsets.
        /// </summary>
        private static readonly JsonSerializerSettings ContentSerializerSettings = new JsonSerializerSettings
        {
            Converters = { new EntityValuesConverter() },
            DateParseHandling = DateParseHandling.DateTimeOffset
        };

        private readonly ISqlDatabase _database;
        private readonly ISqlTimelineDatabaseProvider _provider;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ISqlSequence _sequence;

        public SqlTimelineDatabase(IGlobalAppSettingsSnapshot appSettingsSnapshot, ISqlDatabaseProvider databaseProvider,
            ISqlTimelineDatabaseProvider timelineDatabaseProvider, SqlDocumentDatabase documentDatabase, ChangeLogCache changeLogCache,
            ISqlSequence sequence)
        {
            // One database handle, built from the timeline provider's connection string, serves
            // every connection and transaction opened by this class.
            _database = databaseProvider.GetDatabase(timelineDatabaseProvider.ConnectionString);
            _provider = timelineDatabaseProvider;
            _documentDatabase = documentDatabase;
            _sequence = sequence;
        }

        public async Task CreateTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            // The change log record, its two tables and the timeline document are all written in
            // one transaction, and Commit is the last step, so an exception before it leaves
            // nothing committed.
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                CreateChangeLog(transaction, timeline.PublicChangeLog);
                // The document key is the timeline key, which UpdateTimelineAsync later uses to
                // find this same document.
                _documentDatabase.Create(transaction, TimelineDocumentDatabase.DocumentType,
                    new DocumentMetadata { Key = timeline.TimelineKey }, JsonConvert.SerializeObject(timeline));
                transaction.Commit();
            }
        }

        public Task<Timeline> AddChangesAsync(Timeline timeline, ChangeLog changeLog, Change[] changes, CancellationToken cancellationToken)
        {
            return UpdateTimelineAsync(timeline, transaction => AppendChanges(transaction, timeline, changeLog, changes), cancellationToken);
        }

        public Task<Timeline> UpdateChangesAsync(Timeline timeline, Change[] publicChanges, Change[] privateChanges, CancellationToken cancellationToken)
        {
            return UpdateTimelineAsync(timeline, transaction =>
            {
                // An empty public batch is skipped because AppendChanges needs at least one change
                // to take the last id from.
                if (publicChanges.Length > 0)
                {
                    AppendChanges(transaction, timeline, timeline.PublicChangeLog, publicChanges);
                }
                // When a private log exists, privateChanges replaces its whole content; an empty
                // array clears the log.
                if (timeline.PrivateChangeLog != null)
                {
                    ReplaceChanges(transaction, timeline, timeline.PrivateChangeLog, privateChanges);
                }
            }, cancellationToken);
        }

        public async Task<Timeline> ChangeToReplicaAsync(Timeline timeline, ChangeLog privateChangeLog, CancellationToken cancellationToken)
        {
            // All public changes are read over a separate connection before the transaction opens;
            // int.MaxValue removes the count limit.
            var publicChanges = await GetChangesAsync(timeline.PublicChangeLog, null, int.MaxValue, cancellationToken).ConfigureAwait(false);
            return await UpdateTimelineAsync(timeline, transaction =>
            {
                // Inside the transaction, the private log and its tables are created and the
                // public changes are copied into it. The public log is then emptied, and the
                // timeline document saved afterwards records the new private log.
                CreateChangeLog(transaction, privateChangeLog);
                timeline.PrivateChangeLog = privateChangeLog;
                if (publicChanges.Length > 0)
                {
                    AppendChanges(transaction, timeline, privateChangeLog, publicChanges);
                }
                ReplaceChanges(transaction, timeline, timeline.PublicChangeLog, new Change[0]);
            }, cancellationToken).ConfigureAwait(false);
        }

        public Task<Timeline> ChangeToMasterAsync(Timeline timeline, Change[] privateChanges, CancellationToken cancellationToken)
        {
            return UpdateTimelineAsync(timeline, transaction =>
            {
                // Pending private changes are moved into the public log before the private log
                // goes away.
                if (privateChanges.Length > 0)
                {
                    AppendChanges(transaction, timeline, timeline.PublicChangeLog, privateChanges);
                }
                // This also runs the timestamp check on the private log, so the switch throws
                // DBConcurrencyException if another writer changed that log.
                UpdateChangeLog(transaction, timeline, timeline.PrivateChangeLog, null);
                // Both tables of the private log are dropped inside the same transaction as the
                // rest of the switch.
                transaction.ExecuteNonQuery(_provider.DeleteTableSql(_provider.GetChangeLogChangeTableName(timeline.PrivateChangeLog.Key)));
                transaction.ExecuteNonQuery(_provider.DeleteTableSql(_provider.GetChangeLogContentTableName(timeline.PrivateChangeLog.Key)));
                timeline.PrivateChangeLog = null;
            }, cancellationToken);
        }

        public async Task<Change[]> GetChangesAsync(ChangeLog changeLog, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var changes = new List<Change>();
                // Change rows pair each batch's last sequence with its content id, so a lower
                // bound of afterChangeId + 1 finds every batch that still holds a newer change.
                // With no afterChangeId, every batch is read.
                foreach (var contentId in GetContentIds(connection, changeLog.Key, afterChangeId == null ? long.MinValue : afterChangeId.Sequence + 1))
                {
                    // The limit is checked once per batch, so the list can hold up to one extra
                    // batch; Take trims it at the end.
                    if (changes.Count >= maxChangeCount)
                    {
                        break;
                    }
                    // Example: batches end at 5 and 9, and the second holds 6 to 9. With
                    // afterChangeId 6, only the second batch is selected, and this filter drops 6,
                    // leaving 7, 8 and 9.
                    changes.AddRange(GetContent(connection, changeLog.Key, contentId)
                        .Where(c => afterChangeId == null || c.ChangeId.Sequence > afterChangeId.Sequence));
                }
                return changes.Take(maxChangeCount).ToArray();
            }
        }

        public async Task<Change[]> GetChangesAsync(ChangeLog changeLog, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // For each id, the first batch with a last sequence at or above that id's sequence
                // is the only one searched, and only the change equal to the id is kept. Results
                // follow the order of changeIds, and an id that is not found adds nothing.
                return changeIds
                    .SelectMany(id => GetContentIds(connection, changeLog.Key, id.Sequence).Take(1)
                        .SelectMany(contentId => GetContent(connection, changeLog.Key, contentId))
                        .Where(c => c.ChangeId == id))
                    .ToArray();
            }
        }

        /// <summary>
        /// Shared shape of every timeline mutation: run the change log work, rewrite the timeline
        /// document under its current metadata, and commit, all in one transaction. The timeline
        /// object is changed in place and returned.
        /// </summary>
        private async Task<Timeline> UpdateTimelineAsync(Timeline timeline, Action<IDatabaseTransaction> update, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                update(transaction);
                // Single throws if the timeline document is missing or appears more than once,
                // which aborts the whole transaction.
                var metadata = _documentDatabase.Query(transaction, TimelineDocumentDatabase.DocumentType,
                    new DocumentQuery { Keys = new[] { timeline.TimelineKey } }).Single().Metadata;
                // The serialized timeline already carries the change log state that update just
                // set, such as ranges, timestamps and the private log.
                _documentDatabase.Update(transaction, TimelineDocumentDatabase.DocumentType, metadata, null, JsonConvert.SerializeObject(timeline));
                transaction.Commit();
                return timeline;
            }
        }

        private void CreateChangeLog(IDatabaseQueryable queryable, ChangeLog changeLog)
        {
            // State is the formatted last committed change id, or null for a log with no committed
            // range.
            queryable.ExecuteNonQuery(_provider.CreateChangeLogSql(),
                DbQueryParameter.Create("ChangeLogKey", changeLog.Key),
                DbQueryParameter.Create("State", changeLog.CommitedRange?.To?.Format()),
                DbQueryParameter.Create("Timestamp", changeLog.Timestamp));
            queryable.ExecuteNonQuery(_provider.CreateChangeLogChangeTableSql(changeLog.Key));
            queryable.ExecuteNonQuery(_provider.CreateChangeLogContentTableSql(changeLog.Key));
        }

        /// <summary>
        /// The statement receives the in-memory timestamp as CurrentTimestamp and that value plus
        /// one as Timestamp. Zero affected rows is treated as a concurrent change and throws, which
        /// aborts the enclosing transaction.
        /// </summary>
        private void UpdateChangeLog(IDatabaseQueryable queryable, Timeline timeline, ChangeLog changeLog, RandomSequence lastChangeId)
        {
            if (queryable.ExecuteNonQuery(_provider.UpdateChangeLogSql(),
                    DbQueryParameter.Create("ChangeLogKey", changeLog.Key),
                    DbQueryParameter.Create("State", lastChangeId?.Format()),
                    DbQueryParameter.Create("Timestamp", changeLog.Timestamp + 1),
                    DbQueryParameter.Create("CurrentTimestamp", changeLog.Timestamp)) == 0)
            {
                throw new DBConcurrencyException($"Change log {changeLog.Key} of timeline {timeline.TimelineKey} was changed.");
            }
            // The in-memory timestamp advances only after the write succeeded, matching the value
            // just written. Example: 7 is sent with 8, and then Timestamp becomes 8.
            changeLog.Timestamp++;
        }

        private void AppendChanges(IDatabaseQueryable queryable, Timeline timeline, ChangeLog changeLog, Change[] changes)
        {
            // changes must not be empty: Last, First and Max all throw on an empty array, which is
            // why every caller checks Length first.
            var lastChangeId = changes.Last().ChangeId;
            UpdateChangeLog(queryable, timeline, changeLog, lastChangeId);

            // A new content id is taken from the ChangeLogContent sequence through the same
            // queryable, so it belongs to the same transaction.
            var contentId = _sequence.GetNextValue(queryable, "ChangeLogContent", 1);
            // The whole batch is stored as one UTF-8 JSON blob under that content id.
            queryable.Insert(_provider.ContentTable(changeLog.Key),
                new[] { new object[] { contentId, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(changes, ContentSerializerSettings)) } });
            // The change row links the batch's last sequence to its content id, and the read
            // methods use it to locate the batch.
            queryable.ExecuteNonQuery(_provider.CreateChangeSql(changeLog.Key),
                DbQueryParameter.Create("LastSequence", lastChangeId.Sequence),
                DbQueryParameter.Create("ContentId", contentId));

            // The committed range keeps its start and moves its end to this batch's last id; after
            // a reset, when the range is null, the batch's first id becomes the start.
            changeLog.CommitedRange = new ChangeIdRange(changeLog.CommitedRange?.From ?? changes.First().ChangeId, lastChangeId);
            // EntityId keeps the highest entity id seen in this log across all batches.
            changeLog.EntityId = Math.Max(changeLog.EntityId, changes.Max(c => c.EntityId));
        }

        private void ReplaceChanges(IDatabaseQueryable queryable, Timeline timeline, ChangeLog changeLog, Change[] changes)
        {
            // Deleting the rows and resetting the range first lets AppendChanges start a fresh
            // range from the new batch.
            queryable.ExecuteNonQuery(_provider.DeleteAllChangesSql(changeLog.Key));
            queryable.ExecuteNonQuery(_provider.DeleteAllContentSql(changeLog.Key));
            changeLog.CommitedRange = null;
            if (changes.Length > 0)
            {
                AppendChanges(queryable, timeline, changeLog, changes);
            }
            else
            {
                // With nothing to append, the log is still given a null state and a bumped
                // timestamp, so the concurrency check runs anyway.
                UpdateChangeLog(queryable, timeline, changeLog, null);
            }
        }

        private IEnumerable<long> GetContentIds(IDatabaseQueryable queryable, string changeLogKey, long fromLastSequence)
        {
            // Rows are read in full and then sorted in memory by last sequence; only content ids
            // are returned, with no upper bound on the sequence.
            return queryable.Query(_provider.GetChangeRows(changeLogKey), r => (LastSequence: r.GetInt64(0), ContentId: r.GetInt64(1)),
                    DbQueryParameter.Create("FromLastSequence", fromLastSequence),
                    DbQueryParameter.Create("ToLastSequence", long.MaxValue))
                .OrderBy(r => r.LastSequence)
                .Select(r => r.ContentId);
        }

        private Change[] GetContent(IDatabaseQueryable queryable, string changeLogKey, long contentId)
        {
            // The content column is cast straight to a byte array and decoded as UTF-8 JSON, using
            // the same settings as on write.
            var content = (byte[])queryable.ExecuteScalar(_provider.GetContentSql(changeLogKey), DbQueryParameter.Create("ContentId", contentId));
            return JsonConvert.DeserializeObject<Change[]>(Encoding.UTF8.GetString(content), ContentSerializerSettings);
        }
    }
}
