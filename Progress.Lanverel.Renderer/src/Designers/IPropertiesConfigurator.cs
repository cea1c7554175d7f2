using System;
using System.Collections.Generic;
using Progress.Lanverel.Renderer.Designers.Dto;

namespace Progress.Lanverel.Renderer.Designers
{
    /// <summary>
    /// Turns a widget's model type into designer metadata, flat or grouped by category.
    /// </summary>
    public interface IPropertiesConfigurator
    {
        PropertyMetadataContainerDto[] GetProperties(Type entityContainer, string componentName, string packageName);

        IList<CategoryGroupDto> GetPropertiesHierarchy(Type entityContainer, string componentName, string packageName);
    }
}
