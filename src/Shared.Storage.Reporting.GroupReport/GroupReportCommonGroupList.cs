/*
 * Declares a public class with no members in the group report namespace.
 */
namespace Shared.Storage.Reporting.GroupReport
{
    public class GroupReportCommonGroupList
    {
    }
}
