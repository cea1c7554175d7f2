/*
 * Pairs a project name with the list of import actions belonging to it.
 */
using System.Collections.Generic;

namespace Syridor.Odata.Importers.Models
{
    public class ImportProject
    {
        public string ProjectName { get; set; }
        public List<ImportAction> ImportActions { get; set; }
    }
}
