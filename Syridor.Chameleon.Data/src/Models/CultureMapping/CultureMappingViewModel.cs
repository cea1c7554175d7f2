/*
 * Flattens a culture-mapping content item into plain Id, Title, SourceCulture and TargetCulture
 * properties. The parameterless constructor lets callers build one directly with an object
 * initializer.
 */
using System;
using Telerik.Lanverel.DynamicModules.Model;
using Telerik.Lanverel.Model;

namespace Syridor.Chameleon.Data.Models.CultureMapping
{
    public class CultureMappingViewModel
    {
        public CultureMappingViewModel()
        {
            
        }
        public CultureMappingViewModel(DynamicContent dynamicContent)
        {
            Id = dynamicContent.Id;
            // These keys repeat the CultureMappings.Fields values as literals, and each read takes
            // the Lstring's Value as a plain string.
            Title = dynamicContent.GetValue<Lstring>("Title").Value;
            SourceCulture = dynamicContent.GetValue<Lstring>("SourceCulture").Value;
            TargetCulture = dynamicContent.GetValue<Lstring>("TargetCulture").Value;
        }

        public Guid Id { get; set; }
        public string Title { get; set; }
        public string SourceCulture { get; set; }
        public string TargetCulture { get; set; }
        /// <summary>
        /// Never set from content, so it stays false unless a caller sets it.
        /// </summary>
        public bool Exclude { get; set; }

    }
}
