/*
 * Wraps timelines from the timeline service as publish details, keeping only those whose schema
 * type name belongs to the change-log schemas. Both lookups block on the async service calls
 * through .Result and send each timeline through CreateTimelineDetails, which returns null for a
 * missing or non-publishable timeline. The list version filters those nulls out, while the single
 * lookup hands a null straight back to its caller.
 */
using System.Linq;
using System.Threading;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.ServerActivityUpdating
{
    public class PublishTimelineDetailsProvider : IPublishTimelineDetailsProvider
    {
        private readonly ITimelineService _timelineService;
        /// <summary>
        /// Filled once per instance from ChangeLogSchemas.All at construction, so it is the same
        /// list on every call.
        /// </summary>
        private readonly string[] _allPublishTimelineNames =
            ChangeLogSchemas.All
                .Select(s => s.Type.Name)
                .ToArray();

        public PublishTimelineDetailsProvider(ITimelineService timelineService)
        {
            _timelineService = timelineService;
        }

        public string[] AllPublishTimelineNames => _allPublishTimelineNames;

        public PublishTimelineDetails GetPublishTimelineDetails(string timelineKey)
        {
            return CreateTimelineDetails(_timelineService.GetTimelineAsync(timelineKey, CancellationToken.None).Result);
        }

        public PublishTimelineDetails[] GetAllPublishTimelineDetails()
        {
            return _timelineService.GetTimelinesAsync(CancellationToken.None).Result
                .Select(CreateTimelineDetails)
                .Where(t => t != null)
                .ToArray();
        }

        private PublishTimelineDetails CreateTimelineDetails(Timeline timeline)
        {
            // A null timeline, or one whose schema name is not in the list, yields null rather
            // than an exception.
            if (timeline == null || !AllPublishTimelineNames.Contains(timeline.Schema.Type.Name))
            {
                return null;
            }

            // The schema type name fills two arguments and also feeds the generic timeline type
            // name conversion.
            return new PublishTimelineDetails(
                timeline.TimelineKey,
                timeline.Schema.Type.Name,
                timeline.GetDisplayName(),
                timeline.Schema.Type.Name,
                SchemaToTimelineTypeNameConverter.GetGenericTimelineTypeName(timeline.Schema.Type.Name));
        }
    }
}
