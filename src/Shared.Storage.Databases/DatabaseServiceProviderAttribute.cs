/*
 * Class-only attribute that tags a type with a provider name, exposed through Provider.
 */
using System;

namespace Shared.Storage.Databases
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DatabaseServiceProviderAttribute : Attribute
    {
        public DatabaseServiceProviderAttribute(string provider, string databaseName)
        {
            Provider = provider;
        }

        public string Provider { get; }
    }
}
