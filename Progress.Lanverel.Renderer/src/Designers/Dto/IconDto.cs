/*
 * Names an icon for serialization; the look starts at a fixed size class, and construction sets
 * only the name.
 */
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Designers.Dto
{
    public class IconDto
    {
        [DataMember]
        public string Look { get; set; } = "size-xs";

        public IconDto(string name)
        {
            Name = name;
        }

        [DataMember]
        public string Name { get; set; }
    }
}
