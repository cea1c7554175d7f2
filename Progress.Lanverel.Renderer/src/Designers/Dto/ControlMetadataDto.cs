/*
 * Describes one control for a designer: its name, caption and property metadata, given both
 * grouped by category and as a flat list of property containers.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Designers.Dto
{
    public class ControlMetadataDto
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Caption { get; set; }

        [DataMember]
        public IList<CategoryGroupDto> PropertyMetadata { get; set; }

        [DataMember]
        public IList<PropertyMetadataContainerDto> PropertyMetadataFlat { get; set; }
    }
}
