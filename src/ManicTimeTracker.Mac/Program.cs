/*
 * Runs the tracker as a console process over one data folder. Main checks the argument. Start
 * builds the Autofac container, runs every SqlDatabaseUpdater, then starts each registered
 * IService one at a time. WaitForStop blocks until Ctrl+C or the end of standard input. Stop then
 * stops the services in reverse order and disposes the container. Schema updates always finish
 * before the first service starts, and status lines go to standard error through ApplicationLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autofac;
using ManicTime.Client.ServerActivityUpdating;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.Synchronization;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Services;
using Plugins.Mac;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.SQLite.Mac;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace ManicTimeTracker.Mac
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument, the data folder, is accepted. Anything else prints the usage
            // line to standard error and exits with code 1.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: ManicTime <data folder>");
                return 1;
            }

            var container = Start(args[0]);
            WaitForStop();
            Stop(container);
            ApplicationLog.WriteInfo("Stopped.");
            return 0;
        }

        public static IContainer Start(string dataDir)
        {
            // Resolving to an absolute path first means every component gets the same folder even
            // if the working directory changes later. CreateDirectory does nothing when the folder
            // already exists.
            dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(dataDir);

            var builder = new ContainerBuilder();
            // One settings instance is registered both as itself and as
            // IGlobalAppSettingsSnapshot, so both resolve to the same object and see the same
            // reloads.
            builder.RegisterInstance(new GlobalAppSettings(dataDir)).AsSelf().As<IGlobalAppSettingsSnapshot>();
            // The Temp subfolder is only named here; it is created when EnsureTempDirectoryExists
            // is called.
            builder.RegisterInstance(new TempFileHandler(Path.Combine(dataDir, "Temp")));
            builder.RegisterModule<SQLiteMacStorageModule>();
            // One TimelineService instance backs both ITimelineService and ITimelineCache.
            builder.RegisterType<TimelineService>().As<ITimelineService>().As<ITimelineCache>().SingleInstance();
            builder.RegisterType<TimelineLockService>().SingleInstance();
            builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
            builder.RegisterType<UrlCache>().SingleInstance();
            builder.RegisterModule<ServerCommunicationV3Module>();
            builder.RegisterModule<StorageServerActivityUpdatingModule>();
            builder.RegisterModule<SynchronizationModule>();
            builder.RegisterType<TimelineMasterAndReplicaChangeService>().As<IService>().SingleInstance();
            builder.RegisterType<SynchronizationService>().As<IService>().SingleInstance();
            builder.RegisterModule<FakeMacPluginsModule>();
            builder.RegisterModule<LocalStoreWritingModule>();
            builder.RegisterType<EventTracker>().As<IEventTracker>().SingleInstance();
            builder.RegisterType<AggregateTimelineCommandGenerator>().SingleInstance();
            builder.RegisterType<SystemEventTrackingService>().As<IService>().SingleInstance();
            // Each type in this assembly whose DatabaseServiceProviderAttribute names the SQLite
            // provider is created through its parameterless constructor and registers its own
            // services. A matching type without such a constructor, or one that is not an
            // IDatabaseServiceProvider, makes Start throw.
            foreach (var type in typeof(Program).Assembly.GetTypes()
                .Where(t => t.GetCustomAttribute<DatabaseServiceProviderAttribute>()?.Provider == "SQLite"))
            {
                ((IDatabaseServiceProvider)Activator.CreateInstance(type)).RegisterServices(builder);
            }
            var container = builder.Build();

            // The array holds every registered updater, possibly none, and each brings its schema
            // up to date before any service starts.
            foreach (var updater in container.Resolve<SqlDatabaseUpdater[]>())
            {
                updater.Update();
            }
            // Services start sequentially in the order the container returns them, each waited on
            // to completion. A failed start surfaces from Wait as an AggregateException, and the
            // ServiceStartResult is not inspected.
            foreach (var service in container.Resolve<IEnumerable<IService>>())
            {
                service.StartAsync(CancellationToken.None).Wait();
            }

            ApplicationLog.WriteInfo($"Started on {dataDir}.");
            return container;
        }

        public static void Stop(IContainer container)
        {
            // Reversing the resolved order makes the last service started the first one stopped.
            foreach (var service in container.Resolve<IEnumerable<IService>>().Reverse())
            {
                service.StopAsync(CancellationToken.None).Wait();
            }
            // Disposing the container only after every stop has finished releases the disposable
            // components it owns.
            container.Dispose();
        }

        private static void WaitForStop()
        {
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the event stops the runtime from ending the process on Ctrl+C, so
                // Main still reaches Stop.
                e.Cancel = true;
                stop.Set();
            };
            // The reader discards lines and signals stop when ReadLine returns null at end of
            // input. As a background thread it does not keep the process alive after Main returns.
            new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stop.Set();
            }) { IsBackground = true }.Start();
            stop.Wait();
        }
    }
}
