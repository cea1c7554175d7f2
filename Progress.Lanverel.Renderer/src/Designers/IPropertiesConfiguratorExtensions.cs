/*
 * Convenience overloads for IPropertiesConfigurator that fetch either the flat property metadata
 * or the category hierarchy for an entity container and component name. Each forwards to the
 * three-argument method with null as the last argument, after rejecting a null configurator with
 * ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using Progress.Lanverel.Renderer.Designers.Dto;

namespace Progress.Lanverel.Renderer.Designers
{
    public static class IPropertiesConfiguratorExtensions
    {
        public static PropertyMetadataContainerDto[] GetProperties(this IPropertiesConfigurator configurator, Type entityContainer, string componentName)
        {
            if (configurator == null)
            {
                throw new ArgumentNullException(nameof(configurator));
            }

            return configurator.GetProperties(entityContainer, componentName, null);
        }

        public static IList<CategoryGroupDto> GetPropertiesHierarchy(this IPropertiesConfigurator configurator, Type entityContainer, string componentName)
        {
            if (configurator == null)
            {
                throw new ArgumentNullException(nameof(configurator));
            }

            return configurator.GetPropertiesHierarchy(entityContainer, componentName, null);
        }
    }
}
