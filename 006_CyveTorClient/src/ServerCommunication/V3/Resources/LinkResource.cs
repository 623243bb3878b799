using System.Linq;

namespace CyveTor.Client.ServerCommunication.V3.Resources
{
    public class LinkResource
    {
        public string Rel { get; set; }
        public string Href { get; set; }
    }

    public static class LinkResourceExtensions
    {
        /// <summary>
        /// The address of the first link with the relation, or null.
        /// </summary>
        public static string Url(this LinkResource[] links, string rel)
        {
            return links?.FirstOrDefault(l => l.Rel == rel)?.Href;
        }
    }
}
