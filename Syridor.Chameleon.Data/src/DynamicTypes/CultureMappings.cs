/*
 * Names the stored culture-mapping content type and its field keys, and resolves the runtime type
 * once, so callers can query or create these items without repeating literal strings.
 */
using System;
using System.Runtime.CompilerServices;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Utilities.TypeConverters;

namespace Syridor.Chameleon.Data.DynamicTypes
{
    /// <summary>
    /// Types defined for the environments module
    /// </summary>
    public static class CultureMappings
    {
        public static class Fields
        {
            public const string Title = "Title";
            public const string SourceCulture = "SourceCulture";
            public const string TargetCulture = "TargetCulture";

            
        }

        public const string FullTypeName = "Telerik.Lanverel.DynamicTypes.Model.Environments.Culturemapping";
        /// <summary>
        /// Resolved from the same literal as FullTypeName, so the two must change together. The
        /// lookup runs once, during type initialization.
        /// </summary>
        public static readonly Type ResolvedType = TypeResolutionService.ResolveType("Telerik.Lanverel.DynamicTypes.Model.Environments.Culturemapping");

    }
}
