/*
 * Settable data shape for a group list: its id, key, colour, member group ids and text.
 */
namespace ManicTime.Client.ServerCommunication.Resources
{
    public class GroupListResource
    {
        public string GroupListId { get; set; }

        public string DisplayKey { get; set; }

        public string Color { get; set; }

        public string[] GroupIds { get; set; }

        public string TextData { get; set; }
    }
}
