/*
 * Groups property metadata containers under a named, titled section that can be tagged with a
 * category name. Every constructor creates Properties as an empty list, directly or by chaining,
 * so callers can add to it at once without a null check.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Designers.Dto
{
    public class SectionDto
    {
        public SectionDto()
        {
            this.Properties = new List<PropertyMetadataContainerDto>();
        }

        public SectionDto(string name)
        {
            this.Properties = new List<PropertyMetadataContainerDto>();
            this.Name = name;
        }

        public SectionDto(string name, string title)
            : this(name)
        {
            this.Title = title;
        }

        public SectionDto(string name, string title, string categoryName)
            : this(name, title)
        {
            this.CategoryName = categoryName;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public IList<PropertyMetadataContainerDto> Properties { get; set; }

        /// <summary>
        /// Set only by the three-argument constructor; the others leave it null.
        /// </summary>
        public string CategoryName { get; set; }
    }
}
