using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Designers.Dto
{
    /// <summary>
    /// The sections of one designer category ("Basic", "QuickEdit" or "Advanced").
    /// </summary>
    public class CategoryGroupDto
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public IList<SectionDto> Sections { get; set; }
    }
}
