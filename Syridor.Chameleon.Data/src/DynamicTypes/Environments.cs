/*
 * Gives the environment content type its module name, type name and field keys, and resolves its
 * runtime type once when the class initializes. The field keys match the literal names
 * EnvironmentViewModel reads.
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
    public static class Environments
    {
        public static class Fields
        {
            public const string Title = "Title";
            public const string LanverelAddress = "LanverelAddress";
            public const string AccessKey = "AccessKey";
            public const string SiteId = "SiteId";

            
        }
        public const string ModuleName = "Environments";

        public const string FullTypeName = "Telerik.Lanverel.DynamicTypes.Model.Environments.Enviroment";
        /// <summary>
        /// Repeats the FullTypeName literal instead of referencing it, so a rename must change
        /// both.
        /// </summary>
        public static readonly Type ResolvedType = TypeResolutionService.ResolveType("Telerik.Lanverel.DynamicTypes.Model.Environments.Enviroment");
        
    }
}
