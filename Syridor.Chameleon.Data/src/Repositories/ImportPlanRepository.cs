/*
 * Holds only the name of the data provider resolved for the default site's "Environments" module,
 * which the environment and import step repositories also use.
 */
using Syridor.Chameleon.Data.DynamicTypes;
using Syridor.Chameleon.Data.Models.ImportPlan;
using Syridor.Chameleon.Shared.Utils;
using Telerik.Lanverel.DynamicModules;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.GenericContent.Model;
using Telerik.Lanverel.Lifecycle;
using Telerik.Lanverel.Model;
using Telerik.Lanverel.Security;
using Telerik.Lanverel.Services;
using Telerik.Lanverel.Taxonomies;
using Telerik.Lanverel.Taxonomies.Model;
using Telerik.Lanverel.Workflow;

namespace Syridor.Chameleon.Data.Repositories
{
    public class ImportPlanRepository
    {

        private readonly string provider;

        /// <summary>
        /// Initializes a new instance of the <see cref="ImportPlanRepository" /> class.
        /// </summary>
        public ImportPlanRepository()
        {
            // Resolved once when the repository is constructed.
            this.provider = CommonHelper.GetDefaultProvider(Constants.DefaultSiteName, "Environments");
        }
    }
}
