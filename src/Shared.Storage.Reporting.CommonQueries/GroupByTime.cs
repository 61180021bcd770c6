/*
 * Lists the units for grouping by time: day, week, month and year.
 */
namespace Shared.Storage.Reporting.CommonQueries
{
    public enum GroupByTime
    {
        Day,
        Week,
        Month,
        Year
    }
}
