/*
 * Autofac module that wires fake Mac implementations of application grouping, input monitoring and
 * application monitoring into the tracker. It also registers the Mac computer usage type monitor
 * and DocumentGroupValueProvider as itself.
 */
using Autofac;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories;
using ManicTimeTracker.Mac;

namespace Plugins.Mac
{
    public class FakeMacPluginsModule : Module
    {
        /// <summary>
        /// Fake Mac plugins.
        /// </summary>
        public FakeMacPluginsModule()
        {
        }

        /// <summary>
        /// Every registration is SingleInstance, so each service resolves to one object shared for
        /// the container's lifetime.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<FakeMacApplicationGroupValueProvider>().As<ApplicationGroupValueProvider>().SingleInstance();

            builder.RegisterType<DocumentGroupValueProvider>().SingleInstance();
            builder.RegisterType<FakeMacInputMonitor>().As<IInputMonitor>().SingleInstance();
            builder.RegisterType<FakeMacApplicationMonitor>().As<IApplicationMonitor>().SingleInstance();
            builder.RegisterType<MacComputerUsageTypeMonitor>().As<IComputerUsageTypeMonitor>().SingleInstance();
        }
    }
}
