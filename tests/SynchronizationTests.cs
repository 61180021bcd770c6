using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using ManicTimeServer;
using Shared.Storage.SQLite.Timelines;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;
using static ManicTimeTests.ServerActivityUpdatingTests;

namespace ManicTimeTests
{
    public class SynchronizationTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static StandInServer StartServer(int port)
        {
            var server = new StandInServer(port);
            server.Start();
            return server;
        }

        private static string Settings(string serverUrl, params string[] timelineTypes)
        {
            return $"{{ {DataFolder.LocalStoreDisabled}, \"serverTimelines\": [ {{ \"serverUrl\": \"{serverUrl}\", \"timelineTypes\": [ {string.Join(", ", timelineTypes.Select(t => $"\"{t}\""))} ] }} ] }}";
        }

        /// <summary>
        /// The client comes from the container's factory, so it carries the container's
        /// ServerHttpHeaders, which the first test checks for the device name.
        /// </summary>
        private static ServerHttpClientV3 CreateClient(IContainer container, string serverUrl)
        {
            var factory = container.Resolve<ServerHttpClientFactoryV3>();
            return factory.CreateHttpClientV3(factory.CreateHttpClientSender(null, null), serverUrl);
        }

        /// <summary>
        /// Passes null for both the starting change id and the count, and turns each returned
        /// resource back into a Change so tests can compare ids and values with local ones.
        /// </summary>
        private static Change[] ServerChanges(ServerHttpClientV3 client, string timelineKey)
        {
            return client.GetChangesAsync(timelineKey, null, null, None).Result.Resource.Changes.Select(c => c.CreateChange()).ToArray();
        }

        /// <summary>
        /// Polls up to 300 times at 100 ms, about 30 seconds, and then asserts the condition once
        /// more, so a timeout fails the test instead of returning quietly.
        /// </summary>
        internal static async Task WaitUntilAsync(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void V3ClientPublishesSendsAndGetsChangesOfTimelines()
        {
            var port = FreePort();
            using (var server = StartServer(port))
            using (var folder = new DataFolder())
            {
                var client = CreateClient(folder.Container, server.Url);
                var schema = V3TimelineSchemaResource.Create(ChangeLogSchemas.Document.Type);
                // The home resource must link to the timelines collection before any timeline call
                // is made.
                Assert.NotNull(client.GetHomeAsync(None).Result.Resource.Links.Url("manictime/timelines"));

                // Publishing under the name "Documents" with the document schema must report the
                // schema as "ManicTime/Documents" version "1.0".
                var published = client.PublishTimeline("t1", "Documents", schema, false, None).Result.Resource;
                Assert.Equal(("t1", "ManicTime/Documents", "1.0"), (published.TimelineKey, published.Schema.Name, published.Schema.Version));
                Assert.Equal(new[] { "t1" }, client.GetTimelinesAsync(None).Result.Resource.Timelines.Select(t => t.TimelineKey));
                Assert.Equal("Documents", client.GetTimelineAsync("t1", None).Result.Resource.Name);

                var first = Change.CreateNew(RandomSequence.CreateNew(), EntityTypes.Folder, 2, Values(("name", "Files"), ("key", "ManicTime/Files")));
                // An update of the same folder entity 2 whose old values are the first change's
                // new values and whose id directly follows the first change's id.
                var second = new Change(first.ChangeId.Next(), ChangeType.Update, EntityTypes.Folder, 2, first.NewValues, Values(("name", "All files")), DateTime.UtcNow);
                var sent = client.SendChangesAsync("t1", new V3ChangesPostRequestResource
                {
                    Schema = schema, Changes = new[] { first, second }.Select(V3ChangeResource.Create).ToArray()
                }, None).Result.Resource;
                Assert.Equal(second.ChangeId.Format(), sent.LastChangeId);

                // The server's last change is now the second one, so expecting the first one gives
                // 409 Conflict even with an empty change list; the exception arrives wrapped
                // because of Wait.
                var stale = Assert.Throws<AggregateException>(() => client.SendChangesAsync("t1", new V3ChangesPostRequestResource
                {
                    Schema = schema, ExpectedLastChangeId = first.ChangeId.Format(), Changes = new V3ChangeResource[0]
                }, None).Wait());
                Assert.Equal(HttpStatusCode.Conflict, Assert.IsType<HttpRequestException>(stale.InnerException).StatusCode);

                // Reading after the first change id with a limit of 10 returns only the update,
                // with both its new and old names.
                var after = client.GetChangesAsync("t1", first.ChangeId.Format(), 10, None).Result.Resource.Changes.Single().CreateChange();
                Assert.Equal((second.ChangeId, ChangeType.Update, "All files", "Files"),
                    (after.ChangeId, after.ChangeType, after.NewValues.GetValue<string>("name"), after.OldValues.GetValue<string>("name")));

                client.DeleteTimelineAsync("t1", None).Result.EnsureSuccessCode();
                // After deletion, GetTimelineAsync yields a null resource rather than throwing.
                Assert.Null(client.GetTimelineAsync("t1", None).Result.Resource);
                Assert.Contains(folder.Container.Resolve<ServerHttpHeaders>().Enumerate(), h => h.Key == "ManicTime-Env-DeviceName" && h.Value == Environment.MachineName);
            }
        }

        [Fact]
        public async Task SynchronizationBringsChangesBothWaysAndRecoversFromServerOutages()
        {
            // The server lives outside the using block because it is disposed and replaced in the
            // middle of the test; the Dispose after the block releases the replacement.
            var port = FreePort();
            var server = StartServer(port);
            using (var folder = new DataFolder(Settings(server.Url, "ManicTime/Applications")))
            {
                var service = folder.Container.Resolve<ITimelineService>();
                // Group 2 "Word" and activity 3 pointing at groupId 2 are written locally before
                // synchronization starts.
                var timelineKey = CreateTimeline(service, ChangeLogSchemas.Application,
                    id => Change.CreateNew(id, EntityTypes.Group, 2, Values(("name", "Word"), ("key", "word"))),
                    id => Change.CreateNew(id, EntityTypes.Activity, 3, Values(("name", "Report"), ("groupId", 2))));
                // The document timeline's type is not listed in the settings, so it is never
                // synchronized; the event and timeline-count checks below rely on that.
                CreateTimeline(service, ChangeLogSchemas.Document);
                folder.Restart();
                // Restart gives a new container, so the service is resolved again from it.
                service = folder.Container.Resolve<ITimelineService>();
                // A concurrent queue is used because status events are pushed while the test
                // enumerates them.
                var events = new ConcurrentQueue<TimelineSynchronizationStatusChanged>();
                using var subscription = folder.Container.Resolve<TimelineSynchronizationController>().Observe().Subscribe(events.Enqueue);
                var client = CreateClient(folder.Container, server.Url);

                await WaitUntilAsync(() => events.Any(e => e.ChangeType == TimelineStatusChangeType.Completed));
                Assert.Equal(new[] { "Report", "Word" }, ServerChanges(client, timelineKey).Select(c => c.NewValues.GetValue<string>("name")).OrderBy(n => n));
                Assert.All(events, e => Assert.Equal(timelineKey, e.Timeline.TimelineKey));
                Assert.Single(client.GetTimelinesAsync(None).Result.Resource.Timelines);

                var serverLast = ServerChanges(client, timelineKey).Last().ChangeId;
                // A change made directly on the server: group 10 "mail", chained after the
                // server's last id and guarded by ExpectedLastChangeId.
                client.SendChangesAsync(timelineKey, new V3ChangesPostRequestResource
                {
                    Schema = V3TimelineSchemaResource.Create(ChangeLogSchemas.Application.Type),
                    ExpectedLastChangeId = serverLast.Format(),
                    Changes = new[] { V3ChangeResource.Create(Change.CreateNew(serverLast.Next(), EntityTypes.Group, 10, Values(("name", "Mail"), ("key", "mail")))) }
                }, None).Wait();
                // Waits until synchronization has pulled the server change down and indexed key
                // "mail" to entity 10.
                await WaitUntilAsync(() => service.GetEntityIdByEntityKeyAsync(timelineKey, EntityTypes.Group, "mail", None).Result == 10);

                var last = service.GetTimelineAsync(timelineKey, None).Result.GetLastChangeId();
                // A local activity 11 in group 10 appended after the local last id; once pushed
                // the server holds Word, Report, Mail and Inbox, hence 4.
                service.AddChangesAsync(timelineKey, last, new[] { Change.CreateNew(last.Next(), EntityTypes.Activity, 11, Values(("name", "Inbox"), ("groupId", 10))) }, null, None).Wait();
                await WaitUntilAsync(() => ServerChanges(client, timelineKey).Length == 4);
                // The private change log's committed range becomes null once the pushed change has
                // come back from the server.
                await WaitUntilAsync(() => service.GetTimelineAsync(timelineKey, None).Result.PrivateChangeLog.CommitedRange == null);
                Assert.Equal(ServerChanges(client, timelineKey).Select(c => c.ChangeId),
                    service.GetNewPublicChangesAsync(timelineKey, null, 100, None).Result.Changes.Select(c => c.ChangeId));

                // Stopping the server must surface as an ErrorOccured event carrying an
                // HttpRequestException.
                server.Dispose();
                events.Clear();
                await WaitUntilAsync(() => events.Any(e => e.ChangeType == TimelineStatusChangeType.ErrorOccured));
                Assert.IsType<HttpRequestException>(events.First(e => e.ChangeType == TimelineStatusChangeType.ErrorOccured).Exception);

                // A new server on the same port with a new client; after the next completed run
                // the count is still 4, so recovery does not duplicate changes.
                server = StartServer(port);
                client = CreateClient(folder.Container, server.Url);
                events.Clear();
                await WaitUntilAsync(() => events.Any(e => e.ChangeType == TimelineStatusChangeType.Completed));
                Assert.Equal(4, ServerChanges(client, timelineKey).Length);
            }
            server.Dispose();
        }

        [Fact]
        public async Task IncludedTimelinesBecomeReplicasAndTurnBackIntoMasters()
        {
            using (var folder = new DataFolder())
            {
                var service = folder.Container.Resolve<ITimelineService>();
                var applications = CreateTimeline(service, ChangeLogSchemas.Application,
                    id => Change.CreateNew(id, EntityTypes.Group, 2, Values(("key", "word"))));
                var documents = CreateTimeline(service, ChangeLogSchemas.Document);
                var settingsPath = Path.Combine(folder.Path, "settings.json");
                var provider = folder.Container.Resolve<SQLiteTimelineDatabaseProvider>();
                // Aborting every delete from the applications public change table makes the switch
                // to replica fail, and the 2-second wait followed by the null private log shows
                // that a failed switch leaves the timeline a master.
                folder.ExecuteOnTimelineDatabase($"create trigger Unavailable before delete on {provider.GetChangeLogChangeTableName(service.GetTimelineAsync(applications, None).Result.PublicChangeLog.Key)} begin select raise(abort, 'unavailable'); end");
                File.WriteAllText(settingsPath, Settings("http://127.0.0.1:2/", "ManicTime/Applications"));
                await Task.Delay(2000);
                Assert.Null(service.GetTimelineAsync(applications, None).Result.PrivateChangeLog);
                folder.ExecuteOnTimelineDatabase("drop trigger Unavailable");

                // The settings now point at a different URL with nothing listening; the switch to
                // replica happens anyway, so it does not need the server.
                File.WriteAllText(settingsPath, Settings("http://127.0.0.1:1/", "ManicTime/Applications"));
                await WaitUntilAsync(() => service.GetTimelineAsync(applications, None).Result.PrivateChangeLog != null);
                var replica = service.GetTimelineAsync(applications, None).Result;
                // The replica's public committed range is null, and the document timeline, whose
                // type is not listed, stays a master.
                Assert.Null(replica.PublicChangeLog.CommitedRange);
                Assert.Null(service.GetTimelineAsync(documents, None).Result.PrivateChangeLog);

                var written = Change.CreateNew(replica.GetLastChangeId().Next(), EntityTypes.Group, 3, Values(("key", "mail")));
                // As a replica, a local write goes to the private log: public changes stay empty,
                // yet key "mail" already resolves to entity 3.
                service.AddChangesAsync(applications, replica.GetLastChangeId(), new[] { written }, null, None).Wait();
                Assert.Empty(service.GetNewPublicChangesAsync(applications, null, 100, None).Result.Changes);
                Assert.Equal(3, service.GetEntityIdByEntityKeyAsync(applications, EntityTypes.Group, "mail", None).Result);

                // Emptying serverTimelines turns the replica back into a master, and the public
                // log then holds entity 2 from before and entity 3 written as a replica.
                File.WriteAllText(settingsPath, "{ " + DataFolder.LocalStoreDisabled + ", \"serverTimelines\": [] }");
                await WaitUntilAsync(() => service.GetTimelineAsync(applications, None).Result.PrivateChangeLog == null);
                Assert.Equal(new[] { 2, 3 }, service.GetNewPublicChangesAsync(applications, null, 100, None).Result.Changes.Select(c => c.EntityId));
            }
        }

        [Fact]
        public void ReplicaPrivateChangesFollowThePublicOnesUntilTheyAreBackFromTheServer()
        {
            using (var folder = new DataFolder())
            {
                var service = folder.Container.Resolve<ITimelineService>();
                var timelineKey = CreateTimeline(service, ChangeLogSchemas.Document,
                    id => Change.CreateNew(id, EntityTypes.Folder, 2, Values(("key", "local"))));
                // The first call converts the timeline and returns true; the second returns false
                // because it is already a replica.
                Assert.True(service.ChangeToReplicaIfRequiredAsync(service.GetTimelineAsync(timelineKey, None).Result, NullResetHandler.Default, None).Result);
                Assert.False(service.ChangeToReplicaIfRequiredAsync(service.GetTimelineAsync(timelineKey, None).Result, NullResetHandler.Default, None).Result);

                var fromServer = Change.CreateNew(RandomSequence.CreateNew(), EntityTypes.Folder, 5, Values(("key", "server")));
                // A server change for entity 5 with its own random sequence is applied to the
                // empty public log, so the expected last id is null.
                service.UpdateTimelineAndPublicChangeLogAsync(timelineKey, null, new[] { fromServer }, None).Wait();
                // Preparing with a null expected public last id no longer matches the public log,
                // which now ends at the server change.
                Assert.IsType<System.Data.DBConcurrencyException>(Assert.Throws<AggregateException>(
                    () => service.PreparePrivateChangesAsync(timelineKey, null, 10, None).Wait()).InnerException);

                // The private change for entity 2 is renumbered to follow the server change, so
                // its sequence is the server sequence plus 1, and it becomes the timeline's last
                // change id.
                var prepared = service.PreparePrivateChangesAsync(timelineKey, fromServer.ChangeId, 10, None).Result.Changes.Single();
                Assert.Equal((fromServer.ChangeId.Sequence + 1, 2), (prepared.ChangeId.Sequence, prepared.EntityId));
                Assert.Equal(prepared.ChangeId, service.GetTimelineAsync(timelineKey, None).Result.GetLastChangeId());

                // When the prepared change comes back as a public change, nothing private is left
                // uncommitted and the public order is 5 then 2.
                var timeline = service.UpdateTimelineAndPublicChangeLogAsync(timelineKey, fromServer.ChangeId, new[] { prepared }, None).Result;
                Assert.Null(timeline.PrivateChangeLog.CommitedRange);
                Assert.Equal(new[] { 5, 2 }, service.GetNewPublicChangesAsync(timelineKey, null, 10, None).Result.Changes.Select(c => c.EntityId));
            }
        }
    }
}
