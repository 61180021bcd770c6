/*
 * Carries a user's login name together with a display name.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3UserResource
    {
        public string Username { get; set; }

        public string DisplayName { get; set; }
    }
}
