namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    public interface IChangeLogIndexDatabase
    {
    }
}
