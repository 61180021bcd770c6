/*
 * Registers the shared SQLite services in Autofac. RegisterSQLiteStorage does its work only once
 * per ContainerBuilder. It first loads the sibling assemblies named after the executing assembly,
 * then searches every loaded assembly for the one concrete ISQLiteDatabaseProvider. It registers
 * that type and the common SQLite helpers as singletons. RegisterDatabaseUpdater passes its
 * updaters to the generic SQL updater registration, with the SQLite factory and registry types as
 * the type arguments.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Shared.Storage.SQLite
{
    /// <summary>
    /// Autofac extensions for registering SQLite database services
    /// </summary>
    public static class SQLiteContainerBuilderExtensions
    {
        /// <summary>
        /// Remembers which builders already have the SQLite services. Several database service
        /// providers call RegisterSQLiteStorage on the same builder, and without this set they
        /// would register the services twice.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        /// <summary>
        /// Registers the SQLite storage.
        /// </summary>
        public static void RegisterSQLiteStorage(this ContainerBuilder builder)
        {
            // HashSet.Add returns false when the builder is already in the set, so every call
            // after the first on that builder does nothing.
            if (!_registeredBuilders.Add(builder))
            {
                return;
            }

            LoadPlatformSpecificSQLiteAssemblies();

            // Dynamic assemblies are skipped. Each remaining assembly has all its types enumerated
            // to find concrete classes that implement the interface.
            var platformProviderTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && t.ImplementsInterface<ISQLiteDatabaseProvider>())
                .ToArray();

            // Exactly one implementation must be found. With none, nothing could be registered.
            // With more than one, the choice would be ambiguous, and the error message names every
            // candidate.
            if (platformProviderTypes.Length == 0)
            {
                throw new InvalidOperationException("Platform specific SQLite provider not found");
            }

            if (platformProviderTypes.Length > 1)
            {
                throw new InvalidOperationException(string.Format("Multiple platform specific SQLite providers found: {0}",
                    string.Join(", ", platformProviderTypes.Select(t => t.FullName))));
            }

            builder.RegisterType(platformProviderTypes.Single())
                .As<ISQLiteDatabaseProvider>()
                .SingleInstance();

            builder.RegisterType<SQLiteDatabaseProvider>().SingleInstance();

            builder.RegisterType<SQLiteDatabaseUpdateProviderFactory>().SingleInstance();

            builder.RegisterType<SQLiteDatabaseRegistryTableProvider>().SingleInstance();
        }

        /// <summary>
        /// Registers the database updater.
        /// </summary>
        public static void RegisterDatabaseUpdater(this ContainerBuilder builder,
            Func<IComponentContext, string> getConnectionString, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
        {
            builder.RegisterSqlDatabaseUpdater<SQLiteDatabaseUpdateProviderFactory, SQLiteDatabaseRegistryTableProvider>(getConnectionString, databaseName, updaters);
        }

        /// <summary>
        /// Explicitly loads the platform specific assemblies located next to the executing assembly,
        /// because they are not loaded implicitly when searching for the ISQLiteDatabaseProvider implementation.
        /// </summary>
        private static void LoadPlatformSpecificSQLiteAssemblies()
        {
            string executingAssemblyDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string executingAssemblyFileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            string executingAssemblyExtension = System.IO.Path.GetExtension(Assembly.GetExecutingAssembly().Location);
            // For an executing assembly Foo.dll, the pattern is Foo.*.dll, which finds files such
            // as Foo.Bar.dll in the same directory.
            string[] assemblyFilePaths = System.IO.Directory.GetFiles(executingAssemblyDir, executingAssemblyFileNameWithoutExtension + ".*" + executingAssemblyExtension);
            if (assemblyFilePaths.Any())
            {
                // Locations are compared case-insensitively as full paths. A file that is already
                // loaded is skipped, so LoadFile never loads a second copy from the same path.
                var appDomainAssemblyNames = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => !a.IsDynamic)
                    .Select(a => a.Location)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (string assemblyFilePath in assemblyFilePaths.Where(f => !appDomainAssemblyNames.Contains(f)))
                {
                    // referenced file located next to executing assembly
                    Assembly.LoadFile(assemblyFilePath);
                }
            }
        }
    }
}
