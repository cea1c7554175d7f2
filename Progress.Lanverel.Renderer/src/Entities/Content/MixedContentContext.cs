/*
 * Data contract, mapped to the designer data type "content", combining an ordered list of item ids
 * with an array of ContentContext entries.
 */
using System.Runtime.Serialization;
using Progress.Lanverel.Renderer.Designers.Attributes;

namespace Progress.Lanverel.Renderer.Entities.Content
{
    [DataContract]
    [MappedType(DataType = "content")]
    public class MixedContentContext
    {
        [DataMember]
        public string[] ItemIdsOrdered { get; set; }

        [DataMember]
        public ContentContext[] Content { get; set; }

        /// <summary>
        /// True only when ItemIdsOrdered is non-null and non-empty; Content is not consulted.
        /// </summary>
        public bool HasSelectedItems()
        {
            return this.ItemIdsOrdered != null && this.ItemIdsOrdered.Length > 0;
        }
    }
}
