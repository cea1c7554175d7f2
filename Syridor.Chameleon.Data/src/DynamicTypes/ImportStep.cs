/*
 * Describes the import-step content type: its type name, the field keys used to read and write
 * step items, and its runtime type, resolved once when the class is initialized. Every member is a
 * string constant or the resolved Type, so the class holds no per-call state.
 */
using System;
using System.Runtime.CompilerServices;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Utilities.TypeConverters;

namespace Syridor.Chameleon.Data.DynamicTypes
{
    public static class ImportStep
    {
        public static class Fields
        {
            public const string Title = "Title";
            public const string ScriptedFilter = "ScriptedFilter";
            public const string ScriptedFilterUniqueName = "ScriptedFilterUniqueName";
            public const string TargetType = "TargetType";
            public const string ProviderNameFlag = "ProviderNameFlag";
            public const string ODataSegment = "ODataSegment";
            public const string Condition = "Condition";
            public const string ConditionValue = "ConditionValue";
            public const string StepIndex = "StepIndex";
            public const string TargetId = "TargetId";
            public const string TaxonomyId = "TaxonomyId";
   
        }


        public const string FullTypeName = "Telerik.Lanverel.DynamicTypes.Model.Environments.ImportStep";
/// <summary>
/// Resolved from the same literal as FullTypeName, so keep the two in step.
/// </summary>
public static readonly Type ResolvedType = TypeResolutionService.ResolveType("Telerik.Lanverel.DynamicTypes.Model.Environments.ImportStep");
    }
}
