/*
 * Describes one configured import: its id, the item it handles, its ordered import steps, the
 * target site, the culture pairings and an optional filter script with its unique name.
 * SqlDataImporter keys its shared logs by Id, finds the source table by HandleItemId, and runs
 * ImportSteps in list order.
 */
using Syridor.Chameleon.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Syridor.Odata.Importers.Models
{
    public class ImportAction
    {
        public string Id { get; set; }
        public string HandleItemId { get; set; }
        public string ImportLogFormat { get; set; }
        public string Description { get; set; }
        public List<ImportStep> ImportSteps { get; set; }

        public string Name { get; set; }
        public int TotalItemsCount { get; set; }
        public string SiteName { get; set; }
        public Guid SiteId { get; set; }
        public string SiteEndpoint { get; set; }
        public string UserKey { get; set; }
        public List<CultureMappings> CultureMappings { get; set; }

        public string FilterScript { get; set; }

        public string FilterScriptUniqueName { get; set; }
    }
}
