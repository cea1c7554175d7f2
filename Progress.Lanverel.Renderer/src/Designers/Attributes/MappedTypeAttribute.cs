using System;

namespace Progress.Lanverel.Renderer.Designers.Attributes
{
    /// <summary>
    /// Gives a class its designer data type, ahead of the built-in type mapping.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class MappedTypeAttribute : Attribute
	{
		public string DataType { get; set; }
	}
}
