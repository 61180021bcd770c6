/*
 * Declares an empty class with no members, fields or behavior.
 */
namespace Shared.Storage.Timelines
{
    public class ChangeLogCache
    {
    }
}
