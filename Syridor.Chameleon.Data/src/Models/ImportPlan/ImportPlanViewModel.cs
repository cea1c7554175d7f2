/*
 * Builds an import-plan object from a stored plan item. Text fields are read through the
 * ImportPlans.Fields name constants, and the stored import-type text is converted to the
 * ImportType enum. Steps are not loaded here.
 */
using Syridor.Chameleon.Data.DynamicTypes;
using Syridor.Chameleon.Data.Models.ImportStep;
using System;
using System.Collections.Generic;
using Telerik.Lanverel.DynamicModules;
using Telerik.Lanverel.DynamicModules.Builder;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Security;
using Telerik.Lanverel.Security.Model;
using Telerik.Lanverel.Services;
using Telerik.Lanverel.Taxonomies;


namespace Syridor.Chameleon.Data.Models.ImportPlan
{
    /// <summary>
    /// Plain data holder; ImportSteps stays null until a caller assigns it.
    /// </summary>
    public class ImportPlanViewModel
    {
        /// <summary>
        /// Leaves every property at its default, including a null ImportSteps.
        /// </summary>
        public ImportPlanViewModel()
        {
        }

        public ImportPlanViewModel(DynamicContent dynamicContent)
        {
            Id = dynamicContent.Id;
            Title = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>(ImportPlans.Fields.Title)?.Value;
            HandleItemId = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>(ImportPlans.Fields.HandleItemId)?.Value;
            FilterScript = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>(ImportPlans.Fields.FilterScript)?.Value;
            FilterScriptUniqueName = dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>(ImportPlans.Fields.FilterScriptUniqueName)?.Value;
            // The choice is stored as the enum member's name; anything else is NotSpecified.
            Enum.TryParse(dynamicContent.GetValue<Telerik.Lanverel.Model.Lstring>(ImportPlans.Fields.ImportType)?.Value, out ImportType importType);
            // This TryParse overload is case-sensitive. Numeric text such as "2" also parses, to
            // the value 2, whether or not a member has that value.
            ImportType = importType;
            // ParentId comes from the content item itself, not from a field. Plans fetched as
            // child items of an environment get that environment's id.
            ParentId = dynamicContent.ParentId;
        }

      

        public System.Guid Id { get; set; }
        public string Title { get; set; }
        public string HandleItemId { get; set; }
        public string FilterScript { get; set; }
        public string FilterScriptUniqueName { get; set; }
        public ImportType ImportType { get; set; }
        public Guid ParentId { get; set; }
        public List<ImportStepViewModel> ImportSteps { get; set; }
    }
}
