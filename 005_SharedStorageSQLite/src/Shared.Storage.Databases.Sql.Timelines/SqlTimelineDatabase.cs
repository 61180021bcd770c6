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
            _database = databaseProvider.GetDatabase(timelineDatabaseProvider.ConnectionString);
            _provider = timelineDatabaseProvider;
            _documentDatabase = documentDatabase;
            _sequence = sequence;
        }

        public async Task CreateTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var changeLogKey = timeline.PublicChangeLog.Key;
                transaction.ExecuteNonQuery(_provider.CreateChangeLogSql(),
                    DbQueryParameter.Create("ChangeLogKey", changeLogKey),
                    DbQueryParameter.Create("State", null),
                    DbQueryParameter.Create("Timestamp", timeline.PublicChangeLog.Timestamp));
                transaction.ExecuteNonQuery(_provider.CreateChangeLogChangeTableSql(changeLogKey));
                transaction.ExecuteNonQuery(_provider.CreateChangeLogContentTableSql(changeLogKey));
                _documentDatabase.Create(transaction, TimelineDocumentDatabase.DocumentType,
                    new DocumentMetadata { Key = timeline.TimelineKey }, JsonConvert.SerializeObject(timeline));
                transaction.Commit();
            }
        }

        public async Task<Timeline> AddChangesAsync(Timeline timeline, ChangeLog changeLog, Change[] changes, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var lastChangeId = changes.Last().ChangeId;
                if (transaction.ExecuteNonQuery(_provider.UpdateChangeLogSql(),
                        DbQueryParameter.Create("ChangeLogKey", changeLog.Key),
                        DbQueryParameter.Create("State", lastChangeId.Format()),
                        DbQueryParameter.Create("Timestamp", changeLog.Timestamp + 1),
                        DbQueryParameter.Create("CurrentTimestamp", changeLog.Timestamp)) == 0)
                {
                    throw new DBConcurrencyException($"Change log {changeLog.Key} of timeline {timeline.TimelineKey} was changed.");
                }

                var contentId = _sequence.GetNextValue(transaction, "ChangeLogContent", 1);
                transaction.Insert(_provider.ContentTable(changeLog.Key),
                    new[] { new object[] { contentId, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(changes, ContentSerializerSettings)) } });
                transaction.ExecuteNonQuery(_provider.CreateChangeSql(changeLog.Key),
                    DbQueryParameter.Create("LastSequence", lastChangeId.Sequence),
                    DbQueryParameter.Create("ContentId", contentId));

                changeLog.Timestamp++;
                changeLog.CommitedRange = new ChangeIdRange(changeLog.CommitedRange?.From ?? changes.First().ChangeId, lastChangeId);
                changeLog.EntityId = Math.Max(changeLog.EntityId, changes.Max(c => c.EntityId));
                var metadata = _documentDatabase.Query(transaction, TimelineDocumentDatabase.DocumentType,
                    new DocumentQuery { Keys = new[] { timeline.TimelineKey } }).Single().Metadata;
                _documentDatabase.Update(transaction, TimelineDocumentDatabase.DocumentType, metadata, null, JsonConvert.SerializeObject(timeline));

                transaction.Commit();
                return timeline;
            }
        }

        public async Task<Change[]> GetChangesAsync(ChangeLog changeLog, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var changes = new List<Change>();
                foreach (var contentId in GetContentIds(connection, changeLog.Key, afterChangeId == null ? long.MinValue : afterChangeId.Sequence + 1))
                {
                    if (changes.Count >= maxChangeCount)
                    {
                        break;
                    }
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
                return changeIds
                    .SelectMany(id => GetContentIds(connection, changeLog.Key, id.Sequence).Take(1)
                        .SelectMany(contentId => GetContent(connection, changeLog.Key, contentId))
                        .Where(c => c.ChangeId == id))
                    .ToArray();
            }
        }

        private IEnumerable<long> GetContentIds(IDatabaseQueryable queryable, string changeLogKey, long fromLastSequence)
        {
            return queryable.Query(_provider.GetChangeRows(changeLogKey), r => (LastSequence: r.GetInt64(0), ContentId: r.GetInt64(1)),
                    DbQueryParameter.Create("FromLastSequence", fromLastSequence),
                    DbQueryParameter.Create("ToLastSequence", long.MaxValue))
                .OrderBy(r => r.LastSequence)
                .Select(r => r.ContentId);
        }

        private Change[] GetContent(IDatabaseQueryable queryable, string changeLogKey, long contentId)
        {
            var content = (byte[])queryable.ExecuteScalar(_provider.GetContentSql(changeLogKey), DbQueryParameter.Create("ContentId", contentId));
            return JsonConvert.DeserializeObject<Change[]>(Encoding.UTF8.GetString(content), ContentSerializerSettings);
        }
    }
}
