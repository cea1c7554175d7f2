using System.ComponentModel;

namespace Progress.Lanverel.Renderer.Designers
{
    /// <summary>
    /// Works out a property's default value for the designer.
    /// </summary>
    public interface IDefaultValueResolver
    {
        object GetDefaultValue(PropertyDescriptor descriptor, string componentName, bool asString);
    }
}
