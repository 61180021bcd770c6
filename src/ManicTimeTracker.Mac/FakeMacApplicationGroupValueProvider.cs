// Stand-in for the macOS application group values (bundle name and icon): application icons cannot be read on
// this machine, so the group has no icon and its colour comes from IconColorHelper without icon data.
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories;

namespace ManicTimeTracker.Mac
{
    public class FakeMacApplicationGroupValueProvider : ApplicationGroupValueProvider
    {
        /// <summary>
        /// The base colour is replaced by one taken from the icon. With no Icon32 the helper
        /// returns a new random colour on every call.
        /// </summary>
        public override TimelineGroup GetGroup(ApplicationWindow application)
        {
            var group = base.GetGroup(application);
            group.Color = IconColorHelper.GetAverageColorFromIconHSV(application.Path, group.Icon32);
            return group;
        }
    }
}
