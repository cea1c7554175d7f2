using System;

namespace Progress.Lanverel.Renderer.Designers.Attributes
{
    /// <summary>
    /// Marks a string-keyed dictionary property as one the designer lists as "dictionary".
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class LengthDependsOnAttribute : Attribute
	{
	}
}
