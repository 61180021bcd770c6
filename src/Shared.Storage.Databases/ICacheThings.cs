/*
 * Empty interface with no members, so implementers supply nothing.
 */
namespace Shared.Storage.Databases
{
    public interface ICacheThings
    {
    }
}
