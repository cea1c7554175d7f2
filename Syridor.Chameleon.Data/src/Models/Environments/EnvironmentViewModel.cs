/*
 * Builds an environment view from a content item. The constructor copies its scalar fields, then
 * LoadGraph fetches the environment's culture mappings and import plans through
 * EnvironmentRepository. When no culture mapping comes back, one en-to-en mapping is added, so
 * that constructor never leaves the collection empty. The parameterless constructor does none of
 * this and leaves both collections null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syridor.Chameleon.Data.Models.CultureMapping;
using Syridor.Chameleon.Data.Models.ImportPlan;
using Syridor.Chameleon.Data.Models.Environment;
using Syridor.Chameleon.Data.Repositories;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Model;

namespace Syridor.Chameleon.Data.Models.Environments
{
    public class EnvironmentViewModel
    {
        public EnvironmentViewModel()
        {

        }
        public EnvironmentViewModel(DynamicContent dynamicContent)
        {
            Id = dynamicContent.Id;
            // A null Lstring gives a null string here instead of a throw.
            Title = dynamicContent.GetValue<Lstring>("Title")?.ToString();
            LanverelAddress = dynamicContent.GetValue<Lstring>("LanverelAddress")?.ToString();
            AccessKey = dynamicContent.GetValue<Lstring>("AccessKey")?.ToString();
            SiteId = dynamicContent.GetValue<Guid>("SiteId");
            // These empty sets are replaced by the repository results that LoadGraph assigns next.
            CultureMappings = new HashSet<CultureMappingViewModel>();
            ImportPlans = new HashSet<ImportPlanViewModel>();

            LoadGraph(dynamicContent);
        }

        public Guid Id { get; set; }
        public string Title { get; set; }
        public string LanverelAddress { get; set; }
        public string AccessKey { get; set; }
        public Guid SiteId { get; set; }
        
        public ICollection<CultureMappingViewModel> CultureMappings { get; set; }
        public ICollection<ImportPlanViewModel> ImportPlans { get; set; }
        
        /// <summary>
        /// No constructor sets this, so it stays null until a caller assigns it.
        /// </summary>
        public ImportPlanViewModel SelectedImportPlan { get; set; }

        private void LoadGraph(DynamicContent dynamicContent)
        {
            EnvironmentRepository repo = new EnvironmentRepository();
            this.CultureMappings = repo.GetEnvironmentCultures(dynamicContent);

            // The repository result must be non-null and accept Add for this fallback to work. For
            // example, an environment with no mappings ends up with exactly one Default mapping
            // from en to en.
            if ( !CultureMappings.Any())
            {
                this.CultureMappings.Add(new CultureMappingViewModel()
                {
                    Title = "Default",
                    SourceCulture = "en",
                    TargetCulture = "en"
                });

            };

            
            this.ImportPlans = repo.GetEnvironmentImportPlans(dynamicContent);
        }
    }

}
