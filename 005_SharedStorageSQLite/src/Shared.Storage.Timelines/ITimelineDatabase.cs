namespace Shared.Storage.Timelines
{
    public interface ITimelineDatabase
    {
    }
}
