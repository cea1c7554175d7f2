/*
 * Names the import-plan content type and its field keys, and resolves its runtime type once. The
 * class has no access modifier, so it is internal to this assembly, unlike the other type
 * descriptors here.
 */
using System;
using System.Runtime.CompilerServices;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Utilities.TypeConverters;

namespace Syridor.Chameleon.Data.DynamicTypes
{
    class ImportPlans
    {
        public class Fields
        {
            public const string Title = "Title";
            public const string HandleItemId = "HandleItemId";
            public const string FilterScript = "FilterScript";
            public const string FilterScriptUniqueName = "FilterScriptUniqueName";
            /// <summary>
            /// Unlike the other keys in this class, this value is all lower case.
            /// </summary>
            public const string ImportType = "importtype";
        }

        public const string FullTypeName = "Telerik.Lanverel.DynamicTypes.Model.Environments.Importplan";
        public static readonly Type ResolvedType = TypeResolutionService.ResolveType("Telerik.Lanverel.DynamicTypes.Model.Environments.Importplan");
    }
}
