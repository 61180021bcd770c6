/*
 * Immutable pair of From and To hour values, set once in the constructor.
 */
namespace Shared.Storage.Reporting.ReportQueries
{
    public class TableHourQuery
    {
        public TableHourQuery(int from, int to)
        {
            From = from;
            To = to;
        }

        public int From { get; }

        public int To { get; }
    }
}
