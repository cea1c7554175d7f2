/*
 * Names the item-lookup-table content type and its Title and ForeignKey field keys, and resolves
 * its runtime type once. The class is not static, so it can be instantiated even though all its
 * members are static.
 */
using System;
using System.Runtime.CompilerServices;
using Telerik.Lanverel.Utilities.TypeConverters;

namespace Syridor.Chameleon.Data.DynamicTypes
{
    /// <summary>
    /// Types defined for the environments module
    /// </summary>
    public class ItemLookup
    {
        public class Fields
        {
            public const string Title = "Title";
            public const string ForeignKey = "ForeignKey";
        }

        public const string FullTypeName = "Telerik.Lanverel.DynamicTypes.Model.Environments.ItemLookupTable";
        public static readonly Type ResolvedType = TypeResolutionService.ResolveType("Telerik.Lanverel.DynamicTypes.Model.Environments.ItemLookupTable");
    }
}
