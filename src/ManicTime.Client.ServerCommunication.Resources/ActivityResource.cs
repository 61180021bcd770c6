/*
 * Settable data shape for one activity, with its id, name, group references, times and text.
 */
using System;

namespace ManicTime.Client.ServerCommunication.Resources
{
    public class ActivityResource
    {
        public string ActivityId { get; set; }

        public string DisplayName { get; set; }

        public string GroupId { get; set; }

        public string GroupListId { get; set; }

        /// <summary>
        /// Nullable, so an absent value stays distinct from false.
        /// </summary>
        public bool? IsActive { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        public string TextData { get; set; }
    }
}
