/*
 * Registers the publish-details provider, the activity update provider and the published-timeline
 * store with Autofac as single instances, so every consumer of each interface shares one object.
 */
using Autofac;

namespace ManicTime.Client.ServerActivityUpdating
{
    public class StorageServerActivityUpdatingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<PublishTimelineDetailsProvider>().As<IPublishTimelineDetailsProvider>().SingleInstance();
            builder.RegisterType<ActivityUpdateProvider>().As<IActivityUpdateProvider>().SingleInstance();
            builder.RegisterType<PublishedTimelineStore>().As<IPublishedTimelineStore>().SingleInstance();
        }
    }
}
