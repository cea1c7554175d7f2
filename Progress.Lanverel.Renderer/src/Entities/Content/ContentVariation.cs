/*
 * Data contract holding a source string, one key/value filter pair and a DynamicFilterByParent
 * flag, each serialized as a data member.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Entities.Content
{
    [DataContract]
    public class ContentVariation
    {
        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public KeyValuePair<string, string> Filter { get; set; }

        [DataMember]
        public bool DynamicFilterByParent { get; set; }
    }
}
