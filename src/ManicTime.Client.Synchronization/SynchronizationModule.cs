/*
 * Registers the timeline synchronization types with Autofac. The controller and the master/replica
 * changer are single instances, shared by everything that resolves them. The other registrations
 * give a new instance per resolution, and the local and remote databases are also exposed through
 * their interfaces.
 */
using Autofac;

namespace ManicTime.Client.Synchronization {
    public class SynchronizationModule : Module {
        protected override void Load(ContainerBuilder builder) {
            builder.RegisterType<LocalTimelineSynchronizationDatabase>();
            builder.RegisterType<TimelineSynchronizationService>();
            builder.RegisterType<TimelineSynchronizationController>().SingleInstance();
            builder.RegisterType<LocalTimelineSynchronizationDatabase>().As<ILocalTimelineSynchronizationDatabase>();
            builder.RegisterType<WebRemoteTimelineSynchronizationDatabase>().As<IRemoteTimelineSynchronizationDatabase>();
            builder.RegisterType<TimelineMasterAndReplicaChanger>().SingleInstance();
        }
    }
}
