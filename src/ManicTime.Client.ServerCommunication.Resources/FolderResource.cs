/*
 * Settable data shape for a folder: its id, display name, colour and display key.
 */
namespace ManicTime.Client.ServerCommunication.Resources
{
    public class FolderResource
    {
        public string FolderId { get; set; }

        public string DisplayName { get; set; }

        public string Color { get; set; }

        public string DisplayKey { get; set; }
    }
}
