/*
 * Tags a field with a name; EditorBrowsable Never hides the attribute class from editor
 * IntelliSense listings.
 */
using System;
using System.ComponentModel;

namespace Progress.Lanverel.Renderer.Designers.Attributes
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple=false), EditorBrowsable(EditorBrowsableState.Never)]
	public class IconAttribute : Attribute
	{
		public IconAttribute(string name)
		{
			this.Name = name;
		}

		public string Name { get; set; }
	}
}
