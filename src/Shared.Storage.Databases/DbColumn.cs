/*
 * A table column known only by its name, built through Create and used to list the columns of an
 * insert.
 */
namespace Shared.Storage.Databases
{
    public class DbColumn
    {
        private DbColumn(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static DbColumn Create<T>(string name)
        {
            return new DbColumn(name);
        }
    }
}
