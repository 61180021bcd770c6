/*
 * Contract for storing published timeline records keyed by an integer id, with get, list, create,
 * update and delete.
 */
namespace ManicTime.Client.ServerActivityUpdating
{
    public interface IPublishedTimelineStore
    {
        PublishedTimeline Get(int publishedTimelineId);

        PublishedTimeline[] GetAll();

        PublishedTimeline Create(PublishedTimeline publishedTimeline);

        PublishedTimeline Update(PublishedTimeline publishedTimeline);

        void Delete(int publishedTimelineId);
    }
}
