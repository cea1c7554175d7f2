/*
 * Marks one property with a section name and an integer position, both settable after
 * construction.
 */
using System;

namespace Progress.Lanverel.Renderer.Designers.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public sealed class ContentSectionAttribute : Attribute
    {
        public ContentSectionAttribute(string sectionName, int position)
		{
			this.Name = sectionName;
			this.Position = position;
		}

		/// <summary>
		/// Leaves Position at its default of 0.
		/// </summary>
		public ContentSectionAttribute(string sectionName)
		{
			this.Name = sectionName;
		}

		public string Name { get; set; }
		public int Position { get; set; }
	}
}
