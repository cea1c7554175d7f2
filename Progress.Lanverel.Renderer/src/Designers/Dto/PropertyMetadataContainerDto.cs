/*
 * A serializable record of one widget property's designer metadata: name, type, default, title,
 * section, category and position. It also holds a string map of extra keys and nested metadata for
 * a complex type's child properties.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Designers.Dto
{
    /// <summary>
    /// Designer metadata of one property. Properties starts empty, so keys can be added at once.
    /// </summary>
    public class PropertyMetadataContainerDto
    {
        public PropertyMetadataContainerDto()
        {
            this.Properties = new Dictionary<string, string>();
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string DefaultValue { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string SectionName { get; set; }

        [DataMember]
        public string CategoryName { get; set; }

        [DataMember]
        public int Position { get; set; }

        /// <summary>
        /// Holds extra keys such as the WidgetMetadataConstants flags; a setter can still replace
        /// it with null.
        /// </summary>
        [DataMember]
        public IDictionary<string, string> Properties { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays null until a caller fills it.
        /// </summary>
        [DataMember]
        public IList<PropertyMetadataContainerDto> TypeChildProperties { get; set; }
    }
}
