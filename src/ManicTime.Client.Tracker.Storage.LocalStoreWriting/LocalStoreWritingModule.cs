/*
 * Registers the change factory, change generator and timeline writer with Autofac as single
 * instances, so every resolving component shares one of each.
 */
using Autofac;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreWritingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LocalStoreChangeFactory>().SingleInstance();
            builder.RegisterType<LocalStoreChangeGenerator>().SingleInstance();
            builder.RegisterType<LocalStoreTimelineWriter>().SingleInstance();
        }
    }
}
