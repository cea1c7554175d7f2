/*
 * Holds the settings of one import step, such as field mappings, provider and OData segment,
 * target, filters, SQL command and workflow stages. Its only logic, IsStepMatchingItem, tests a
 * BaseModel against the step's Condition and ConditionValue.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Syridor.Chameleon.Shared.Models;
using System;

namespace Syridor.Odata.Importers.Models
{
	public class ImportStep
	{
        /// <summary>
        /// This is the only Condition value IsStepMatchingItem recognizes; any other non-blank
        /// Condition matches no item.
        /// </summary>
        public const string IMPORT_CONDITION_ITEM_TYPE = "ItemType";
		//Force recreation
		public bool ForceDeleteAndRecreate { get; set; }

		//Using sitecore ID
		public bool WithSitecoreId { get; set; }

		public int StepIndex { get; set; }
		public string Name { get; set; }
		public string TargetType { get; set; }
		public string TargetId { get; set; }
		public List<FieldMapping> FieldMappings { get; set; }
		public string ProviderName { get; set; }
		public string ODataSegment { get; set; }
		public string Condition { get; set; }
		public string ConditionValue { get; set; }
		public string Description { get; set; }

		/// <summary>
		/// Comparison ignores case and surrounding spaces, so a ConditionValue of " Article "
		/// matches a TemplateName of "article".
		/// </summary>
		public bool IsStepMatchingItem(BaseModel itemToEvaluate)
		{
			// A null, empty or whitespace Condition makes the step apply to every item.
			if(string.IsNullOrWhiteSpace(this.Condition))
			{
				return true;
			}
			else
			{
				// Throws if the item or its TemplateName is null; a null ConditionValue matches nothing.
				return this.Condition == IMPORT_CONDITION_ITEM_TYPE && itemToEvaluate.TemplateName.ToLower().Trim() == this.ConditionValue?.ToLower().Trim();
			}
		}
		public string ScriptedFilter { get; set; }
		public string ScriptedFilterUniqueName { get; set; }
		public string StepType { get; set; }
		public string SqlCommand { get; set; }
		public List<WorkflowStage> WorkflowStages { get; set; }
		public bool UseExternalId { get; set; }
		public bool ForceDeleteIfExist { get; set; }

	}
}
