/*
 * Builds the application timeline group from an application window.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories
{
    public class ApplicationGroupValueProvider
    {
        /// <summary>
        /// Virtual, so subclasses can add values such as colour. The Path must not be null.
        /// </summary>
        public virtual TimelineGroup GetGroup(ApplicationWindow application)
        {
            return new TimelineGroup
            {
                TimelineType = ChangeLogSchemas.Application.Type.Name,
                Key = application.Path.ToLowerInvariant(),
                Name = application.Name,
                FileName = System.IO.Path.GetFileName(application.Path),
                FullPath = application.Path
            };
        }
    }
}
