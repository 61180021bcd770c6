/*
 * Persists PublishedTimeline records in a document database, keyed by PublishedTimelineId. The
 * constructor registers the document configuration, so the get, create, update and delete calls
 * all rely on it being in place. Each operation blocks on the async database call with
 * CancellationToken.None.
 */
using System;
using System.Linq;
using System.Threading;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.ServerActivityUpdating
{
    public class PublishedTimelineStore : IPublishedTimelineStore
    {
        private readonly DocumentDatabase _documentDatabase;

        public PublishedTimelineStore(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            // The metadata callback rebuilds the record with the database id converted to int and
            // the other fields copied. Convert.ToInt32 throws FormatException if that id is not
            // numeric text.
            _documentDatabase.Configure<PublishedTimeline>(
                new DocumentConfiguration<PublishedTimeline>()
                    .SetId(d => d.PublishedTimelineId)
                    .SetUpdateDocumentMetadata((d, dm) => new PublishedTimeline(
                        id: Convert.ToInt32(dm.Id),
                        serverId: d.ServerId,
                        timelineKey: d.TimelineKey,
                        serverTimelineId: d.ServerTimelineId,
                        updateKey: d.UpdateKey)));
        }

        /// <summary>
        /// Returns null when no document has this id; SingleOrDefault throws if more than one
        /// matches.
        /// </summary>
        public PublishedTimeline Get(int publishedTimelineId)
        {
            return _documentDatabase
                .GetAsync<PublishedTimeline>(DocumentQuery.All.WithIds(publishedTimelineId.ToString()), CancellationToken.None).Result
                .SingleOrDefault();
        }

        public PublishedTimeline[] GetAll()
        {
            return _documentDatabase.GetAsync<PublishedTimeline>(DocumentQuery.All, CancellationToken.None).Result;
        }

        /// <summary>
        /// Returns what the database hands back after creation; the id mapping set in the
        /// constructor is how database metadata reaches the record.
        /// </summary>
        public PublishedTimeline Create(PublishedTimeline publishedTimeline)
        {
            return _documentDatabase.CreateAsync(publishedTimeline, CancellationToken.None).Result;
        }

        public PublishedTimeline Update(PublishedTimeline publishedTimeline)
        {
            return _documentDatabase.UpdateAsync(publishedTimeline, CancellationToken.None).Result;
        }

        /// <summary>
        /// Wait rethrows any database failure wrapped in an AggregateException.
        /// </summary>
        public void Delete(int publishedTimelineId)
        {
            _documentDatabase.DeleteAsync<PublishedTimeline>(DocumentQuery.All.WithIds(publishedTimelineId.ToString()), CancellationToken.None).Wait();
        }
    }
}
