namespace ManicTime.Client.ServerActivityUpdating
{
    /// <summary>
    /// Immutable record that ties a local timeline key to a server id, a server timeline id and an
    /// update key.
    /// </summary>
    public class PublishedTimeline
    {
        /// <summary>
        /// The id argument becomes PublishedTimelineId; the values are not validated.
        /// </summary>
        public PublishedTimeline(int id, string serverId, string timelineKey, string serverTimelineId, string updateKey)
        {
            PublishedTimelineId = id;
            ServerId = serverId;
            TimelineKey = timelineKey;
            ServerTimelineId = serverTimelineId;
            UpdateKey = updateKey;
        }

        public int PublishedTimelineId { get; }

        public string ServerId { get; }

        public string TimelineKey { get; }

        public string ServerTimelineId { get; }

        public string UpdateKey { get; }
    }
}
