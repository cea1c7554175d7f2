/*
 * Turns a stored import step content item into a plain model by reading its localized string
 * fields, a decimal step index and two Guid references, then loading its field mappings through
 * ImportStepRepository. IsStepMatchingItem then decides whether the step applies to a given item
 * template. UseExternalId, ForceDeleteIfExist, Exclude and Unpublish are not read by the content
 * constructor, so they stay false unless a caller sets them.
 */
using Syridor.Chameleon.Data.Models.ImportPlan;
using System;
using System.Collections.Generic;

namespace Syridor.Chameleon.Data.Models.ImportStep
{
    public class ImportStepViewModel
    {
        /// <summary>
        /// This is the only Condition value that can produce a match once a condition is set; any
        /// other non-blank Condition makes IsStepMatchingItem return false.
        /// </summary>
        public const string IMPORT_CONDITION_ITEM_TYPE = "ItemType";

        public ImportStepViewModel()
        {

        }

        /// <summary>
        /// Each string field is read as Lstring, and a missing value becomes null through the
        /// null-conditional access rather than throwing.
        /// </summary>
        public ImportStepViewModel(Telerik.Lanverel.DynamicModules.Model.DynamicContent dynamicContent)
        {
            this.Id = dynamicContent.Id;
            this.Title = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("Title")?.Value;
            this.ScriptedFilter = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("ScriptedFilter")?.Value;
            this.ScriptedFilterUniqueName = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("ScriptedFilterUniqueName")?.Value;
            this.TargetType = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("TargetType")?.Value;
            // The ProviderName property is filled from the content field named "ProviderNameFlag",
            // not "ProviderName".
            this.ProviderName = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("ProviderNameFlag")?.Value;
            this.ODataSegment = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("ODataSegment")?.Value;
            this.Condition = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("Condition")?.Value;
            this.ConditionValue = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>("ConditionValue")?.Value;
            // The stored number is a decimal and the cast truncates toward zero, so 2.7 becomes 2.
            this.StepIndex = (int)dynamicContent.GetValue<decimal>("StepIndex");
            this.TargetId = dynamicContent.GetValue<Guid>("TargetId");
            this.TaxonomyId = dynamicContent.GetValue<Guid>("TaxonomyId");

            // This runs last and makes a repository query for the step's child field mappings, so
            // every step built from content costs one extra lookup.
            LoadGraph(dynamicContent);
        }
       
        public System.Guid Id { get; set; }
        public string Title { get; set; }
        public string ScriptedFilter { get; set; }
        public string TargetType { get; set; }
        public string ProviderName { get; set; }
        public string ODataSegment { get; set; }
        public string Condition { get; set; }
        public string ConditionValue { get; set; }
        public int StepIndex { get; set; }
        public System.Guid TargetId { get; set; }
        public System.Guid TaxonomyId { get; set; }
        public bool UseExternalId { get; set; }
        public bool ForceDeleteIfExist { get; set; }
        public string ScriptedFilterUniqueName { get; set; }
        public bool Exclude { get; set; }
        public ICollection<Models.FieldMapping.FieldMappingViewModel> FieldMappings { get; set; }
        public bool Unpublish { get; set; }

        /// <summary>
        /// Loads the step graph
        /// </summary>
        /// <param name="dynamicContent">The import step</param>
        private void LoadGraph(Telerik.Lanverel.DynamicModules.Model.DynamicContent dynamicContent)
        {
            this.FieldMappings = Repositories.ImportStepRepository.GetImportStepMappingFields(dynamicContent);
        }
        /// <summary>
        /// Determines whether [is step matching item] [the specified item template].
        /// </summary>
        /// <param name="itemTemplate">The item template.</param>
        /// <returns>
        ///   <c>true</c> if [is step matching item] [the specified item template]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsStepMatchingItem(string itemTemplate)
        {
            // A blank or whitespace condition means the step applies to every item.
            if (string.IsNullOrWhiteSpace(this.Condition))
            {
                return true;
            }

            // Comparison is case- and whitespace-insensitive, for example Condition "ItemType",
            // ConditionValue " Article " and template "article" gives true; a null ConditionValue
            // never matches a non-null template.
            return (this.Condition == IMPORT_CONDITION_ITEM_TYPE && itemTemplate.ToLower().Trim() == this.ConditionValue?.ToLower().Trim());
        }
    }
}
