/*
 * Plain data classes: FieldMapping holds one field's mapping settings as settable properties, and
 * MappingConstants groups the string constants used for its SpecialType.
 */
using System;

namespace Syridor.Odata.Importers.Models
{
    /// <summary>
    /// The fields up to Script serve item-based imports. ColumnName, IsKey and SqlType drive SQL imports.
    /// </summary>
    public class FieldMapping
    {
        public string UniqueId { get; set; }
        public string SitecoreFieldName { get; set; }
        public string LanverelFieldName { get; set; }
        public string SpecialPreAction { get; set; }
        public string SpecialPostAction { get; set; }
        public string SpecialType { get; set; }
        /// <summary>
        /// Guid properties default to Guid.Empty when not set.
        /// </summary>
        public Guid ParentFolderId { get; set; }
        public Guid ParentLibraryId { get; set; }
        public string RelatedProviderName { get; set; }
        public string SitecoreContext { get; set; }
        public string Script { get; set; }

        public string MappingType { get; set; }
        /// <summary>
        /// The SQL importer reads this column from each row and also uses it as the parameter name
        /// it sends.
        /// </summary>
        public string ColumnName { get; set; }
        public string ParamName { get; set; }
        /// <summary>
        /// The SQL importer takes the first mapping with IsKey as the step's key column, and a step
        /// with none fails.
        /// </summary>
        public bool IsKey { get; set; }
        /// <summary>
        /// This is parsed with Enum.Parse into SqlDbType, so it must match a member name such as
        /// "VarBinary" exactly, or the parse throws.
        /// </summary>
        public string SqlType { get; set; }
        public string FallBackToSitecoreId { get; set; }
        public bool Exclude { get; set; }
    }

    public class MappingConstants
    {
        /// <summary>
        /// These are the allowed values of FieldMapping.SpecialType.
        /// </summary>
        public class SpecialTypes
        {
            public const string ImageSpecialType = "RelateImage";
            public const string DocumentSpecialType = "RelateDocument";
            public const string TaxonomyMultiple = "TaxonomyMultiple";
            public const string NumberWhole = "NumberWhole";
            public const string Bool = "Bool";
            public const string DateTime = "DateTime";
            public const string Script = "Script";
            public const string PageControlProperty = "PageControlProperty";
            public const string DefaultRelation = "DefaultRelation";
            public const string ParentFromUrl = "ParentFromUrl";
            public const string RelateItemWithSameUrl = "RelateItemWithSameUrl";
        }
    }
}
