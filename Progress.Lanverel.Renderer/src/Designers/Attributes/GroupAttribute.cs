/*
 * Tags one property with a group name; DataContract and DataMember let data-contract serializers
 * write that name.
 */
using System;
using System.Runtime.Serialization;

namespace Progress.Lanverel.Renderer.Designers.Attributes
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	[DataContract]
	public class GroupAttribute : Attribute
	{
		public GroupAttribute(string name)
		{
			this.Name = name;
		}

		[DataMember]
		public string Name { get; set; }
	}
}
