/*
 * Wraps an array of timeline resources returned together.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3TimelinesResource
    {
        public V3TimelineResource[] Timelines { get; set; }
    }
}
