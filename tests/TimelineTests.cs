/*
 * Tests of local timeline storage through ITimelineService and ITimelineDatabase on a fresh
 * DataFolder. They check that changes, values and the entity key index read back after a restart,
 * that a write expecting the wrong last change id is refused with DBConcurrencyException and
 * leaves nothing behind, and that TimelineLockService serializes writers per timeline key and
 * times out. Values turns tuples into EntityValues, and CreateApplicationsTimeline creates an
 * application-schema timeline under a fresh GUID key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Storage;
using Shared.Storage.SQLite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace ManicTimeTests
{
    public class TimelineTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        private static EntityValues Values(params (string Key, object Value)[] values)
        {
            return EntityValues.CreateNonNullValues(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)).ToArray());
        }

        /// <summary>
        /// A new GUID key per call keeps timelines distinct; the call blocks on Result.
        /// </summary>
        private static string CreateApplicationsTimeline(ITimelineService service)
        {
            return service.CreateTimelineAsync(new CreateTimeline
            {
                Name = "Applications", Type = ChangeLogSchemas.Application.Type, Key = Guid.NewGuid().ToString()
            }, None).Result;
        }

        [Fact]
        public void TimelineChangesAndIndexReadBackAfterReopening()
        {
            using (var folder = new DataFolder())
            {
                var service = folder.Container.Resolve<ITimelineService>();
                var timelineKey = CreateApplicationsTimeline(service);
                // Group 2 carries a byte array icon so the binary round trip can be checked after
                // the restart; activity 3 refers to group 2 through groupId.
                var groupChange = Change.CreateNew(RandomSequence.CreateNew(), EntityTypes.Group, 2,
                    Values(("key", "app/word"), ("name", "Word"), ("icon16", new byte[] { 1, 2, 3 })));
                var activityChange = Change.CreateNew(groupChange.ChangeId.Next(), EntityTypes.Activity, 3, Values(("name", "Report.docx"), ("groupId", 2)));
                // The update's old values are the activity's new values, and its id follows the
                // activity's, so the chain is group, activity, update.
                var updateChange = new Change(activityChange.ChangeId.Next(), ChangeType.Update, EntityTypes.Activity, 3,
                    activityChange.NewValues, Values(("name", "Final.docx"), ("groupId", 2)), DateTime.UtcNow);
                service.AddChangesAsync(timelineKey, null, new[] { groupChange, activityChange }, null, None).Wait();
                // The second batch expects the activity's id, the last id written by the first
                // batch.
                service.AddChangesAsync(timelineKey, activityChange.ChangeId, new[] { updateChange }, null, None).Wait();

                // Restart rebuilds the container so everything below is read back from storage,
                // not from memory.
                folder.Restart();
                service = folder.Container.Resolve<ITimelineService>();

                var timeline = service.GetTimelineAsync(timelineKey, None).Result;
                Assert.Equal("Applications", timeline.GetDisplayName());
                Assert.Same(ChangeLogSchemas.Application, timeline.Schema);
                Assert.Equal(updateChange.ChangeId, timeline.GetLastChangeId());
                Assert.Equal(3, timeline.PublicChangeLog.EntityId);
                // No server settings exist, so the timeline stays a master without a private log.
                Assert.Null(timeline.PrivateChangeLog);
                Assert.Equal(new[] { timelineKey }, service.GetAllLocalTimelinesAsync(None).Result.Select(t => t.TimelineKey));

                var changes = service.GetNewPublicChangesAsync(timelineKey, null, 100, None).Result.Changes;
                Assert.Equal(new[] { groupChange.ChangeId, activityChange.ChangeId, updateChange.ChangeId }, changes.Select(c => c.ChangeId));
                Assert.Equal(new byte[] { 1, 2, 3 }, changes[0].NewValues.GetValue<byte[]>("icon16"));
                Assert.Equal(ChangeType.Update, changes[2].ChangeType);
                Assert.Equal("Report.docx", changes[2].OldValues.GetValue<string>("name"));
                Assert.Equal(2, changes[2].NewValues.GetValue<int>("groupId"));
                // Starting after the group change with a count of 1 returns only the activity.
                Assert.Equal(new[] { activityChange.ChangeId },
                    service.GetNewPublicChangesAsync(timelineKey, groupChange.ChangeId, 1, None).Result.Changes.Select(c => c.ChangeId));
                Assert.Equal(new[] { activityChange.ChangeId },
                    service.GetChangesAsync(timelineKey, new[] { activityChange.ChangeId, activityChange.ChangeId.Next() }, None).Result.Changes.Select(c => c.ChangeId));

                Assert.Equal(2, service.GetEntityIdByEntityKeyAsync(timelineKey, EntityTypes.Group, "app/word", None).Result);
                Assert.Null(service.GetEntityIdByEntityKeyAsync(timelineKey, EntityTypes.Group, "app/excel", None).Result);

                // Opens the core database directly; after the two AddChangesAsync calls the change
                // log row's Timestamp reads 2.
                var database = folder.Container.Resolve<SQLiteDatabaseProvider>().GetDatabase(SQLiteHelper.CreateConnectionString(folder.CorePath));
                using (var connection = database.OpenConnectionAsync(None).Result)
                {
                    Assert.Equal(2L, connection.ExecuteScalar("select Timestamp from ChangeLog where ChangeLogKey = @Key",
                        Shared.Storage.Databases.DbQueryParameter.Create("Key", timeline.PublicChangeLog.Key)));
                }
            }
        }

        [Fact]
        public void ChangesAfterAnotherLastChangeAreRefusedAndNothingIsWritten()
        {
            using (var folder = new DataFolder())
            {
                var service = folder.Container.Resolve<ITimelineService>();
                var timelineKey = CreateApplicationsTimeline(service);
                var first = Change.CreateNew(RandomSequence.CreateNew(), EntityTypes.Group, 2, Values(("key", "a")));
                service.AddChangesAsync(timelineKey, null, new[] { first }, null, None).Wait();

                // The timeline already ends at the first change, so a write expecting a null last
                // id is refused.
                var stale = Change.CreateNew(RandomSequence.CreateNew(), EntityTypes.Group, 3, Values(("key", "b")));
                var refused = Assert.Throws<AggregateException>(() => service.AddChangesAsync(timelineKey, null, new[] { stale }, null, None).Wait());
                Assert.IsType<DBConcurrencyException>(refused.InnerException);
                Assert.IsType<TimelineNotFoundException>(Assert.Throws<AggregateException>(
                    () => service.AddChangesAsync("missing", null, new[] { stale }, null, None).Wait()).InnerException);

                var database = folder.Container.Resolve<ITimelineDatabase>();
                // Two separately loaded copies of the timeline show the check runs against stored
                // state: the write through the first copy moves the last id, and the same write
                // through the stale second copy fails although its change ids chain correctly.
                var loadedTwice = new[] { service.GetTimelineAsync(timelineKey, None).Result, service.GetTimelineAsync(timelineKey, None).Result };
                var second = Change.CreateNew(first.ChangeId.Next(), EntityTypes.Group, 3, Values(("key", "c")));
                database.AddChangesAsync(loadedTwice[0], loadedTwice[0].PublicChangeLog, new[] { second }, None).Wait();
                Assert.IsType<DBConcurrencyException>(Assert.Throws<AggregateException>(() => database.AddChangesAsync(
                    loadedTwice[1], loadedTwice[1].PublicChangeLog, new[] { second.ChangeId.Next() }.Select(id => Change.CreateNew(id, EntityTypes.Group, 4, Values(("key", "d")))).ToArray(), None).Wait()).InnerException);

                // Only the accepted changes are stored, and the refused key "b" never reaches the
                // index.
                Assert.Equal(new[] { first.ChangeId, second.ChangeId },
                    service.GetNewPublicChangesAsync(timelineKey, null, 100, None).Result.Changes.Select(c => c.ChangeId));
                Assert.Null(service.GetEntityIdByEntityKeyAsync(timelineKey, EntityTypes.Group, "b", None).Result);
                Assert.Equal(second.ChangeId, service.GetTimelineAsync(timelineKey, None).Result.GetLastChangeId());
            }
        }

        [Fact]
        public async Task TimelineLockSerializesWritersAndTimesOut()
        {
            using (var folder = new DataFolder())
            {
                var service = folder.Container.Resolve<ITimelineService>();
                var locks = folder.Container.Resolve<TimelineLockService>();
                var timelineKey = CreateApplicationsTimeline(service);

                // Each writer holds the timeline lock while it reads the last id and appends after
                // it (or starts a new random sequence when there is none), so no two writers can
                // chain on the same last id and be refused as above.
                async Task WriteAsync(int entityId)
                {
                    using (await locks.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(30), None))
                    {
                        var last = (await service.GetTimelineAsync(timelineKey, None)).GetLastChangeId();
                        var change = Change.CreateNew(last?.Next() ?? RandomSequence.CreateNew(), EntityTypes.Folder, entityId, Values(("key", "f" + entityId)));
                        await service.AddChangesAsync(timelineKey, last, new[] { change }, null, None);
                    }
                }
                // Eight concurrent writers must all succeed, leaving exactly 8 changes.
                await Task.WhenAll(Enumerable.Range(1, 8).Select(i => Task.Run(() => WriteAsync(i))));
                Assert.Equal(8, service.GetNewPublicChangesAsync(timelineKey, null, 100, None).Result.Changes.Length);

                // While the lock is held, another request for the same key times out after 50 ms,
                // a different key still locks at once, and after release the same key locks again.
                using (await locks.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(1), None))
                {
                    await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromMilliseconds(50), None));
                    (await locks.LockTimelineForUpdateAsync("other", TimeSpan.FromMilliseconds(50), None)).Dispose();
                }
                (await locks.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromMilliseconds(50), None)).Dispose();
            }
        }
    }
}
