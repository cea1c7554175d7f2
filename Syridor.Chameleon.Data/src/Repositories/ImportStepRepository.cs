/*
 * Loads an import step's field mappings, the child items of the step, as view models. The method
 * is static, so the import step model can call it while building itself, without a repository
 * instance.
 */
using Syridor.Chameleon.Data.DynamicTypes;
using Syridor.Chameleon.Data.Models.FieldMapping;
using Syridor.Chameleon.Data.Models.ImportStep;
using Syridor.Chameleon.Shared.Utils;
using System.Collections.Generic;
using System.Linq;
using Telerik.Lanverel.DynamicModules;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.GenericContent.Model;
using Telerik.Lanverel.Model;

namespace Syridor.Chameleon.Data.Repositories
{
    public class ImportStepRepository
    {
        public ImportStepRepository()
        {

        }

        /// <summary>
        /// Gets the step's field mappings, from the "Environments" provider that holds the plans
        /// and their steps.
        /// </summary>
        /// <param name="step">The import step</param>
        /// <returns></returns>
        public static ICollection<FieldMappingViewModel> GetImportStepMappingFields(DynamicContent step)
        {
            // With no instance state, the provider name is resolved on every call, using the same
            // site and module as the environment repository.
            var provider = CommonHelper.GetDefaultProvider(Constants.DefaultSiteName, "Environments");
            var result = DynamicModuleManager.GetManager(provider).GetChildItems(step, DynamicTypes.FieldMapping.ResolvedType);

            // Only master versions not in the "Unpublished" workflow state become mapping models.
            return result
                        .ToList()
                        .Where(x => x.Status == ContentLifecycleStatus.Master &&
                                    x.ApprovalWorkflowState != (Lstring)"Unpublished")
                        .Select(x => new FieldMappingViewModel(x))
                        .ToList();
        }
    }
}
