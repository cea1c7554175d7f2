using System;

namespace Progress.Lanverel.Renderer.Designers.Attributes
{
    /// <summary>
    /// Lists a model's section names in the order the designer shows them.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class SectionsOrderAttribute : Attribute
	{
		public SectionsOrderAttribute(params string[] sections)
		{
			this.Sections = sections;
		}

		public string[] Sections { get; set; }
	}
}
