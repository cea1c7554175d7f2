/*
 * Turns one stored field-mapping content item into a flat object of strings, flags and ids by
 * reading each stored field by name. Text fields come from localized-string values, while IsKey
 * and the two parent ids are read directly as a bool and Guids. The content constructor also looks
 * up the flat taxonomy named "special-types" and converts the item's first selected special-type
 * id into that term's title.
 */
using Syridor.Chameleon.Data.DynamicTypes;
using Syridor.Chameleon.Data.Models.ImportPlan;
using System;
using System.Linq;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.GenericContent.Model;
using Telerik.Lanverel.Model;
using Telerik.Lanverel.Security;
using Telerik.Lanverel.Security.Model;
using Telerik.Lanverel.Services;
using Telerik.Lanverel.Taxonomies;
using Taxon = Telerik.Lanverel.Taxonomies.Model.Taxon;

namespace Syridor.Chameleon.Data.Models.FieldMapping
{
    public class FieldMappingViewModel
    {
        /// <summary>
        /// Leaves every property at its default, for callers that fill the object themselves.
        /// </summary>
        public FieldMappingViewModel()
        {

        }

        /// <summary>
        /// Text fields stay null when the stored value is missing, because of the null-conditional
        /// reads.
        /// </summary>
        public FieldMappingViewModel(DynamicContent dynamicContent)
        {
            this.Id = dynamicContent.Id;
            this.Title = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("Title")?.Value;
            this.Script = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("Script")?.Value;
            this.SourceFieldName = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("SourceFieldName")?.Value;
            this.TargetFieldName = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("TargetFieldName")?.Value;
            this.RelatedProviderName = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("RelatedProviderName")?.Value;
            this.Context = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("Context")?.Value;
            this.ColumnName = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("ColumnName")?.Value;
            // The stored field is spelled "FallbackToSourceId" and is kept as raw text, not parsed
            // into a flag.
            this.FallBackToSourceId = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("FallbackToSourceId")?.Value;
            this.SqlType = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("SqlType")?.Value;
            this.IsKey = dynamicContent.GetValue<bool>("IsKey");
            this.ParentFolderId = dynamicContent.GetValue<Guid>("ParentFolderId");
            this.ParentLibraryId = dynamicContent.GetValue<Guid>("ParentLibraryId");

            // TAXONOMY GET
            var special_taxonomies = TaxonomyManager.GetManager().GetTaxonomies<Telerik.Lanverel.Taxonomies.Model.FlatTaxonomy>();
            // SingleOrDefault throws if two flat taxonomies share the name "special-types".
            var specialTaxonomy = special_taxonomies.SingleOrDefault(s => s.Name == "special-types");
            var specialTypeIds = dynamicContent.GetValue<Telerik.OpenAccess.TrackedList<Guid>>("specialtypes");
            // Only the first selected id counts. Any further special types chosen on the item are
            // ignored.
            var specialTypeId = specialTypeIds.FirstOrDefault();
            // Guid.Empty comes back from FirstOrDefault when nothing is selected, in which case
            // SpecialType stays null.
            if (specialTypeId != Guid.Empty)
            {
                // The term is searched only within the "special-types" taxonomy, so an id from
                // another taxonomy finds nothing.
                Taxon selectedTaxon = specialTaxonomy.Taxa.FirstOrDefault(x => x.Id == specialTypeId);
                // Spaces are removed from the title, so "Rich Text" becomes "RichText". An id whose
                // term is gone from the taxonomy leaves SpecialType null.
                this.SpecialType = selectedTaxon?.Title?.Value?.Replace(" ", "");
            }
        }

        public System.Guid Id { get; set; }
        public string Title { get; set; }
        public string Script { get; set; }
        public string SourceFieldName { get; set; }
        public string TargetFieldName { get; set; }
        public string RelatedProviderName { get; set; }
        public string Context { get; set; }
        public string ColumnName { get; set; }
        public string SqlType { get; set; }
        public bool IsKey { get; set; }
        public Guid ParentFolderId { get; set; }
        public Guid ParentLibraryId { get; set; }
        public string SpecialType { get; set; }
        /// <summary>
        /// Exclude is not read from the stored item. It stays false unless a caller sets it.
        /// </summary>
        public bool Exclude { get; set; }
        public string FallBackToSourceId { get; set; }
    }
}
