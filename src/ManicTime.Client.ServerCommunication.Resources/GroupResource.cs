/*
 * Settable data shape for a group, with its colour, a flag to skip the colour, two icon sizes and
 * a folder reference.
 */
namespace ManicTime.Client.ServerCommunication.Resources
{
    public class GroupResource
    {
        public string GroupId { get; set; }

        public string DisplayName { get; set; }

        public string Color { get; set; }

        public bool SkipColor { get; set; }

        public byte[] Icon16 { get; set; }

        public byte[] Icon32 { get; set; }

        public string FolderId { get; set; }

        public string DisplayKey { get; set; }

        public string TextData { get; set; }
    }
}
