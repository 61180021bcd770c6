/*
 * Request body for posting changes: the schema, an expected last change id and the batch of
 * changes.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3ChangesPostRequestResource
    {
        public V3TimelineSchemaResource Schema { get; set; }

        public string ExpectedLastChangeId { get; set; }

        public V3ChangeResource[] Changes { get; set; }
    }
}
