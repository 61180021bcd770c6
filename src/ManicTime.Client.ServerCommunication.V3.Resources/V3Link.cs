/*
 * Relation and URL pairs, plus a lookup that returns the Href for a relation, or null when there
 * are no links or no match. Duplicate relations make SingleOrDefault throw.
 */
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3Link
    {
        public string Rel { get; set; }

        public string Href { get; set; }
    }

    public static class V3LinkExtensions
    {
        public static string Url(this V3Link[] links, string rel)
        {
            return links?.SingleOrDefault(l => l.Rel == rel)?.Href;
        }
    }
}
