/*
 * Tests the client code that prepares timeline data for a server. It covers the store of
 * published-timeline records, the provider that describes publishable timelines, and the activity
 * update provider. That provider turns a timeline's change log into activities, groups, folders
 * and group lists plus the ids of deleted ones. Each call to it returns a marker, and passing that
 * marker to the next call limits the result to changes made after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using ManicTime.Client.ServerActivityUpdating;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace ManicTimeTests
{
    public class ServerActivityUpdatingTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Turns key/value pairs into EntityValues through CreateNonNullValues.
        /// </summary>
        internal static EntityValues Values(params (string Key, object Value)[] values)
        {
            return EntityValues.CreateNonNullValues(values.Select(v => new KeyValuePair<string, object>(v.Key, v.Value)).ToArray());
        }

        /// <summary>
        /// Creates a timeline named after the schema type. Each change factory then receives the
        /// next id of one fresh RandomSequence, in array order. The assignment inside the lambda
        /// advances changeId, and ToArray runs the Select once per factory in order. With no
        /// factories, only the key is returned.
        /// </summary>
        internal static string CreateTimeline(ITimelineService service, ChangeLogSchema schema, params Func<RandomSequence, Change>[] changes)
        {
            var timelineKey = service.CreateTimelineAsync(new CreateTimeline { Name = schema.Type.Name, Type = schema.Type }, None).Result;
            var changeId = RandomSequence.CreateNew();
            if (changes.Length > 0)
            {
                // The null previous-change argument is passed for a timeline that has no changes
                // yet.
                service.AddChangesAsync(timelineKey, null, changes.Select(c => c(changeId = changeId.Next())).ToArray(), null, None).Wait();
            }
            return timelineKey;
        }

        [Fact]
        public void PublishedTimelinesAreCreatedReadUpdatedAndDeleted()
        {
            using (var folder = new DataFolder())
            {
                var store = folder.Container.Resolve<IPublishedTimelineStore>();
                // Id 0 is passed in, and the store assigns distinct ids.
                var first = store.Create(new PublishedTimeline(0, "server-1", "timeline-1", "remote-1", "update-1"));
                var second = store.Create(new PublishedTimeline(0, "server-1", "timeline-2", "remote-2", null));

                Assert.NotEqual(first.PublishedTimelineId, second.PublishedTimelineId);
                Assert.Equal("remote-1", store.Get(first.PublishedTimelineId).ServerTimelineId);
                Assert.Equal(new[] { "timeline-1", "timeline-2" }, store.GetAll().Select(t => t.TimelineKey).OrderBy(k => k));

                // Updating with an existing id replaces that record's update key.
                store.Update(new PublishedTimeline(first.PublishedTimelineId, "server-1", "timeline-1", "remote-1", "update-2"));
                Assert.Equal("update-2", store.Get(first.PublishedTimelineId).UpdateKey);

                store.Delete(first.PublishedTimelineId);
                // Get returns null for a deleted id.
                Assert.Null(store.Get(first.PublishedTimelineId));
                Assert.Equal(new[] { second.PublishedTimelineId }, store.GetAll().Select(t => t.PublishedTimelineId));
            }
        }

        [Fact]
        public void PublishableTimelinesAreDescribed()
        {
            using (var folder = new DataFolder())
            {
                var service = folder.Container.Resolve<ITimelineService>();
                var applications = CreateTimeline(service, ChangeLogSchemas.Application);
                var tags = CreateTimeline(service, ChangeLogSchemas.Tag);
                var provider = folder.Container.Resolve<IPublishTimelineDetailsProvider>();

                // Every schema's type name is listed in schema order, including schemas with no
                // timeline created.
                Assert.Equal(ChangeLogSchemas.All.Select(s => s.Type.Name), provider.AllPublishTimelineNames);
                // Sorted by schema name, so the application timeline comes before the tag
                // timeline.
                var details = provider.GetAllPublishTimelineDetails().OrderBy(d => d.SchemaName).ToArray();
                Assert.Equal(new[] { applications, tags }, details.Select(d => d.TimelineKey));
                Assert.Equal(new[] { "ManicTime/Applications", "ManicTime/Tags" }, details.Select(d => d.DisplayName));
                Assert.Equal(new[] { "ManicTime/Generic/Group", "ManicTime/Generic/GroupList" }, details.Select(d => d.GenericTimelineTypeName));
                Assert.Equal("ManicTime/Tags", provider.GetPublishTimelineDetails(tags).SchemaName);
                // An unknown key gives null instead of throwing.
                Assert.Null(provider.GetPublishTimelineDetails("missing"));
            }
        }

        [Fact]
        public void ActivityUpdatesCarryTheLastStateOfEachEntitySinceTheMarker()
        {
            using (var folder = new DataFolder())
            {
                var service = folder.Container.Resolve<ITimelineService>();
                // The start carries a +2 hour offset. Start and end are expected back with the
                // same values.
                var start = new DateTimeOffset(2024, 3, 15, 9, 0, 0, TimeSpan.FromHours(2));
                var interval = ActivityTimeInterval.CreateValidOrNull(start, start.AddHours(1)).CreateFieldValue();
                var longer = ActivityTimeInterval.CreateValidOrNull(start, start.AddHours(2)).CreateFieldValue();
                // Change log: folder 2, group 3, activity 4 created and then updated, and activity
                // 5 created and then deleted.
                var timelineKey = CreateTimeline(service, ChangeLogSchemas.Application,
                    id => Change.CreateNew(id, EntityTypes.Folder, 2, Values(("name", "Web sites"), ("key", "ManicTime/WebSites"))),
                    id => Change.CreateNew(id, EntityTypes.Group, 3, Values(("name", "Word"), ("key", "word"), ("color", "#2B579A"),
                        ("icon16", new byte[] { 7 }), ("fileName", "Word\r\n.app"), ("company", "Microsoft"), ("description", "Word \U0001F4DD"), ("fullPath", "/Applications/Word.app"))),
                    id => Change.CreateNew(id, EntityTypes.Activity, 4, Values(("name", "Report"), ("groupId", 3), ("isActive", true), (interval.Key, interval.Value))),
                    id => new Change(id, ChangeType.Update, EntityTypes.Activity, 4, null,
                        Values(("name", "Final report"), ("groupId", 3), ("isActive", true), (longer.Key, longer.Value)), DateTime.UtcNow),
                    id => Change.CreateNew(id, EntityTypes.Activity, 5, Values(("name", "Draft"), ("groupId", 3), (interval.Key, interval.Value))),
                    id => new Change(id, ChangeType.Delete, EntityTypes.Activity, 5, null, null, DateTime.UtcNow));
                var provider = folder.Container.Resolve<IActivityUpdateProvider>();

                // A null marker reads the change log from the beginning.
                var updates = provider.GetActivityUpdatesAsync(timelineKey, null, None).Result;

                // Only the last state of activity 4 appears. Activity 5 is reported only among the
                // deleted ids.
                var activity = Assert.Single(updates.Activities);
                Assert.Equal(("4", "Final report", "3", true), (activity.ActivityId, activity.DisplayName, activity.GroupId, activity.IsActive));
                Assert.Equal((start, start.AddHours(2)), (activity.StartTime, activity.EndTime));
                Assert.Equal(new[] { "5" }, updates.DeletedActivityIds);
                var group = Assert.Single(updates.Groups);
                // Entity ids are reported as strings.
                Assert.Equal(("3", "Word", "#2B579A", "word", false), (group.GroupId, group.DisplayName, group.Color, group.DisplayKey, group.SkipColor));
                Assert.Equal(new byte[] { 7 }, group.Icon16);
                // Extra group properties are carried in TextData as elements. The expected file
                // name has the carriage return dropped from its line break, and the character
                // outside the basic plane passes through unchanged.
                Assert.Contains("<FileName>Word\n.app</FileName>", group.TextData);
                Assert.Contains("<Company>Microsoft</Company>", group.TextData);
                Assert.Contains("<Description>Word \U0001F4DD</Description>", group.TextData);
                Assert.Equal(("2", "Web sites"), (updates.Folders.Single().FolderId, updates.Folders.Single().DisplayName));
                // IsFinished reports that this one call returned the whole change log.
                Assert.True(updates.IsFinished);

                // Nothing changed after the marker, so Activities is null and the marker stays the
                // same.
                var again = provider.GetActivityUpdatesAsync(timelineKey, updates.UpdateData, None).Result;
                Assert.Null(again.Activities);
                Assert.Equal(updates.UpdateData, again.UpdateData);

                // An appended change must name the current last change id and take that id's Next.
                var last = service.GetTimelineAsync(timelineKey, None).Result.GetLastChangeId();
                service.AddChangesAsync(timelineKey, last, new[] { new Change(last.Next(), ChangeType.Delete, EntityTypes.Group, 3, null, null, DateTime.UtcNow) }, null, None).Wait();
                var next = provider.GetActivityUpdatesAsync(timelineKey, updates.UpdateData, None).Result;
                // The group deletion shows up in DeletedGroupIds. Activities stays null, and the
                // marker moves forward.
                Assert.Equal(new[] { "3" }, next.DeletedGroupIds);
                Assert.Null(next.Activities);
                Assert.NotEqual(updates.UpdateData, next.UpdateData);

                // An unknown timeline key fails with InvalidOperationException, which Wait wraps
                // in AggregateException.
                Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => provider.GetActivityUpdatesAsync("missing", null, None).Wait()).InnerException);
            }
        }

        [Fact]
        public void TagActivitiesAndGroupListsCarryTheirTextData()
        {
            using (var folder = new DataFolder())
            {
                var service = folder.Container.Resolve<ITimelineService>();
                // Start and end are both DateTimeOffset.Now. CreateFieldValue is called on the
                // result, so this relies on CreateValidOrNull not returning null for that
                // interval.
                var interval = ActivityTimeInterval.CreateValidOrNull(DateTimeOffset.Now, DateTimeOffset.Now).CreateFieldValue();
                // Group list 2 names groups 5 and 6, and list 4 has no groupIds value. Activity 3
                // refers to list 2.
                var timelineKey = CreateTimeline(service, ChangeLogSchemas.Tag,
                    id => Change.CreateNew(id, EntityTypes.GroupList, 2, Values(("key", "client, billable"), ("groupIds", new[] { 5, 6 }))),
                    id => Change.CreateNew(id, EntityTypes.GroupList, 4, Values(("key", "unsorted"))),
                    id => Change.CreateNew(id, EntityTypes.Activity, 3, Values(("name", "Meeting"), ("groupListId", 2), ("notes", "weekly"),
                        ("labels", new[] { "billable" }), (interval.Key, interval.Value))));

                var updates = folder.Container.Resolve<IActivityUpdateProvider>().GetActivityUpdatesAsync(timelineKey, null, None).Result;

                Assert.Equal(new[] { "5", "6" }, updates.GroupLists.Single(g => g.GroupListId == "2").GroupIds);
                // A list without a groupIds value gives an empty collection, not null.
                Assert.Empty(updates.GroupLists.Single(g => g.GroupListId == "4").GroupIds);
                Assert.Equal("2", updates.Activities.Single().GroupListId);
                // Notes and labels go into the activity's TextData, each label as a string
                // element.
                Assert.Contains("<Notes>weekly</Notes>", updates.Activities.Single().TextData);
                Assert.Contains("<string>billable</string>", updates.Activities.Single().TextData);
            }
        }
    }
}
