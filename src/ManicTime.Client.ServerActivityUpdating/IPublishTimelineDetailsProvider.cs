/*
 * Contract that supplies the publish details for a single timeline key or for all timelines.
 */
namespace ManicTime.Client.ServerActivityUpdating
{
    public interface IPublishTimelineDetailsProvider
    {
        string[] AllPublishTimelineNames { get; }

        PublishTimelineDetails GetPublishTimelineDetails(string timelineKey);

        PublishTimelineDetails[] GetAllPublishTimelineDetails();
    }
}
