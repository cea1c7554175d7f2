/*
 * Reads and writes environment content items in the dynamic module provider resolved for the
 * default site's "Environments" module. Every read loads items, keeps only master versions whose
 * workflow state is not "Unpublished", and wraps them in view models; child cultures and import
 * plans are fetched beneath a given environment the same way. Create and edit run under elevated
 * privilege, publish the item and save, returning a success flag. Failures there are logged and
 * reported as false instead of being thrown.
 */
using Syridor.Chameleon.Data.DynamicTypes;
using Syridor.Chameleon.Data.Models.CultureMapping;
using Syridor.Chameleon.Data.Models.Environment;
using Syridor.Chameleon.Data.Models.Environments;
using Syridor.Chameleon.Data.Models.ImportPlan;
using Syridor.Chameleon.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.Lanverel;
using Telerik.Lanverel.Abstractions;
using Telerik.Lanverel.DynamicModules;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.GenericContent.Model;
using Telerik.Lanverel.Lifecycle;
using Telerik.Lanverel.Model;
using Telerik.Lanverel.Services;


namespace Syridor.Chameleon.Data.Repositories
{
    public partial class EnvironmentRepository
    {
        /// <summary>
        /// Resolved once in the constructor and shared by every read and write on this instance.
        /// </summary>
        private readonly string provider;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentRepository" /> class.
        /// </summary>
        public EnvironmentRepository()
        {
            this.provider = CommonHelper.GetDefaultProvider(Constants.DefaultSiteName, "Environments");
        }


        /// <summary>
        /// Gets the environments: master items that are not unpublished.
        /// </summary>
        /// <returns></returns>
        public ICollection<EnvironmentViewModel> GetEnvironments()
        {
            var result = DynamicModuleManager.GetManager(this.provider).GetDataItems(DynamicTypes.Environments.ResolvedType);

            // The query is materialized first, so the status and workflow-state filter and the
            // view model construction run in memory over every returned item.
            return result
                        .ToList()
                        .Where(x => x.Status == ContentLifecycleStatus.Master &&
                                    x.ApprovalWorkflowState != (Lstring)"Unpublished")
                        .Select(x => new EnvironmentViewModel(x))
                        .ToList();
        }

        public EnvironmentViewModel GetEnvironmentById(Guid Id)
        {
            // Reloads and rebuilds the whole filtered environment list on each call, then scans it
            // for the id.
            var result = this.GetEnvironments().Where(x => x.Id.Equals(Id)).FirstOrDefault();

            if (result == null)
            {
                // When no environment has the id, a new empty model is returned, so callers never
                // receive null.
                return new EnvironmentViewModel();
            }
            return result;
        }

        /// <summary>
        /// Gets the environment culture.
        /// </summary>
        /// <param name="environment">The environment.</param>
        /// <returns></returns>
        public ICollection<CultureMappingViewModel> GetEnvironmentCultures(DynamicContent environment)
        {
            // Only children of the given environment that are culture mappings are fetched, with
            // the same master and not-unpublished filter as the environment list.
            var result = DynamicModuleManager.GetManager(this.provider).GetChildItems(environment, CultureMappings.ResolvedType);

            return result
                        .ToList()
                        .Where(x => x.Status == ContentLifecycleStatus.Master &&
                                    x.ApprovalWorkflowState != (Lstring)"Unpublished")
                        .Select(x => new CultureMappingViewModel(x))
                        .ToList();
        }

        /// <summary>
        /// Gets the environment import plans.
        /// </summary>
        /// <param name="environment">The environment</param>
        /// <returns></returns>
        public ICollection<ImportPlanViewModel> GetEnvironmentImportPlans(DynamicContent environment)
        {
            // Same filtering as the other reads, with the resulting plans sorted by Title.
            var result = DynamicModuleManager.GetManager(this.provider).GetChildItems(environment, ImportPlans.ResolvedType);

            return result
                        .ToList()
                        .Where(x => x.Status == ContentLifecycleStatus.Master && 
                                      x.ApprovalWorkflowState != (Lstring)"Unpublished")
                        .Select(x => new ImportPlanViewModel(x))
                        .OrderBy(x => x.Title)
                        .ToList();
        }

        /// <summary>
        /// Creates the environment
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool CreateEnvironment(EnvironmentFormModel data)
        {
            // Captured by the delegate and only set to true after SaveChanges succeeds, so any
            // exception leaves it false.
            bool result = false;
            // The delegate's work finishes before the flag is returned.
            SystemManager.RunWithElevatedPrivilege(delegate (object[] x)
            {
                try
                {
                    //Providers
                    DynamicModuleManager moduleManager = DynamicModuleManager.GetManager(provider);

                    //Create new environment dynamic content
                    DynamicContent environmentItem = moduleManager.CreateDataItem(DynamicTypes.Environments.ResolvedType);

                    environmentItem.SetString("Title", data.SiteName);
                    environmentItem.SetString("LanverelAddress", data.LanverelAddress);
                    // A malformed SiteId string makes the Guid constructor throw a
                    // FormatException, which the catch below logs, so the method returns false.
                    environmentItem.SetValue("SiteId", new Guid(data.SiteId));
                    environmentItem.SetString("AccessKey", data.AccessKey);

                    // The workflow status is set to "Published" before the lifecycle publish, so
                    // the stored state agrees with the published version.
                    environmentItem.SetWorkflowStatus(moduleManager.Provider.ApplicationName, "Published");

                    //Publish, so it can appear in the selection dialog, and saving changes.
                    moduleManager.Lifecycle.Publish(environmentItem);



                    // Nothing created above is persisted until this call.
                    moduleManager.SaveChanges();

                    result = true;
                }
                catch (Exception e)
                {
                    // Exceptions are logged and swallowed; the caller sees only the false result.
                    Log.Write(e);
                }
                
            });

            return result;

        }

        /// <summary>
        /// Edits the environment
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool EditEnvironment(EnvironmentFormModel data)
        {
            bool result = false;
            SystemManager.RunWithElevatedPrivilege(delegate (object[] x)
            {
                try
                {
                    //Providers
                    DynamicModuleManager moduleManager = DynamicModuleManager.GetManager(provider);

                    //Find the environment dynamic content
                    var environments = moduleManager.GetDataItems(DynamicTypes.Environments.ResolvedType);
                    // A malformed data.Id throws inside the predicate and ends in the catch,
                    // giving false.
                    var environment = environments.Where(env => env.Id.Equals(new Guid(data.Id))).FirstOrDefault();

                    // A missing environment is turned into an exception so it follows the same
                    // log-and-return-false path as other failures.
                    if (environment == null)
                        throw new NullReferenceException("Environment was not found");

                    environment.SetString("Title", data.SiteName);
                    environment.SetString("LanverelAddress", data.LanverelAddress);
                    environment.SetValue("SiteId", new Guid(data.SiteId));
                    environment.SetString("AccessKey", data.AccessKey);

                    environment.SetWorkflowStatus(moduleManager.Provider.ApplicationName, "Published");
                    // Mirrors the create path: set workflow status, publish, then save.
                    moduleManager.Lifecycle.Publish(environment);

                    moduleManager.SaveChanges();

                    result = true;
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }

            });

            return result;

        }

    }
}
