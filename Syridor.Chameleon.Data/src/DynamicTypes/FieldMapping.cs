/*
 * Holds the content type name and field keys for field-mapping items, and resolves the runtime
 * type once during class initialization. The keys are the exact names used to read or write those
 * items, so a constant's value, not its identifier, must match the stored field.
 */
using System;
using System.Runtime.CompilerServices;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Utilities.TypeConverters;

namespace Syridor.Chameleon.Data.DynamicTypes
{
    public static class FieldMapping
    {
        public class Fields
        {
            public const string Title = "Title";
            public const string Script = "Script";
            public const string SourceFieldName = "SourceFieldName";
            public const string TargetFieldName = "TargetFieldName";
            public const string RelatedProviderName = "RelatedProviderName";
            public const string Context = "Context";
            public const string ColumnName = "ColumnName";
            /// <summary>
            /// The identifier and its value differ in casing, and lookups use the value.
            /// </summary>
            public const string FallBackToSourceId = "FallbackToSourceId";
            public const string SqlType = "SqlType";
            public const string IsKey = "IsKey";
            public const string ParentFolderId = "ParentFolderId";
            public const string ParentLibraryId = "ParentLibraryId";
            public const string specialtypes = "specialtypes";
        }


        public const string FullTypeName = "Telerik.Lanverel.DynamicTypes.Model.Environments.Fieldmapping";
        /// <summary>
        /// Resolved from its own copy of the FullTypeName string, so keep the two identical.
        /// </summary>
        public static readonly Type ResolvedType = TypeResolutionService.ResolveType("Telerik.Lanverel.DynamicTypes.Model.Environments.Fieldmapping");


    }
}
