/*
 * Entry resource holding only links, which callers resolve by relation name through
 * V3LinkExtensions.Url.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3HomeResource
    {
        public V3Link[] Links { get; set; }
    }
}
