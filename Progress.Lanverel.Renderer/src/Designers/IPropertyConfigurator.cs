using System.ComponentModel;
using Progress.Lanverel.Renderer.Designers.Dto;

namespace Progress.Lanverel.Renderer.Designers
{
    /// <summary>
    /// Adds to or changes one property's metadata after the built-in rules have run.
    /// </summary>
    public interface IPropertyConfigurator
    {
        void ProcessPropertyMetadataContainer(PropertyDescriptor descriptor, PropertyMetadataContainerDto propertyContainer, string componentName);
    }
}
