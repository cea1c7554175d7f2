using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Designers.Dto
{
    /// <summary>
    /// One choice of a choices property. The title starts as the name until a caller sets it.
    /// </summary>
    public class ChoiceValueDto
    {
        public ChoiceValueDto(string name, string value)
        {
            this.Name = name;
            this.Value = value;
            this.Title = name;
        }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Name { get; }

        [DataMember]
        public string Value { get; }

        [DataMember]
        public IconDto Icon { get; set; }
    }
}
