/*
 * Settable data shape for one batch of changes. It carries a finished flag, an update-data string,
 * and changed or deleted activities, groups, group lists and folders.
 */
namespace ManicTime.Client.ServerCommunication.Resources
{
    public class ActivityUpdates
    {
        /// <summary>
        /// Each added or changed kind comes with its own array of deleted ids alongside.
        /// </summary>
        public bool IsFinished { get; set; }

        public string UpdateData { get; set; }

        public ActivityResource[] Activities { get; set; }

        public string[] DeletedActivityIds { get; set; }

        public GroupResource[] Groups { get; set; }

        public string[] DeletedGroupIds { get; set; }

        public GroupListResource[] GroupLists { get; set; }

        public string[] DeletedGroupListIds { get; set; }

        public FolderResource[] Folders { get; set; }

        public string[] DeletedFolderIds { get; set; }
    }
}
