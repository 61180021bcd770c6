/*
 * Integration tests of the local store, run on a DataFolder container. Most tests push
 * ApplicationEvents by hand through TestEventTracker into a LocalStoreTimelineWriter. The writer
 * turns them into changes on the local computer usage, applications and documents timelines.
 * Changes reads those timelines back through ITimelineService. Other tests drive
 * LocalStoreChangeGenerator with commands directly, check the rolling of the local store log, and
 * resolve the Mac monitors and group providers from the container.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Shared.Storage.SQLite.Timelines;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace ManicTimeTests
{
    public class LocalStoreTests
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Every event and command time is an offset from this fixed instant, so expected intervals
        /// can be written exactly.
        /// </summary>
        private static readonly DateTimeOffset Start = new DateTimeOffset(2024, 3, 15, 9, 0, 0, TimeSpan.FromHours(1));
        /// <summary>
        /// Arguments are read back later as name, application path, title and document path. The
        /// group is named Editor with this path, and the document group gets notes.txt's path.
        /// </summary>
        private static readonly ApplicationWindow Editor = new ApplicationWindow("Editor", "/Applications/Editor.app", "notes.txt", "/Users/ann/notes.txt");
        private static readonly ApplicationWindow Browser = new ApplicationWindow("Browser", "/Applications/Browser.app", "News", "https://news.example/");

        /// <summary>
        /// Events reach the writer only when a test calls Events.OnNext. Start and Stop do nothing,
        /// so nothing is tracked on its own.
        /// </summary>
        private class TestEventTracker : IEventTracker
        {
            public Subject<object> Events { get; } = new Subject<object>();

            public IObservable<object> Observe() => Events.AsObservable();

            public void Start()
            {
            }

            public void Stop()
            {
            }
        }

        /// <summary>
        /// Builds the writer from the container's services, but with the test tracker in place of
        /// the container's event tracker.
        /// </summary>
        private static LocalStoreTimelineWriter CreateWriter(DataFolder folder, TestEventTracker tracker)
        {
            var c = folder.Container;
            return new LocalStoreTimelineWriter(tracker, c.Resolve<ITimelineService>(), c.Resolve<AggregateTimelineCommandGenerator>(),
                c.Resolve<LocalStoreChangeGenerator>(), c.Resolve<IGlobalAppSettingsSnapshot>(), c.Resolve<IDeviceInfoReader>());
        }

        /// <summary>
        /// Reads up to 1000 public changes from the beginning (a null after-id) of the one local
        /// timeline with this schema. Single throws if that timeline is missing or appears twice.
        /// </summary>
        private static Change[] Changes(DataFolder folder, ChangeLogSchema schema)
        {
            var service = folder.Container.Resolve<ITimelineService>();
            var timeline = service.GetAllLocalTimelinesAsync(None).Result.Single(t => t.Schema == schema);
            return service.GetNewPublicChangesAsync(timeline.TimelineKey, null, 1000, None).Result.Changes;
        }

        private static ActivityTimeInterval Interval(Change change) => change.NewValues.GetActivityTimeInterval();

        [Fact]
        public void EventsBecomeActivitiesAndGroupsInTheThreeTimelines()
        {
            // These settings leave out LocalStoreDisabled. A log size of 1 keeps the local store
            // log on, unlike the size 0 in the log test below.
            using (var folder = new DataFolder("{ \"tracking.localStore.maxLogSize\": 1 }"))
            {
                var tracker = new TestEventTracker();
                var writer = CreateWriter(folder, tracker);
                writer.Start(true);
                tracker.Events.OnNext(new ApplicationEvent(Start, Editor));
                // Two Editor events five seconds apart make one activity from Start to Start+5.
                // The flush commits it as a Create.
                tracker.Events.OnNext(new ApplicationEvent(Start.AddSeconds(5), Editor));
                writer.FlushAsync(None).Wait();
                tracker.Events.OnNext(new ApplicationEvent(Start.AddSeconds(10), Editor));
                // The Browser event at +15 ends the Editor activity there. The event at +10 only
                // extends it, so the Update reads Start to Start+15.
                tracker.Events.OnNext(new ApplicationEvent(Start.AddSeconds(15), Browser));
                // Stopping writes what the last flush left, which gives the Update and the Browser
                // activity.
                writer.StopAsync(None).Wait();

                // The first three schemas must be ComputerUsage, Applications and then the
                // document timeline. Their type names must equal the timeline names, ordered by
                // this key.
                Assert.Equal(ChangeLogSchemas.All.Take(3).Select(s => s.Type.Name),
                    folder.Container.Resolve<ITimelineService>().GetAllLocalTimelinesAsync(None).Result.Select(t => t.Name).OrderBy(n => n == "ManicTime/ComputerUsage" ? 0 : n == "ManicTime/Applications" ? 1 : 2));
                var applications = Changes(folder, ChangeLogSchemas.Application);
                var groups = applications.Where(c => c.EntityType == EntityTypes.Group).ToArray();
                // Each application gets one group, in the order it was first seen.
                Assert.Equal(new[] { "Editor", "Browser" }, groups.Select(g => g.NewValues.GetValue<string>("name")));
                Assert.Equal("/Applications/Editor.app", groups[0].NewValues.GetValue<string>("fullPath"));
                var editor = applications.Where(c => c.EntityType == EntityTypes.Activity && c.NewValues.GetValue<int>("groupId") == groups[0].EntityId).ToArray();
                Assert.Equal(new[] { ChangeType.Create, ChangeType.Update }, editor.Select(c => c.ChangeType));
                Assert.Equal((Start, Start.AddSeconds(5)), (Interval(editor[0]).Start, Interval(editor[0]).End));
                Assert.Equal((Start, Start.AddSeconds(15)), (Interval(editor[1]).Start, Interval(editor[1]).End));
                // The Update keeps the entity id of the Create, so it extends the same activity
                // rather than adding one.
                Assert.Equal(editor[0].EntityId, editor[1].EntityId);

                var documents = Changes(folder, ChangeLogSchemas.Document);
                // Documents are split into two folders by kind: web sites as entity 2 and files as
                // entity 3.
                Assert.Equal(new[] { (2, "ManicTime/WebSites"), (3, "ManicTime/Files") },
                    documents.Where(c => c.EntityType == EntityTypes.Folder).Select(c => (c.EntityId, c.NewValues.GetValue<string>("key"))));
                // The file path goes to the files folder (3) and the URL to the web sites folder
                // (2), in the order the windows were seen.
                Assert.Equal(new[] { ("/Users/ann/notes.txt", 3), ("https://news.example/", 2) }, documents.Where(c => c.EntityType == EntityTypes.Group && c.NewValues.GetValueOrDefault<string>("path") != null)
                    .Select(c => (c.NewValues.GetValue<string>("path"), c.NewValues.GetValue<int>("folderId"))));
                // No usage event was sent, yet the computer usage timeline holds exactly these
                // four keyed changes, in this order.
                Assert.Equal(new[] { "ManicTime/Active", "ManicTime/Away", "ManicTime/SessionLocked", "ManicTime/PowerOff" },
                    Changes(folder, ChangeLogSchemas.ComputerUsage).Select(c => c.NewValues.GetValue<string>("key")));

                var logPath = Path.Combine(folder.Path, "Logs", "ManicTimeLocalStore.log");
                // The log is written in the background, so this waits up to ten seconds for the
                // stop entry. SpinUntil does not throw on timeout, and the asserts below then fail
                // instead.
                SpinWait.SpinUntil(() => File.Exists(logPath) && File.ReadAllText(logPath).Contains("StopLogEntry"), TimeSpan.FromSeconds(10));
                var log = File.ReadAllText(logPath);
                foreach (var entry in new[] { "StartLogEntry", "EventBatchCreated", "CommandBatchCreated", "ChangeBatchCommited", "StopLogEntry" })
                {
                    // Spaces on both sides make each entry name match as a word of its own, not as
                    // part of a longer one.
                    Assert.Contains(" " + entry + " ", log);
                }
            }
        }

        [Fact]
        public async Task TrackingServiceWritesTheObservedApplicationOnItsFlushInterval()
        {
            // No writer is built here. The container's own tracking runs, with a flush interval of
            // 1 and the local store not disabled in settings.
            using (var folder = new DataFolder("{ \"tracking.localStore.flushInterval\": 1 }"))
            {
                var service = folder.Container.Resolve<ITimelineService>();
                // The wait ends only once all three timelines exist and an application activity
                // has been written by the interval flush.
                await SynchronizationTests.WaitUntilAsync(() => service.GetAllLocalTimelinesAsync(None).Result.Length == 3
                    && Changes(folder, ChangeLogSchemas.Application).Any(c => c.EntityType == EntityTypes.Activity));

                var group = Changes(folder, ChangeLogSchemas.Application).First(c => c.EntityType == EntityTypes.Group);
                // The active application is this test process, and its group key is the process
                // path in lower case.
                Assert.Equal(Environment.ProcessPath.ToLowerInvariant(), group.NewValues.GetValue<string>("key"));
            }
        }

        [Fact]
        public void FailedBatchIsCommittedOnTheNextFlushWithoutRepeatingCommittedTimelines()
        {
            // The default settings disable the local store. The writer built by hand still writes,
            // as the asserts below show.
            using (var folder = new DataFolder())
            {
                var tracker = new TestEventTracker();
                var writer = CreateWriter(folder, tracker);
                writer.Start(true);
                tracker.Events.OnNext(new ApplicationEvent(Start, Editor));
                // The first flush commits the Editor activity to every timeline.
                writer.FlushAsync(None).Wait();

                var service = folder.Container.Resolve<ITimelineService>();
                var documents = service.GetAllLocalTimelinesAsync(None).Result.Single(t => t.Schema == ChangeLogSchemas.Document);
                var provider = folder.Container.Resolve<SQLiteTimelineDatabaseProvider>();
                var changeTable = provider.GetChangeLogChangeTableName(documents.PublicChangeLog.Key);
                // A SQLite trigger aborts every insert into the documents timeline's public change
                // table. So only that timeline fails, while the others can still commit.
                folder.ExecuteOnTimelineDatabase($"create trigger Unavailable before insert on {changeTable} begin select raise(abort, 'unavailable'); end");

                tracker.Events.OnNext(new ApplicationEvent(Start.AddSeconds(5), Browser));
                // Wait wraps the failure in an AggregateException, hence ThrowsAny.
                Assert.ThrowsAny<Exception>(() => writer.FlushAsync(None).Wait());
                // The application timeline committed despite the document failure. Editor's Create
                // from the first flush plus its Update and Browser's Create make 3.
                Assert.Equal(3, Changes(folder, ChangeLogSchemas.Application).Count(c => c.EntityType == EntityTypes.Activity));

                folder.ExecuteOnTimelineDatabase("drop trigger Unavailable");
                // With the trigger gone, the next flush commits the pending document batch. The
                // second flush checks that nothing is written twice.
                writer.FlushAsync(None).Wait();
                writer.FlushAsync(None).Wait();

                var applications = Changes(folder, ChangeLogSchemas.Application);
                // Still three activity changes, so the timeline that committed during the failed
                // flush is not written again.
                Assert.Equal(new[] { ChangeType.Create, ChangeType.Update, ChangeType.Create },
                    applications.Where(c => c.EntityType == EntityTypes.Activity).Select(c => c.ChangeType));
                // The documents timeline catches up with the same Create, Update, Create sequence.
                // Names come from the window titles.
                Assert.Equal(new[] { (ChangeType.Create, "notes.txt"), (ChangeType.Update, "notes.txt"), (ChangeType.Create, "News") },
                    Changes(folder, ChangeLogSchemas.Document).Where(c => c.EntityType == EntityTypes.Activity).Select(c => (c.ChangeType, c.NewValues.GetValue<string>("name"))));
            }
        }

        [Fact]
        public async Task CommandsBecomeChangesOfActivitiesAndGroups()
        {
            using (var folder = new DataFolder())
            {
                var generator = folder.Container.Resolve<LocalStoreChangeGenerator>();
                var service = folder.Container.Resolve<ITimelineService>();
                // Does one writer cycle by hand. It locks the timelines, generates changes for
                // each timeline and writes them against the last change id seen before the update.
                // Only after the store accepts them does it commit the state back into the
                // generator.
                async Task ExecuteAsync(params object[] commands)
                {
                    using (var timelineLock = await generator.LockAndGetTimelinesForUpdateAsync(None))
                    {
                        foreach (var state in await generator.CreateChangesByTimelineKeyAsync(timelineLock.Timelines, TimelineCommandType.TimelineCompleted, commands, None))
                        {
                            foreach (var change in state.Changes.Where(c => c.EntityType == EntityTypes.Activity && c.NewValues != null))
                            {
                                // The activity key is stored as the string of the entity key, so
                                // GetEntityIdByEntityKeyAsync can find the activity later.
                                change.NewValues.Values["key"] = state.EntityKeyByEntityId[change.EntityId].ToString();
                            }
                            await service.AddChangesAsync(state.TimelineKey, state.LastChangeIdBeforeUpdate, state.Changes, null, None);
                            generator.CommitTimelineState(state.TimelineKey, state);
                        }
                    }
                }
                // Builds a one-minute activity starting at the given minute. Its details carry a
                // full application group, so each group field can be checked.
                CreateActivity Create(ApplicationWindow window, int minutes) => new CreateActivity
                {
                    ActivityKey = Guid.NewGuid(), StartTime = Start.AddMinutes(minutes), EndTime = Start.AddMinutes(minutes + 1),
                    TimelineDetails = new[]
                    {
                        new ActivityTimelineDetails
                        {
                            TimelineType = ChangeLogSchemas.Application.Type.Name, Title = window.Title,
                            Group = new TimelineGroup
                            {
                                TimelineType = ChangeLogSchemas.Application.Type.Name, Key = window.Path, Name = window.Name, Color = unchecked((int)0xFF336699),
                                FileName = "editor", Company = "Acme", FullPath = window.Path, Description = "Text editor", Icon16 = new byte[] { 1 }
                            }
                        }
                    }
                };

                var first = Create(Editor, 0);
                var second = Create(Editor, 2);
                var third = Create(Editor, 4);
                await ExecuteAsync(first, second, third);
                // Moves the first activity to run from +30 s to +3 min. The Update keeps the first
                // Create's entity id.
                await ExecuteAsync(new UpdateActivity { ActivityKey = first.ActivityKey, Start = Start.AddSeconds(30), End = Start.AddMinutes(3), Timestamp = DateTimeOffset.Now });
                // Only the second activity, at minutes 2 to 3, gets a Delete. The third, which
                // starts at minute 4, after DeletionUntilTime at minute 3, gets none, as the
                // expected five changes show.
                await ExecuteAsync(new DeleteActivity { DeletionUntilTime = Start.AddMinutes(3), Deletions = new[] { new[] { second.ActivityKey, third.ActivityKey } } });

                var changes = Changes(folder, ChangeLogSchemas.Application);
                // All three activities share one window path, so there is exactly one group.
                var group = changes.Single(c => c.EntityType == EntityTypes.Group).NewValues;
                Assert.Equal(("#336699", "editor", "Acme", "Text editor"),
                    (group.GetValue<string>("color"), group.GetValue<string>("fileName"), group.GetValue<string>("company"), group.GetValue<string>("description")));
                Assert.Equal(new byte[] { 1 }, group.GetValue<byte[]>("icon16"));
                var activities = changes.Where(c => c.EntityType == EntityTypes.Activity).ToArray();
                Assert.Equal(new[] { ChangeType.Create, ChangeType.Create, ChangeType.Create, ChangeType.Update, ChangeType.Delete }, activities.Select(c => c.ChangeType));
                Assert.Equal((activities[0].EntityId, Start.AddSeconds(30), Start.AddMinutes(3)), (activities[3].EntityId, Interval(activities[3]).Start, Interval(activities[3]).End));
                Assert.Equal(activities[1].EntityId, activities[4].EntityId);
                Assert.Equal(activities[0].EntityId, await service.GetEntityIdByEntityKeyAsync(service.GetAllLocalTimelinesAsync(None).Result.Single(t => t.Schema == ChangeLogSchemas.Application).TimelineKey,
                    EntityTypes.Activity, first.ActivityKey.ToString(), None));

                var document = Create(Editor, 6);
                // The added document detail makes the same activity go to the documents timeline
                // too, with the document path as its group key.
                document.TimelineDetails = document.TimelineDetails.Append(new ActivityTimelineDetails
                {
                    TimelineType = ChangeLogSchemas.Document.Type.Name, Title = Editor.Title, Path = Editor.DocumentPath,
                    Group = new TimelineGroup { TimelineType = ChangeLogSchemas.Document.Type.Name, Key = Editor.DocumentPath, Name = Editor.Title }
                }).ToArray();
                await ExecuteAsync(document);
                await ExecuteAsync(new DeleteActivity { DeletionUntilTime = Start.AddMinutes(8), Deletions = new[] { new[] { document.ActivityKey } } });
                var documents = service.GetAllLocalTimelinesAsync(None).Result.Single(t => t.Schema == ChangeLogSchemas.Document);
                var documentGroup = Changes(folder, ChangeLogSchemas.Document).Single(c => c.EntityType == EntityTypes.Group);
                // Deletes the document group straight in the store behind the generator, using the
                // id that follows the current last change id.
                await service.AddChangesAsync(documents.TimelineKey, documents.GetLastChangeId(), new[] { new Change(documents.GetLastChangeId().Next(),
                    ChangeType.Delete, EntityTypes.Group, documentGroup.EntityId, documentGroup.NewValues, null, DateTime.UtcNow) }, null, None);
                // Updating the activity whose group and activity were both deleted is expected to
                // add three changes. The generator creates the group again, then the activity,
                // then the Update ending at minute 9.
                await ExecuteAsync(new UpdateActivity { ActivityKey = document.ActivityKey, Start = Start.AddMinutes(6), End = Start.AddMinutes(9), Timestamp = DateTimeOffset.Now });

                var redone = Changes(folder, ChangeLogSchemas.Document).TakeLast(3).ToArray();
                Assert.Equal(new[] { (EntityTypes.Group, ChangeType.Create), (EntityTypes.Activity, ChangeType.Create), (EntityTypes.Activity, ChangeType.Update) },
                    redone.Select(c => (c.EntityType, c.ChangeType)));
                Assert.Equal((Editor.DocumentPath, Start.AddMinutes(9)), (redone[0].NewValues.GetValue<string>("key"), Interval(redone[2]).End));
            }
        }

        [Fact]
        public void LocalStoreLogRollsToOneOldFileAndIsOffWithoutSize()
        {
            var path = Path.Combine(Path.GetTempPath(), "ManicTimeTests", Guid.NewGuid().ToString("N"), "Logs", "ManicTimeLocalStore.log");
            // With these arguments the current file stays at or under 1 MiB, and only one rolled
            // file, .1, is kept, as the asserts check.
            var log = new LocalStoreLog(path, 1, 1);
            log.AddStartAsync();
            var entry = new ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging.LocalStoreLoggers.Message(new string('x', 4000));
            // 300 entries of 4000 characters make 1,200,000 bytes of text, more than 1,048,576, so
            // at least one roll happens.
            for (var i = 0; i < 300; i++)
            {
                log.AddAsync(LogEntryType.Debug, entry);
            }
            log.AddStopAsync();
            SpinWait.SpinUntil(() => File.Exists(path) && File.ReadAllText(path).Contains("StopLogEntry"), TimeSpan.FromSeconds(30));

            Assert.True(new FileInfo(path).Length <= 1024 * 1024);
            // The start entry came first, so after the roll it is found in the old file.
            Assert.Contains("StartLogEntry", File.ReadAllText(path + ".1"));
            Assert.False(File.Exists(path + ".2"));
            // Two levels up from the log is the GUID folder made for this test.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path)), true);

            // A size of 0 turns the log off. Starting it does not even create the Logs directory.
            new LocalStoreLog(path, 0, 1).AddStartAsync();
            Assert.False(Directory.Exists(Path.GetDirectoryName(path)));
        }

        [Fact]
        public void MacPluginsModuleObservesThisProcessAsTheActiveApplication()
        {
            using (var folder = new DataFolder())
            {
                var container = folder.Container;
                // The monitors resolved here describe this test process: usage Active, a last
                // input within the past minute, and this process's name and command line as the
                // active application.
                Assert.Equal(ComputerUsageType.Active, container.Resolve<IComputerUsageTypeMonitor>().GetComputerUsageType());
                Assert.InRange(container.Resolve<IInputMonitor>().GetLastInputTime(), DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now);
                var application = container.Resolve<IApplicationMonitor>().GetActiveApplication();
                Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().ProcessName, application.Name);
                Assert.Equal(Environment.CommandLine, application.Title);

                var group = container.Resolve<ApplicationGroupValueProvider>().GetGroup(application);
                // Application groups are keyed by the lower-case path and get an opaque color.
                Assert.Equal((application.Path.ToLowerInvariant(), 255), (group.Key, (group.Color >> 24) & 255));
                var documents = container.Resolve<DocumentGroupValueProvider>();
                // URLs are grouped by host as WebSite, and file paths by file name as File.
                Assert.Equal(("news.example", "WebSite"), (documents.GetGroup("https://news.example/today").Name, documents.GetGroup("https://news.example/today").GroupType));
                Assert.Equal(("notes.txt", "File"), (documents.GetGroup("/Users/ann/notes.txt").Name, documents.GetGroup("/Users/ann/notes.txt").GroupType));

                var events = container.Resolve<IEventTracker>();
                ApplicationEvent observed = null;
                // The subscription is made before Start, so the event raised between Start and
                // Stop is caught. The cast requires it to be an ApplicationEvent. If nothing
                // arrives, observed stays null and the assert below throws.
                using (events.Observe().Subscribe(e => observed = (ApplicationEvent)e))
                {
                    events.Start();
                    events.Stop();
                }
                Assert.Equal(application.Path, observed.Application.Path);
            }
        }
    }
}
