/*
 * Data contract pairing a content type name with its ContentVariation entries for serialization.
 */
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Entities.Content
{
    [DataContract]
    public class ContentContext
    {
        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public ContentVariation[] Variations { get; set; }
    }
}
