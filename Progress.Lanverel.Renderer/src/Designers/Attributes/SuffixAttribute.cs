/*
 * Tags one property with a string value, which DataMember marks for data-contract serialization
 * along with the class.
 */
using System;
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Designers.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    [DataContract]
    public class SuffixAttribute : Attribute
	{
		public SuffixAttribute(string value)
		{
			this.Value = value;
		}

		[DataMember]
		public string Value { get; set; }
	}
}
